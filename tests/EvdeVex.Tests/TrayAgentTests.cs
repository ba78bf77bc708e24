using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using EvdeVex.Core;
using EvdeVex.Core.Comms;
using EvdeVex.Core.Identity;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Releases;
using EvdeVex.Core.Security;
using EvdeVex.Core.Settings;
using EvdeVex.Tray;
using MySqlConnector;
using RabbitMQ.Client;
using Xunit;

namespace EvdeVex.Tests;

public class TrayAgentTests
{
    [Fact]
    public void Start_SavesRelayTokenAndSendsHeartbeatAndReportOnce()
    {
        using var tray = new TestTray();
        tray.Start();
        Assert.Equal(new RelayTokenStore.RelayCredentials("rt-1", "relay.local"), RelayTokenStore.Load());
        Assert.Contains($"\"app_version\":\"{AppVersionInfo.Current}\"", tray.Portal.Last("POST /machines/heartbeat"));

        tray.Sync();
        Assert.Equal(2, tray.Portal.Count("POST /machines/heartbeat"));
        Assert.Equal(1, tray.Portal.Count("POST /machines/installed-apps"));
    }

    [Fact]
    public void RefreshFlag_IsConsumedStagesTheReleaseAndReportsTheChange()
    {
        using var tray = new TestTray();
        tray.Start();
        var exe = Encoding.UTF8.GetBytes("MZ tray test app");
        tray.Portal.Files["/files/TrayTestApp.exe"] = exe;
        tray.Portal.Replies["GET /releases/assigned"] = JsonSerializer.Serialize(new[]
        {
            new { exe_name = "TrayTestApp", version = "2.0", download_url = tray.Portal.Url + "/files/TrayTestApp.exe", sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(exe)) },
        });
        try
        {
            var signIns = tray.Portal.Count("POST /auth/token");
            tray.Sync();
            Assert.False(File.Exists(GenesisPaths.RefreshRequestPath));
            Assert.Equal(signIns + 1, tray.Portal.Count("POST /auth/token")); // each sync signs in again
            Assert.Equal("2.0", ManifestStore.Read().Single(r => r.ExeName == "TrayTestApp").Version);
            Assert.Equal(exe, File.ReadAllBytes(GenesisPaths.ExecutablePath("TrayTestApp")));
            Assert.Equal(2, tray.Portal.Count("POST /machines/installed-apps"));
            Assert.Contains("\"exe_name\":\"TrayTestApp\"", tray.Portal.Last("POST /machines/installed-apps"));
        }
        finally
        {
            File.Delete(GenesisPaths.ExecutablePath("TrayTestApp"));
        }
    }

    [Fact]
    public void UninstallWhileRunning_EndsTheNextSyncAtSignIn()
    {
        using var tray = new TestTray();
        tray.Start();
        var assigned = tray.Portal.Count("GET /releases/assigned");
        TrayUninstaller.Run(); // what `EvdeVex.Tray.exe --uninstall` runs
        File.WriteAllText(GenesisPaths.RefreshRequestPath, DateTime.UtcNow.ToString("O"));
        tray.Pump(() => File.ReadAllText(GenesisPaths.LogFilePath).Contains("sync step 'token' failed: no stored credential"));
        var later = DateTime.UtcNow.AddSeconds(2);
        tray.Pump(() => DateTime.UtcNow > later);

        Assert.Equal(assigned, tray.Portal.Count("GET /releases/assigned"));
        Assert.False(File.Exists(GenesisPaths.RelayTokenPath));
        Assert.Single(File.ReadAllLines(GenesisPaths.LogFilePath), line => line.Contains("removed " + GenesisPaths.RelayTokenPath));
    }

    [Fact]
    public void Notification_LandsInTheInbox()
    {
        using var tray = new TestTray();
        tray.Start();
        tray.Publish(new { kind = "notification", notification_id = "n-1", title = "Hello", body = "Till news", type = "Info", link = "https://example.com/" });
        tray.Pump(() => InboxStore.Read().Any(i => i.NotificationId == "n-1"));
        var item = InboxStore.Read().Single(i => i.NotificationId == "n-1");
        Assert.Equal(("Hello", "Till news", "Info", "https://example.com/", false), (item.Title, item.Body, item.Type, item.Link, item.Read));
    }

    [Fact]
    public void ForceFreshDownload_RunsOneSyncThatBypassesTheRelay()
    {
        using var tray = new TestTray();
        tray.Start();
        Assert.Equal(new[] { false }, tray.Portal.BypassOnAssigned);
        tray.Publish(new { kind = "force_fresh_download", request_id = "f-1" });
        tray.Pump(() => tray.Portal.Count("GET /agent/latest") == 2 && !RelayDownloadClient.IsBypassActive);
        Assert.Equal(new[] { false, true }, tray.Portal.BypassOnAssigned);
    }

    [Fact]
    public void LogPull_UploadsFileAndQuotedCsvAndRepliesErrors()
    {
        using var tray = new TestTray();
        // Under BaseDir: LogCollectorRunner fixes its allowed roots once per process, before this test's per-user folder.
        var logFile = Path.Combine(Directory.CreateDirectory(GenesisPaths.BaseDir).FullName, $"till-{Guid.NewGuid():N}.log");
        File.WriteAllText(logFile, "till log line");
        tray.Portal.Replies["GET /log-collectors/available"] = JsonSerializer.Serialize(new object[]
        {
            new { id = "file", name = "Till log", collector_type = "File", path_pattern = logFile },
            new { id = "outside", name = "Hostname", collector_type = "File", path_pattern = "/etc/hostname" },
            new { id = "db", name = "Db rows", collector_type = "DbQuery", query_template = "SELECT 'a,b' AS x, 'say \"hi\"' AS y, 'plain' AS z", target_db = "Local" },
        });
        using var _ = TestTray.WriteConfig();
        tray.Start();

        var replies = tray.LogPull("file", "outside", "db", "unknown");

        Assert.Equal("ok", replies["file"]["status"]!.GetValue<string>());
        Assert.Contains("till log line", tray.Portal.Last("POST /log-pulls/req-file/upload"));
        Assert.Equal("ok", replies["db"]["status"]!.GetValue<string>());
        Assert.Contains("\"a,b\",\"say \"\"hi\"\"\",plain", tray.Portal.Last("POST /log-pulls/req-db/upload"));
        Assert.Contains("outside the allowed", replies["outside"]["error"]!.GetValue<string>());
        Assert.Equal("Collector not activated on this machine", replies["unknown"]["error"]!.GetValue<string>());
        File.Delete(logFile);
    }

    [Fact]
    public void ScheduledTask_PostsRowsOrFailureAndAddsInboxEntries()
    {
        using var tray = new TestTray();
        tray.Portal.Replies["GET /scheduler/runs/run-ok"] = TestTray.WorkItem("run-ok", new { target_type = "sql", target_sql = "SELECT 1 AS a, 'x' AS b", capture_result = true });
        tray.Portal.Replies["GET /scheduler/runs/run-bad"] = TestTray.WorkItem("run-bad", new { target_type = "sql", target_sql = "SELEKT nonsense", capture_result = false });
        using var _ = TestTray.WriteConfig();
        tray.Start();

        tray.Publish(new { kind = "scheduled_task_run", execution_run_id = "run-ok" });
        tray.Publish(new { kind = "scheduled_task_run", execution_run_id = "run-bad" });
        tray.Pump(() => InboxStore.Read().Count == 2);

        var ok = JsonNode.Parse(tray.Portal.Last("POST /scheduler/runs/run-ok/result"))!;
        Assert.Equal("success", ok["status"]!.GetValue<string>());
        Assert.Equal("[{\"a\":\"1\",\"b\":\"x\"}]", ok["raw_result_json"]!["rows"]!.ToJsonString());
        Assert.Equal("failed", JsonNode.Parse(tray.Portal.Last("POST /scheduler/runs/run-bad/result"))!["status"]!.GetValue<string>());
        Assert.Equal(new[] { "Scheduled task failed", "Scheduled task completed" }.OrderBy(t => t), InboxStore.Read().Select(i => i.Title).OrderBy(t => t));
    }

    [Fact]
    public void ScheduledTask_StoredProcWithOneJsonColumnIsCapturedAsJson()
    {
        using (var db = new MySqlConnection("Server=127.0.0.1;User ID=evdevex;Password=evdevex"))
        {
            db.Open();
            new MySqlCommand("CREATE DATABASE IF NOT EXISTS evdevex_tray; USE evdevex_tray; CREATE OR REPLACE PROCEDURE tray_json() SELECT '{\"total\": 3}' AS j;", db).ExecuteNonQuery();
        }
        using var tray = new TestTray();
        tray.Portal.Replies["GET /scheduler/runs/run-proc"] = TestTray.WorkItem("run-proc", new { target_type = "stored_proc", target_proc_name = "tray_json", capture_result = true });
        using var _ = TestTray.WriteConfig("evdevex_tray");
        tray.Start();

        tray.Publish(new { kind = "scheduled_task_run", execution_run_id = "run-proc" });
        tray.Pump(() => tray.Portal.Count("POST /scheduler/runs/run-proc/result") == 1);

        Assert.Equal("{\"total\":3}", JsonNode.Parse(tray.Portal.Last("POST /scheduler/runs/run-proc/result"))!["raw_result_json"]!.ToJsonString());
    }
}

/// <summary>The portal's routes the Tray calls, on a local HttpListener: canned replies, every request recorded.</summary>
public sealed class TestPortal : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<(string Route, string Body)> _requests = new();

    public string Url { get; }
    public ConcurrentDictionary<string, string> Replies { get; } = new();
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentQueue<bool> BypassOnAssigned { get; } = new();

    public TestPortal()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        Replies["POST /auth/token"] = "{\"access_token\":\"tok\"}";
        Replies["GET /machines/me/scope"] = "{\"genesis_customer_id\":\"c1\",\"co\":\"01\",\"branch\":\"001\",\"amqp_uris\":[\"amqp://guest:guest@127.0.0.1:5672/\"]}";
        Replies["GET /relay/token"] = "{\"relay_host\":\"relay.local\",\"relay_token\":\"rt-1\"}";
        Replies["GET /agent/latest"] = "{\"version\":\"0.0.0\",\"download_url\":\"\",\"sha256\":\"\"}";
        Replies["POST /support/messages"] = "{\"message_id\":\"msg-42\"}";
        foreach (var list in new[] { "GET /log-collectors/available", "GET /releases/assigned", "GET /whats-new", "GET /prerequisites" })
            Replies[list] = "[]";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Count(string route) => _requests.Count(r => r.Route == route);
    public string Last(string route) => _requests.Last(r => r.Route == route).Body;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            var route = ctx.Request.HttpMethod + " " + path;
            if (route == "GET /releases/assigned")
                BypassOnAssigned.Enqueue(RelayDownloadClient.IsBypassActive);
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            var reply = Files.TryGetValue(path, out var file) ? file
                : Encoding.UTF8.GetBytes(Replies.TryGetValue(route, out var json) ? json
                    : route.StartsWith("POST /log-pulls/") ? $"{{\"file_url\":\"{Url}/logs{path}\"}}" : "{}");
            _requests.Enqueue((route, body));
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// An enrolled Tray (TrayContext, as Program runs it) on the test thread against a
/// <see cref="TestPortal"/> and RabbitMQ; <see cref="Pump"/> runs its message loop.
/// Dialogs it opens are recorded, handed to <see cref="OnForm"/> and closed with OK.
/// </summary>
public sealed class TestTray : IDisposable
{
    private readonly System.Windows.Forms.Timer _closer = new() { Interval = 100 };
    private readonly HashSet<Form> _seen = new();
    private IConnection? _broker;

    public TestPortal Portal { get; } = new();
    public TrayContext? Context { get; private set; }
    public bool Exited { get; private set; }
    public List<string> Dialogs { get; } = new();
    public Action<Form>? OnForm { get; set; }
    public IModel Broker { get; }

    public TestTray()
    {
        TestHome.Reset();
        SecretStore.Save(new StoredCredential { CredentialId = "cred-1", ClientSecret = "secret" });
        LocalSettingsStore.Save(new LocalSettings { HostUrl = Portal.Url });
        _broker = new ConnectionFactory { Uri = new Uri("amqp://guest:guest@127.0.0.1:5672/") }.CreateConnection();
        Broker = _broker.CreateModel();
        Broker.ExchangeDeclare("genesis.exchange", ExchangeType.Topic, durable: true, autoDelete: false);
        _seen.UnionWith(Application.OpenForms.Cast<Form>());
        _closer.Tick += (_, _) => CloseDialogs();
        _closer.Start();
    }

    /// <summary>Starts the Tray and waits for its first sync and its broker consumer.</summary>
    public void Start()
    {
        Context = new TrayContext();
        Context.ThreadExit += (_, _) => Exited = true;
        Pump(() => Portal.Count("GET /agent/latest") == 1);
        var queue = "genesis.link." + GenesisIdentity.GetOrCreateGenesisUuid();
        Pump(() => Broker.QueueDeclare(queue, durable: true, exclusive: false, autoDelete: false).ConsumerCount > 0);
    }

    /// <summary>The Launcher's Update button: writes refresh-request.flag and waits for the sync.</summary>
    public void Sync()
    {
        var before = Portal.Count("GET /agent/latest");
        File.WriteAllText(GenesisPaths.RefreshRequestPath, DateTime.UtcNow.ToString("O"));
        Pump(() => Portal.Count("GET /agent/latest") > before);
    }

    /// <summary>A More-menu entry: writes launcher-command.flag and pumps until <paramref name="done"/>.</summary>
    public void Command(string command, Func<bool> done)
    {
        File.WriteAllText(GenesisPaths.LauncherCommandPath, command);
        Pump(done);
    }

    public void Publish(object message, IBasicProperties? properties = null) =>
        Broker.BasicPublish("genesis.exchange", "genesis.link.direct." + GenesisIdentity.GetOrCreateGenesisUuid(), properties,
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)));

    /// <summary>Sends a log pull per collector id and returns each reply by collector id.</summary>
    public Dictionary<string, JsonNode> LogPull(params string[] collectorIds)
    {
        var replyQueue = Broker.QueueDeclare().QueueName;
        foreach (var id in collectorIds)
        {
            var properties = Broker.CreateBasicProperties();
            properties.ReplyTo = replyQueue;
            properties.CorrelationId = id;
            Publish(new { kind = "log_pull_request", request_id = "req-" + id, collector_id = id }, properties);
        }
        var replies = new Dictionary<string, JsonNode>();
        Pump(() =>
        {
            if (Broker.BasicGet(replyQueue, autoAck: true) is { } got)
                replies[got.BasicProperties.CorrelationId] = JsonNode.Parse(got.Body.ToArray())!;
            return replies.Count == collectorIds.Length;
        });
        return replies;
    }

    public static string WorkItem(string runId, object task) =>
        $"{{\"execution_run_id\":\"{runId}\",\"task\":{JsonSerializer.Serialize(task)}}}";

    /// <summary>MSHelp16.cnf with Local and Till sections on MariaDB; deleted on dispose.</summary>
    public static IDisposable WriteConfig(string database = "mysql")
    {
        var sections = new[] { "Local", "Till" }.Select(name =>
        {
            var section = new ConfigSection { Name = name };
            foreach (var (key, value) in new[] { ("Host", "127.0.0.1"), ("User", "evdevex"), ("Pswd", "evdevex"), ("DBName", database) })
                section.Entries.Add(new ConfigEntry { Key = key, Value = value });
            return section;
        }).ToList();
        GenesisConfigFile.Write(LegacyConfigWriter.FilePath, sections);
        return new Cleanup(() => File.Delete(LegacyConfigWriter.FilePath));
    }

    public void Pump(Func<bool> done, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the Tray");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    // A dialog is recorded and handed to OnForm when first seen, and closed on the next tick.
    private void CloseDialogs()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
        {
            if (_seen.Add(form))
            {
                var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                Dialogs.Add($"{form.GetType().Name}: {text ?? form.Text}");
                OnForm?.Invoke(form);
            }
            else if (form.Modal)
                form.DialogResult = DialogResult.OK;
            else
                form.Close();
        }
    }

    public void Dispose()
    {
        if (Context is not null && !Exited)
            Command("Exit", () => Exited);
        _closer.Dispose();
        Broker.Dispose();
        _broker?.Dispose();
        Portal.Dispose();
    }

    private sealed class Cleanup(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
