using System.Diagnostics;
using EvdeVex.Core;
using EvdeVex.Core.Bootstrap;
using EvdeVex.Core.Identity;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Releases;
using EvdeVex.Core.Security;
using EvdeVex.Core.Settings;

namespace EvdeVex.Tray;

/// <summary>
/// Runs the commands the Launcher's More menu writes to launcher-command.flag, on the UI
/// thread. An unknown command is logged and dropped.
/// </summary>
public class LauncherCommands
{
    private const string Caption = "EvdeVex";

    private readonly TrayAgent _agent;
    private readonly Action _showSetup;
    private readonly Action _exit;

    public LauncherCommands(TrayAgent agent, Action showSetup, Action exit)
    {
        _agent = agent;
        _showSetup = showSetup;
        _exit = exit;
    }

    public async Task RunAsync(string command)
    {
        FileLogger.Log($"LauncherCommands: '{command}' received.");
        try
        {
            switch (command)
            {
                case "Status": ShowStatus(); break;
                case "ReportIssue": await ReportIssueAsync(); break;
                case "ClassicRegistration": using (var form = new ClassicRegistrationForm(LegacyConfigWriter.FilePath)) form.ShowDialog(); break;
                case "ReRunSetup": _showSetup(); break;
                case "Repair": _agent.ShowBalloon("Repair finished", await Task.Run(_agent.RepairAsync), ToolTipIcon.Info); break;
                case "ForceFreshDownload": await Task.Run(() => _agent.SyncAsync(bypassRelay: true)); break;
                case "ChangeRole": ChangeRole(); break;
                case "Rollback": Rollback(); break;
                case "EditConfig": Start("notepad.exe", Quote(LegacyConfigWriter.FilePath)); break;
                case "SelectAutostart": SelectAutostart(); break;
                case "HeidiSql": StartHeidiSql(); break;
                case "Uninstall": TrayUninstaller.Run(); TrayWatchdog.MarkStoppedByUser(); _exit(); break;
                case "Exit": TrayWatchdog.MarkStoppedByUser(); _exit(); break;
                default: FileLogger.Log($"LauncherCommands: unknown command '{command}', dropped."); break;
            }
        }
        catch (Exception ex)
        {
            FileLogger.Log($"LauncherCommands: '{command}' failed: {ex}");
            MessageBox.Show($"{command} failed: {ex.Message}", Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ShowStatus()
    {
        var settings = LocalSettingsStore.Load();
        var status = string.Join(Environment.NewLine,
            $"Version: {AppVersionInfo.Current}",
            $"GenesisUuid: {GenesisIdentity.GetOrCreateGenesisUuid()}",
            $"Credential: {SecretStore.Load()?.CredentialId ?? "(none)"}",
            $"Role: {settings?.MachineRole}",
            $"Portal: {settings?.HostUrl}",
            $"Comms: {_agent.CommsState}",
            $"Staged apps: {ManifestStore.Read().Count}",
            $"Last sync: {(_agent.LastSyncUtc is { } at ? at.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "not yet")}");
        MessageBox.Show(status, "EvdeVex Status", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task ReportIssueAsync()
    {
        using var form = new ReportIssueForm();
        if (form.ShowDialog() != DialogResult.OK || string.IsNullOrWhiteSpace(form.Description))
            return;
        try
        {
            var reply = await _agent.Api.SendSupportMessageAsync(form.Description);
            MessageBox.Show($"Your issue was sent (message id {reply.MessageId}).", Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Log($"LauncherCommands: support message failed: {ex.Message}");
            MessageBox.Show($"Could not send your issue: {ex.Message}", Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ChangeRole()
    {
        var settings = LocalSettingsStore.Load() ?? new LocalSettings();
        var current = settings.MachineRole == MachineRole.Pos ? "POS" : settings.MachineRole.ToString();
        using var form = new ChangeRoleForm(current);
        if (form.ShowDialog() != DialogResult.OK || !Enum.TryParse<MachineRole>(form.SelectedRole, ignoreCase: true, out var role))
            return;
        settings.MachineRole = role;
        LocalSettingsStore.Save(settings);
        FileLogger.Log($"LauncherCommands: role changed to {role}.");
#if NET
        _ = _agent.ApplyRoleAsync();
#endif
    }

    private void Rollback()
    {
        var rolledBack = ReleasePromoter.RollbackToPrevious();
        _agent.ShowBalloon("Rollback", rolledBack ? "The previous version is back." : "There is no previous version to go back to.", rolledBack ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    private static void SelectAutostart()
    {
        var staged = ManifestStore.Read();
        using var form = new AutostartPickerForm(staged, staged.FirstOrDefault(s => s.AutoStart)?.ExeName);
        if (form.ShowDialog() != DialogResult.OK)
            return;
        var selected = form.SelectedExeName(staged);
        foreach (var release in staged)
            release.AutoStart = string.Equals(release.ExeName, selected, StringComparison.OrdinalIgnoreCase);
        ManifestStore.Write(staged);
    }

    private static void StartHeidiSql()
    {
        var exe = Path.Combine(GenesisPaths.ToolsDir, "heidisql.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show($"HeidiSQL is not installed ({exe}).", Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var till = GenesisConfigFile.Read(LegacyConfigWriter.FilePath)
            .FirstOrDefault(s => string.Equals(s.Name, "Till", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No 'Till' section in {LegacyConfigWriter.FilePath}");
        string Get(string key) => till.Entries.FirstOrDefault(e => e.Key == key)?.Value ?? "";
        Start(exe, $"--host={Quote(Get("Host"))} --user={Quote(Get("User"))} --password={Quote(Get("Pswd"))} --databases={Quote(Get("DBName"))}");
    }

    // UseShellExecute off, as on .NET: the program is found on PATH (Windows and Mono alike).
    private static void Start(string fileName, string arguments) =>
        Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false })?.Dispose();

    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
