/*
 * Drives a running tray through TestTray. Each test starts it, sends a launcher command by name
 * together with a condition that marks when the command has taken effect, and then checks three
 * things: the dialogs it recorded, the requests its test portal saw, and the files under the reset
 * user home. OnForm is handed the forms a command opens, so a test can fill in or click controls.
 * Commands that start other programs are checked with RecordArgs.exe copied under that program's
 * name, which writes its arguments next to itself. One test reads a local database server directly
 * through MySqlConnector.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using EvdeVex.Core;
using EvdeVex.Core.Bootstrap;
using EvdeVex.Core.Identity;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Security;
using EvdeVex.Core.Settings;
using EvdeVex.Tray;
using Xunit;

namespace EvdeVex.Tests;

public class LauncherCommandTests
{
    [Fact]
    public void Status_ShowsTheMachineOnce()
    {
        using var tray = new TestTray();
        tray.Start();
        ManifestStore.Write(new List<StagedRelease> { new() { ExeName = "A" }, new() { ExeName = "B" } });

        // After the first dialog appears, messages are pumped for four more seconds so a second
        // Status dialog would have time to show before Assert.Single checks there is only one.
        tray.Command("Status", () => tray.Dialogs.Count == 1);
        var later = DateTime.UtcNow.AddSeconds(4);
        tray.Pump(() => DateTime.UtcNow > later);

        var status = Assert.Single(tray.Dialogs);
        // Each expected line is matched as a substring of the single dialog, and the last-sync
        // line checks only the start of its value, so the exact sync time does not matter.
        foreach (var line in new[] { $"Version: {AppVersionInfo.Current}", $"GenesisUuid: {GenesisIdentity.GetOrCreateGenesisUuid()}", "Credential: cred-1", "Role: Pos", $"Portal: {tray.Portal.Url}", "Comms: Connected", "Staged apps: 2", "Last sync: 20" })
            Assert.Contains(line, status);
    }

    [Fact]
    public void UnknownCommand_IsLoggedAndDropped()
    {
        using var tray = new TestTray();
        tray.Start();
        // The wait ends once the launcher command file is gone, and then the log is pumped until
        // it shows the drop message.
        tray.Command("Bogus", () => !File.Exists(GenesisPaths.LauncherCommandPath));
        tray.Pump(() => File.ReadAllText(GenesisPaths.LogFilePath).Contains("unknown command 'Bogus', dropped"));
        Assert.Empty(tray.Dialogs);
    }

    [Fact]
    public void ReportIssue_SendsTheDescriptionAndShowsTheMessageId()
    {
        using var tray = new TestTray();
        tray.Start();
        // The description is typed into the report form's only text box before the form runs.
        tray.OnForm = f => { if (f is ReportIssueForm) All(f).OfType<TextBox>().Single().Text = "Printer jams"; };
        // The two dialogs are the report form and the message box showing the message id returned
        // by the portal.
        tray.Command("ReportIssue", () => tray.Dialogs.Count == 2);
        Assert.Contains("\"message\":\"Printer jams\"", tray.Portal.Last("POST /support/messages"));
        Assert.Equal(new[] { "ReportIssueForm: Report an Issue", "MessageBoxForm: Your issue was sent (message id msg-42)." }, tray.Dialogs);
    }

    [Fact]
    public void ClassicRegistration_WritesTheConfigFile()
    {
        using var tray = new TestTray();
        tray.Start();
        using var _ = TestTray.WriteConfig();
        // The click is queued with BeginInvoke so it runs from the form's message loop after
        // OnForm returns, not inside the hook.
        tray.OnForm = f => { if (f is ClassicRegistrationForm) f.BeginInvoke(new Action(All(f).OfType<Button>().Single(b => b.Text == "Write MSHelp16.cnf").PerformClick)); };
        tray.Command("ClassicRegistration", () => tray.Dialogs.Count == 2);
        Assert.StartsWith("ClassicRegistrationForm", tray.Dialogs[0]);
        Assert.Contains("MSHelp16.cnf updated", tray.Dialogs[1]);
        // The config file must now hold a Till section with a Connector entry.
        Assert.Contains(GenesisConfigFile.Read(LegacyConfigWriter.FilePath).Single(s => s.Name == "Till").Entries, e => e.Key == "Connector");
    }

    [Fact]
    public void ClassicRegistration_ConnectReadsTheCustomerDbsFromTheCommonDbNamed()
    {
        // Seeds a common database on the local server with one driver row and one vcSettings row
        // for the picker to list.
        using (var db = new MySqlConnector.MySqlConnection("Server=127.0.0.1;User ID=evdevex;Password=evdevex"))
        {
            db.Open();
            new MySqlConnector.MySqlCommand("CREATE DATABASE IF NOT EXISTS evdevex_common; USE evdevex_common; " +
                "CREATE OR REPLACE TABLE vcSysSQLDrivers (SQLDriver varchar(40), Description varchar(80)); INSERT INTO vcSysSQLDrivers VALUES ('MSOLEDBSQL', 'OLE DB Driver'); " +
                "CREATE OR REPLACE TABLE vcSettings (DisplayName varchar(40), DBHost varchar(40), DBDBase varchar(40), DefCO varchar(4), DefBranch varchar(4), DBConnector varchar(40), DBUser varchar(40), DBPswd varchar(40), DisplaySeq int); " +
                "INSERT INTO vcSettings VALUES ('Main Shop', '127.0.0.1', 'till_main', '01', '002', 'MSOLEDBSQL', NULL, NULL, 1);", db).ExecuteNonQuery();
        }
        using var form = new ClassicRegistrationForm(LegacyConfigWriter.FilePath);
        var picker = All(form).OfType<ClassicDbPickerControl>().Single();
        var boxes = picker.Controls.OfType<TextBox>().ToList();
        (boxes[0].Text, boxes[1].Text, boxes[2].Text, boxes[3].Text) = ("127.0.0.1", "evdevex", "evdevex", "evdevex_common");

        var connect = picker.ConnectAsync();
        while (!connect.IsCompleted) Application.DoEvents();
        // Choosing the first entry of the last combo box selects the seeded row, from which
        // Connector, TillDbName and Branch are read.
        picker.Controls.OfType<ComboBox>().Last().SelectedIndex = 0;

        Assert.True(picker.IsConnected);
        Assert.Equal(("MSOLEDBSQL", "till_main", "002"), (picker.Connector, picker.TillDbName, picker.Branch));
    }

    [Fact]
    public void ReRunSetup_OpensTheSetupWizard()
    {
        using var tray = new TestTray();
        tray.Start();
        tray.Command("ReRunSetup", () => tray.Dialogs.Count == 1);
        Assert.StartsWith("SetupForm", tray.Dialogs[0]);
    }

    [Fact]
    public void Repair_InstallsPrerequisitesThenStagesReleases()
    {
        using var tray = new TestTray();
        tray.Start();
        // The wait ends on the second GET /releases/assigned, and by then exactly one
        // prerequisites request must have been made.
        tray.Command("Repair", () => tray.Portal.Count("GET /releases/assigned") == 2);
        Assert.Equal(1, tray.Portal.Count("GET /prerequisites"));
    }

    [Fact]
    public void Repair_StagesReleasesPastAFailedPrerequisiteAndNamesIt()
    {
        using var tray = new TestTray();
        tray.Start();
        var exe = Encoding.UTF8.GetBytes("MZ repair test app");
        // The prerequisite download is not a program, so its install fails. The app's expected
        // hash is computed from the bytes served, so the app still stages.
        tray.Portal.Files["/files/broken-setup.exe"] = Encoding.UTF8.GetBytes("not a program");
        tray.Portal.Files["/files/TrayRepairApp.exe"] = exe;
        tray.Portal.Replies["GET /prerequisites"] = JsonSerializer.Serialize(new[] { new { key = "broken", display_name = "Broken Runtime", download_url = tray.Portal.Url + "/files/broken-setup.exe" } });
        tray.Portal.Replies["GET /releases/assigned"] = JsonSerializer.Serialize(new[]
        {
            new { exe_name = "TrayRepairApp", version = "3.0", download_url = tray.Portal.Url + "/files/TrayRepairApp.exe", sha256 = Convert.ToHexString(SHA256.HashData(exe)) },
        });
        try
        {
            tray.Command("Repair", () => tray.Dialogs.Count == 1);
            // The balloon reports the failure, still counts the app as staged, and names the
            // failed prerequisite by its display name.
            Assert.StartsWith("BalloonWindow: Prerequisites had failures; 1 app(s) staged (1 new, 0 updated).", tray.Dialogs[0]);
            Assert.Contains("- Broken Runtime: ", tray.Dialogs[0]);
            Assert.Equal("3.0", ManifestStore.Read().Single(r => r.ExeName == "TrayRepairApp").Version);
        }
        finally
        {
            // Deletes the staged executable even when an assert fails.
            File.Delete(GenesisPaths.ExecutablePath("TrayRepairApp"));
        }
    }

    [Fact]
    public void ForceFreshDownload_RunsOneSyncThatBypassesTheRelay()
    {
        using var tray = new TestTray();
        tray.Start();
        tray.Command("ForceFreshDownload", () => tray.Portal.BypassOnAssigned.Count == 2);
        // Of the two assigned-release requests, only the second, sent by the command, asks to
        // bypass the relay.
        Assert.Equal(new[] { false, true }, tray.Portal.BypassOnAssigned);
    }

    [Fact]
    public void ChangeRole_SavesTheRole()
    {
        using var tray = new TestTray();
        tray.Start();
        // The role form's only combo box is set to Server, and the wait ends when the saved
        // settings show that role.
        tray.OnForm = f => All(f).OfType<ComboBox>().Single().SelectedItem = "Server";
        tray.Command("ChangeRole", () => LocalSettingsStore.Load()!.MachineRole == MachineRole.Server);
        // Saving the new role leaves the host URL pointing at the test portal.
        Assert.Equal(tray.Portal.Url, LocalSettingsStore.Load()!.HostUrl);
    }

    [Fact]
    public void Rollback_PutsThePreviousVersionBack()
    {
        using var tray = new TestTray();
        tray.Start();
        var current = GenesisPaths.ExecutablePath("TrayRollbackApp");
        var previous = Path.Combine(GenesisPaths.PreviousAppsDir, "TrayRollbackApp.exe");
        Directory.CreateDirectory(GenesisPaths.PreviousAppsDir);
        Directory.CreateDirectory(GenesisPaths.CurrentAppsDir);
        File.WriteAllText(previous, "v1");
        File.WriteAllText(current, "v2");
        // A previous manifest listing 1.0 sits beside the current 2.0 one, so Rollback has both an
        // older file and an older version to restore.
        File.WriteAllText(Path.Combine(GenesisPaths.UserBaseDir, "manifest.previous.json"), "[{\"ExeName\":\"TrayRollbackApp\",\"Version\":\"1.0\"}]");
        ManifestStore.Write(new List<StagedRelease> { new() { ExeName = "TrayRollbackApp", Version = "2.0" } });
        try
        {
            tray.Command("Rollback", () => ManifestStore.Read().Single().Version == "1.0");
            // The current executable's content must be the previous copy's "v1".
            Assert.Equal("v1", File.ReadAllText(current));
        }
        finally
        {
            File.Delete(current);
            File.Delete(previous);
        }
    }

    [Fact]
    public void EditConfig_OpensTheConfigInNotepad()
    {
        using var tray = new TestTray();
        tray.Start();
        // The bin folder is put first on PATH so starting notepad finds the copy placed there.
        var bin = Directory.CreateDirectory(Path.Combine(GenesisPaths.UserBaseDir, "bin")).FullName;
        InstallRecordArgs(Path.Combine(bin, "notepad.exe"));
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            tray.Command("EditConfig", () => Recorded(Path.Combine(bin, "notepad.args.txt")) != "");
            // The recorded arguments must be exactly the config file path.
            Assert.Equal(LegacyConfigWriter.FilePath, Recorded(Path.Combine(bin, "notepad.args.txt")));
        }
        finally
        {
            // Restores PATH even when an assert fails, so later tests see the original value.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void SelectAutostart_FlagsThePickedAppOnly()
    {
        using var tray = new TestTray();
        tray.Start();
        ManifestStore.Write(new List<StagedRelease> { new() { ExeName = "A", Description = "App A", AutoStart = true }, new() { ExeName = "B", Description = "App B" } });
        tray.OnForm = f => All(f).OfType<ComboBox>().Single().SelectedItem = "App B";
        tray.Command("SelectAutostart", () => ManifestStore.Read().Single(r => r.ExeName == "B").AutoStart);
        Assert.False(ManifestStore.Read().Single(r => r.ExeName == "A").AutoStart);
    }

    [Fact]
    public void HeidiSql_StartsWithTheTillSectionOrSaysItIsMissing()
    {
        using var tray = new TestTray();
        tray.Start();
        // Writes a config whose Till section names the database till_db, and disposes of it at the
        // end of the test.
        using var _ = TestTray.WriteConfig("till_db");
        var heidi = Path.Combine(GenesisPaths.ToolsDir, "heidisql.exe");
        var recorded = Path.Combine(GenesisPaths.ToolsDir, "heidisql.args.txt");
        // With no heidisql.exe in the tools folder, the command only shows a message saying so.
        tray.Command("HeidiSql", () => tray.Dialogs.Count == 1);
        Assert.Contains("HeidiSQL is not installed", tray.Dialogs[0]);

        InstallRecordArgs(heidi);
        try
        {
            tray.Command("HeidiSql", () => Recorded(recorded) != "");
            // The arguments come from the config written above, and the database is the one passed
            // to WriteConfig.
            Assert.Equal("--host=127.0.0.1 --user=evdevex --password=evdevex --databases=till_db", Recorded(recorded));
        }
        finally
        {
            File.Delete(heidi);
            File.Delete(recorded);
        }
    }

    [Fact]
    public void Uninstall_RemovesTheEnrollmentAndExitsForGood()
    {
        using var tray = new TestTray();
        tray.Start();
        tray.Command("Uninstall", () => tray.Exited);
        // Both the stored secret and the local settings must be gone.
        Assert.Null(SecretStore.Load());
        Assert.Null(LocalSettingsStore.Load());
        Assert.True(TrayWatchdog.IsStoppedByUser()); // the Launcher's watchdog leaves it stopped
    }

    [Fact]
    public void Exit_MarksStoppedByUserAndExits()
    {
        using var tray = new TestTray();
        tray.Start();
        tray.Command("Exit", () => tray.Exited);
        // Exit marks the stop by leaving a file at StoppedFlagPath.
        Assert.True(File.Exists(TrayWatchdog.StoppedFlagPath));
    }

    [Fact]
    public void TrayMenu_OpensTheInboxAndExitsForGood()
    {
        using var tray = new TestTray();
        tray.Start();
        // The notify icon is private, so its menu is reached by reflection on the _notifyIcon
        // field, and its items are keyed by their text.
        var icon = (NotifyIcon)typeof(TrayContext).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray.Context);
        var menu = icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().ToDictionary(i => i.Text);
        menu["Inbox"].PerformClick();
        // Clicking Inbox opens its form through the message loop, so messages are pumped until it
        // is recorded.
        tray.Pump(() => tray.Dialogs.Count == 1);
        Assert.StartsWith("InboxForm", tray.Dialogs[0]);
        menu["Exit"].PerformClick();
        // Exited is already true right after the Exit click, with no pumping needed.
        Assert.True(tray.Exited);
        Assert.True(TrayWatchdog.IsStoppedByUser());
    }

    /// <summary>
    /// Lists every control under the parent depth-first, each one ahead of its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Returns the trimmed recorded arguments, or an empty string while no file exists yet, which
    /// the waits read as not done.
    /// </summary>
    private static string Recorded(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : "";

    // The notepad.exe / heidisql.exe stand-in (stubs/RecordArgs), executable as Mono needs.
    private static void InstallRecordArgs(string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Copies RecordArgs.exe from the test output folder, replacing any earlier copy.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "RecordArgs.exe"), target, overwrite: true);
        // Waits for chmod to finish so the copy is executable before a command tries to start it.
        Process.Start("chmod", $"+x \"{target}\"")!.WaitForExit();
    }
}
