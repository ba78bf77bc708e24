using EvdeVex.Core;
using EvdeVex.Core.Bootstrap;
using EvdeVex.Core.Security;

namespace EvdeVex.Tray;

/// <summary>
/// The Tray's application context: the tray icon and its menu, the Setup wizard on a
/// machine with no stored credential, and the background work once it is set up.
/// </summary>
public class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;

    /// <summary>Hidden control created on the UI thread, for Invoke from background work.</summary>
    private readonly Control _uiThread;

    private SetupForm? _setupForm;
    private TrayAgent? _agent;

    public TrayContext()
    {
        _uiThread = new Control();
        _uiThread.CreateControl();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Inbox", null, (_, _) => new InboxForm().Show());
        menu.Items.Add("Exit", null, (_, _) => { TrayWatchdog.MarkStoppedByUser(); Exit(); });

        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "EvdeVex",
            ContextMenuStrip = menu,
            Visible = true,
        };

        if (SecretStore.Load() is null)
        {
            ShowSetup();
        }
        else
        {
            StartBackground();
        }
    }

    /// <summary>Opens the Setup wizard (or brings the open one forward); the background work starts once it completes.</summary>
    public void ShowSetup()
    {
        if (_setupForm is { IsDisposed: false })
        {
            _setupForm.Activate();
            return;
        }

        _setupForm = new SetupForm();
        _setupForm.SetupCompleted += (_, _) => StartBackground();
        _setupForm.Show();
    }

    private void StartBackground()
    {
        FileLogger.Log("EvdeVexTray: background work starting.");
        _agent?.Dispose();
        _agent = new TrayAgent(_notifyIcon, _uiThread, ShowSetup, Exit);
        _ = Task.Run(_agent.StartAsync);
    }

    private void Exit()
    {
        _agent?.Dispose();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _uiThread.Dispose();
        ExitThread();
    }
}
