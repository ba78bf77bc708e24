using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using EvdeVex.Core;
using EvdeVex.Core.Legacy;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Security;
using EvdeVex.Core.Settings;
using EvdeVex.Tray;
using Xunit;

namespace EvdeVex.Tests;

public class SetupFormTests
{
    const string ExeName = "genTrayTest";
    static readonly byte[] AppBytes = Encoding.ASCII.GetBytes("MZ tray test app");

    /// <summary>The portal routes the Install button calls, answered by a local HttpListener.</summary>
    sealed class Portal : IDisposable
    {
        readonly HttpListener _listener = new();
        public string Url { get; }

        public Portal()
        {
            var port = new Random().Next(20000, 40000);
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var sha = BitConverter.ToString(SHA256.Create().ComputeHash(AppBytes)).Replace("-", "");
                (int status, byte[] body) = ctx.Request.Url!.AbsolutePath switch
                {
                    "/machines/enroll" => (200, Json("{\"credential_id\":\"cred-1\",\"client_secret\":\"secret-1\"}")),
                    "/auth/token" => (200, Json("{\"access_token\":\"tok\"}")),
                    "/releases/db-config" => (200, Json("{\"local_mode\":\"UseExisting\",\"local_host\":\"127.0.0.1\",\"local_user\":\"evdevex\",\"local_password\":\"evdevex\",\"local_db_name\":\"evdevex_tray_test\"}")),
                    "/prerequisites" => (200, Json("[]")),
                    "/releases/assigned" => (200, Json($"[{{\"exe_name\":\"{ExeName}\",\"version\":\"1.0\",\"download_url\":\"{Url}/files/app.exe\",\"sha256\":\"{sha}\"}}]")),
                    "/files/app.exe" => (200, AppBytes),
                    "/machines/me/scope" => (200, Json("{\"co\":\"01\",\"branch\":\"B1\"}")),
                    _ => (404, Json("{\"detail\":\"not here\"}")),
                };
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        static byte[] Json(string text) => Encoding.UTF8.GetBytes(text);

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Fills in the form, clicks its own Install button and pumps the UI until it closes;
    /// every dialog it opens meanwhile is answered by clicking the button named <paramref name="answer"/>
    /// (the existing-config prompt), else closed (the closing message box).
    /// </summary>
    static bool RunInstall(string portalUrl, string answer = "")
    {
        var form = new SetupForm();
        Field<TextBox>(form, "_fastApiUrlBox").Text = portalUrl;
        Field<TextBox>(form, "_enrollmentCodeBox").Text = "CODE-1";
        var completed = false;
        form.SetupCompleted += (_, _) => completed = true;
        using var dialogs = new System.Windows.Forms.Timer { Interval = 200 };
        dialogs.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
            {
                var button = All(dialog).OfType<Button>().FirstOrDefault(b => answer.Length > 0 && b.Text.StartsWith(answer));
                if (button is not null) button.PerformClick();
                else dialog.Close();
            }
        };
        dialogs.Start();
        form.Show();
        All(form).OfType<Button>().Single(b => b.Text == "Install").PerformClick();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!form.IsDisposed && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        if (!form.IsDisposed) form.Dispose();
        return completed;
    }

    static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    static string StartIn()
    {
        TestHome.Reset();
        // Under Mono MSHelp16.cnf's folder is relative to the working directory.
        var work = Path.Combine(Path.GetTempPath(), "evdevex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        Environment.CurrentDirectory = work;
        return work;
    }

    [Fact]
    public void Install_enrolls_stages_the_assigned_release_and_writes_the_cnf()
    {
        StartIn();
        using var portal = new Portal();

        Assert.True(RunInstall(portal.Url));

        Assert.Equal("cred-1", SecretStore.Load()!.CredentialId);
        Assert.Equal(portal.Url, LocalSettingsStore.Load()!.HostUrl);
        Assert.Contains(ManifestStore.Read(), r => r.ExeName == ExeName && r.Version == "1.0");
        Assert.Equal(AppBytes, File.ReadAllBytes(GenesisPaths.ExecutablePath(ExeName)));
        var local = GenesisConfigFile.Read(LegacyConfigWriter.FilePath).Single(s => s.Name == "Local");
        Assert.Equal("127.0.0.1", local.Entries.Single(e => e.Key == "Host").Value);
        Assert.Equal("evdevex_tray_test", local.Entries.Single(e => e.Key == "DBName").Value);
    }

    [Fact]
    public void Existing_cnf_is_backed_up_and_replaced_kept_or_replaced_without_backup()
    {
        var work = StartIn();
        using var portal = new Portal();
        var cnfDir = Path.GetDirectoryName(LegacyConfigWriter.FilePath)!;
        int Backups() => Directory.GetFiles(cnfDir, "MSHelp16.cnf.bak-*").Length;
        void PutOld()
        {
            Directory.CreateDirectory(cnfDir);
            File.WriteAllText(LegacyConfigWriter.FilePath, "[Local]\r\nHost=old-host\r\n");
        }
        bool IsOld() => File.ReadAllText(LegacyConfigWriter.FilePath).Contains("old-host");

        PutOld();
        Assert.True(RunInstall(portal.Url, "Reuse Existing"));
        Assert.True(IsOld());
        Assert.Equal(0, Backups());

        Assert.True(RunInstall(portal.Url, "Backup"));
        Assert.False(IsOld());
        Assert.Equal(1, Backups());

        PutOld();
        Assert.True(RunInstall(portal.Url, "Replace (no backup)"));
        Assert.False(IsOld());
        Assert.Equal(1, Backups());
    }

    [Fact]
    public void SetupDataGuard_puts_back_only_what_went_missing()
    {
        TestHome.Reset();
        SecretStore.Save(new StoredCredential { CredentialId = "cred-1", ClientSecret = "s" });
        LocalSettingsStore.Save(new LocalSettings { HostUrl = "http://portal" });
        var credentialBefore = SecretStore.Load();
        var settingsBefore = LocalSettingsStore.Load();
        File.Delete(GenesisPaths.CredentialPath);

        var restored = SetupDataGuard.RestoreMissing(credentialBefore, settingsBefore,
            SecretStore.Load, SecretStore.Save, LocalSettingsStore.Load, LocalSettingsStore.Save);

        Assert.Equal(new[] { "credential" }, restored);
        Assert.Equal("cred-1", SecretStore.Load()!.CredentialId);
        Assert.Empty(SetupDataGuard.RestoreMissing(null, settingsBefore,
            SecretStore.Load, SecretStore.Save, LocalSettingsStore.Load, LocalSettingsStore.Save));
    }
}
