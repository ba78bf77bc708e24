using EvdeVex.Core;
using EvdeVex.Core.Api;
using EvdeVex.Core.Bootstrap;
using EvdeVex.Core.Comms;
using EvdeVex.Core.Identity;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Releases;
using EvdeVex.Core.Scheduler;
using EvdeVex.Core.Security;
using EvdeVex.Core.Settings;
using EvdeVex.Core.WhatsNew;

namespace EvdeVex.Tray;

/// <summary>
/// The Tray's background work for its whole life: the portal client, the broker connection
/// with its log-pull and scheduled-task runners, the sync cycle (relay token, releases,
/// heartbeat and installed-apps report, What's New, self-update) on start, on a timer and on
/// the Launcher's refresh-request.flag, and the Launcher's commands from launcher-command.flag.
/// On the Server role the site relay runs too (net10.0-windows build only).
/// </summary>
public sealed class TrayAgent : IDisposable
{
    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(15);

    private readonly NotifyIcon _notifyIcon;
    private readonly Control _uiThread;
    private readonly Action _exit;
    private readonly LauncherCommands _commands;
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly System.Windows.Forms.Timer _flagTimer = new() { Interval = 1500 };
    private System.Threading.Timer? _syncTimer;
    private AmqpClient? _amqp;
    private LogCollectorRunner? _logCollectors;
    private SchedulerTaskRunner? _scheduler;
    private string? _lastReportedFingerprint;
    private bool _commandRunning;
#if NET
    private readonly LocalReleaseRelay _relay = new();
#endif

    /// <summary>The portal client, for the URL in settings.json.</summary>
    public FastApiClient Api { get; }

    /// <summary>The broker connection's last reported state, for the Status command.</summary>
    public AmqpConnectionState CommsState { get; private set; } = AmqpConnectionState.Disconnected;

    /// <summary>When the last sync cycle finished (UTC), or null before the first one.</summary>
    public DateTime? LastSyncUtc { get; private set; }

    /// <summary>Starts watching the Launcher's flag files; <see cref="StartAsync"/> starts the rest.</summary>
    public TrayAgent(NotifyIcon notifyIcon, Control uiThread, Action showSetup, Action exit)
    {
        _notifyIcon = notifyIcon;
        _uiThread = uiThread;
        _exit = exit;
        Api = new FastApiClient(LocalSettingsStore.Load()?.HostUrl ?? "");
        _commands = new LauncherCommands(this, showSetup, exit);
        _flagTimer.Tick += async (_, _) => await PollFlagsAsync();
        _flagTimer.Start();
    }

    /// <summary>
    /// Runs the first sync (which signs in and connects to the broker with this machine's
    /// scope), starts the relay on a Server and the sync timer.
    /// </summary>
    public async Task StartAsync()
    {
        await SyncAsync();
#if NET
        await ApplyRoleAsync();
#endif
        _syncTimer = new System.Threading.Timer(_ => _ = SyncAsync(), null, SyncInterval, SyncInterval);
    }

    private async Task ConnectAsync()
    {
        try
        {
            var scope = await Api.GetScopeAsync(_lifetime.Token);
            var amqp = new AmqpClient();
            amqp.ConnectionStateChanged += (_, state) => CommsState = state;
            amqp.NotificationReceived += OnNotificationReceived;
            amqp.ForceFreshDownloadReceived += _ => SyncAsync(bypassRelay: true);
            _logCollectors = new LogCollectorRunner(Api, amqp);
            _scheduler = new SchedulerTaskRunner(Api, amqp);
            _scheduler.TaskCompleted += (_, e) => ShowBalloon(e.Title, e.Body, e.Success ? ToolTipIcon.Info : ToolTipIcon.Warning);
            amqp.Connect(scope.AmqpUris, scope.GenesisCustomerId, scope.Co, scope.Branch, GenesisIdentity.GetOrCreateGenesisUuid(), Api);
            _amqp = amqp;
            await _logCollectors.RefreshAvailableCollectorsAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Log($"TrayAgent: could not connect to the portal and broker (retried on the next sync): {ex.Message}");
        }
    }

    /// <summary>A fresh token from the stored credential, so an expired one never stops the sync.</summary>
    private async Task SignInAsync(CancellationToken ct)
    {
        var credential = SecretStore.Load() ?? throw new InvalidOperationException("no stored credential");
        await Api.GetTokenAsync(credential.CredentialId, credential.ClientSecret, ct);
    }

    private void OnNotificationReceived(object? sender, NotificationMessageDto notification)
    {
        InboxStore.Add(new InboxItem
        {
            NotificationId = notification.NotificationId,
            Title = notification.Title,
            Body = notification.Body,
            Type = notification.Type,
            Link = notification.Link,
            ReceivedAt = DateTimeOffset.Now,
        });
        ShowBalloon(notification.Title, notification.Body, ToolTipIcon.Info);
    }

    /// <summary>Shows a balloon on the tray icon, from any thread.</summary>
    public void ShowBalloon(string title, string text, ToolTipIcon icon)
    {
        try
        {
            _uiThread.BeginInvoke(new Action(() => _notifyIcon.ShowBalloonTip(5000, title, text, icon)));
        }
        catch (Exception ex)
        {
            FileLogger.Log($"TrayAgent: balloon '{title}' not shown: {ex.Message}");
        }
    }

    /// <summary>
    /// One sync cycle, one at a time: sign-in (the broker connection too while there is none),
    /// relay token, releases, heartbeat with the installed-apps report when it changed, What's
    /// New, self-update. A failing step is logged and the next still runs; a failed sign-in
    /// ends the cycle. With <paramref name="bypassRelay"/> the downloads skip the site relay.
    /// </summary>
    public async Task SyncAsync(bool bypassRelay = false)
    {
        await _syncGate.WaitAsync();
        if (bypassRelay)
            RelayDownloadClient.BeginBypassCycle();
        try
        {
            // No token from the stored credential (uninstalled, say): the other steps would run on a stale one.
            if (!await Step("token", SignInAsync))
                return;
            if (_amqp is null)
                await ConnectAsync();
            await Step("relay token", async ct =>
            {
                var relay = await Api.GetRelayTokenAsync(ct);
                RelayTokenStore.Save(relay.RelayToken, relay.RelayHost ?? "");
            });
            await Step("releases", ct => ReleaseStager.StageAsync(Api, _ => { }, ct));
            await Step("heartbeat", SendHeartbeatAsync);
            await Step("What's New", ct => new WhatsNewSync(Api, new HttpMediaDownloader()).SyncAsync(ct));
            await Step("self-update", async ct =>
            {
                if (await SelfUpdater.TryUpdateAsync(Api, ct))
                    _uiThread.BeginInvoke(_exit);
            });
            LastSyncUtc = DateTime.UtcNow;
        }
        finally
        {
            if (bypassRelay)
                RelayDownloadClient.EndBypassCycle();
            _syncGate.Release();
        }
    }

    /// <summary>
    /// The Repair command: prerequisites, then releases, inside the sync gate. Failed
    /// prerequisites don't stop the releases, as in Setup; the reply names them.
    /// </summary>
    public async Task<string> RepairAsync()
    {
        await _syncGate.WaitAsync();
        try
        {
            await SignInAsync(_lifetime.Token);
            PrerequisiteInstallException? failed = null;
            try { await new PrerequisiteInstaller(Api, _ => { }).InstallRequiredAsync(_lifetime.Token); }
            catch (PrerequisiteInstallException ex) { failed = ex; }
            var releases = await ReleaseStager.StageAsync(Api, _ => { }, _lifetime.Token);
            return $"Prerequisites {(failed is null ? "OK" : "had failures")}; {releases.Staged.Count} app(s) staged ({releases.NewCount} new, {releases.UpdatedCount} updated).{(failed is null ? "" : "\n" + failed.Message)}";
        }
        finally
        {
            _syncGate.Release();
        }
    }

    private async Task<bool> Step(string name, Func<CancellationToken, Task> step)
    {
        try
        {
            await step(_lifetime.Token);
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Log($"TrayAgent: sync step '{name}' failed: {ex.Message}");
            return false;
        }
    }

    private async Task SendHeartbeatAsync(CancellationToken ct)
    {
        var apps = InstalledAppsReport.Build(ManifestStore.Read(), UpdateResultStore.Default.Read());
        var fingerprint = InstalledAppsFingerprint.Compute(apps);
        await Api.SendHeartbeatAsync(new HeartbeatRequestDto { AppVersion = AppVersionInfo.Current, AppsFingerprint = fingerprint }, ct);
        if (fingerprint == _lastReportedFingerprint)
            return;
        await Api.ReportInstalledAppsAsync(new InstalledAppsReportDto { Apps = apps }, ct);
        _lastReportedFingerprint = fingerprint;
    }

#if NET
    /// <summary>Starts the site relay on the Server role, stops it on any other.</summary>
    public async Task ApplyRoleAsync()
    {
        if (LocalSettingsStore.Load()?.MachineRole == MachineRole.Server)
            await _relay.TryStartAsync();
        else
            await _relay.DisposeAsync();
    }
#endif

    // On the UI thread: takes refresh-request.flag (a sync) and launcher-command.flag (one
    // command at a time; a command arriving while one runs waits for the next poll).
    private async Task PollFlagsAsync()
    {
        if (TakeFlag(GenesisPaths.RefreshRequestPath) is not null)
            _ = Task.Run(() => SyncAsync());
        if (_commandRunning || TakeFlag(GenesisPaths.LauncherCommandPath) is not { } command)
            return;
        _commandRunning = true;
        try
        {
            await _commands.RunAsync(command.Trim());
        }
        finally
        {
            _commandRunning = false;
        }
    }

    private static string? TakeFlag(string path)
    {
        if (!File.Exists(path))
            return null;
        try
        {
            var text = File.ReadAllText(path);
            File.Delete(path);
            return text;
        }
        catch (IOException ex)
        {
            FileLogger.Log($"TrayAgent: could not take {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        _flagTimer.Dispose();
        _syncTimer?.Dispose();
        _lifetime.Cancel();
        _amqp?.Dispose();
#if NET
        Task.Run(() => _relay.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(6));
#endif
    }
}
