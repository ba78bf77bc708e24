using EvdeVex.Core;
using EvdeVex.Core.Bootstrap;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Settings;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvdeVex.Launcher;

static class Program
{
    /// <summary>
    /// An unprefixed mutex name lives in the logon session's local namespace, so this allows one
    /// Launcher per session. Every Launcher copy must use this exact name to detect the others.
    /// </summary>
    const string LauncherSingleInstanceMutexName = "EvdeVexLauncher_SingleInstance";

    // Held in a static field so the balloon tip's icon isn't collected while the picker runs.
    static NotifyIcon? _transientNotifyIcon;

    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Wired before any window or mutex work so every later failure reaches the log.
        // SetUnhandledExceptionMode has to run before the first control is created.
        WireUnhandledExceptionLogging();

        Mutex? instanceMutex = AcquireSingleInstanceMutex(out bool isFirstInstance);

        if (!isFirstInstance)
        {
            // Forward the duplicate launch to the copy that's already running instead
            // of silently exiting and leaving it looking like nothing happened at all.
            BringExistingWindowToFront();
            return;
        }

        try
        {
            // Make sure the tray host is running before anything else is shown.
            EnsureTrayIsRunning();

            // Shift held at startup always shows the picker.
            if (IsShiftHeld())
            {
                FileLogger.Log("GenesisLaunch: Shift held at startup -- skipping AutoStart, showing the picker.");
            }
            else if (TryAutostart())
            {
                return; // launched the flagged app -- nothing to show
            }

            // If the picker fails to construct or run, reset the preferences to defaults
            // and retry once before falling back to a message box, so the user always
            // gets something instead of a silent failure.
            try
            {
                Application.Run(new PickerForm());
            }
            catch (Exception ex)
            {
                FileLogger.Log($"GenesisLaunch: PickerForm construction/run failed: {ex}");
                try
                {
                    // Writes a default LauncherPreferences over the stored one. Every saved
                    // preference is replaced, whatever caused the failure.
                    LauncherPreferencesStore.Save(new LauncherPreferences());
                    Application.Run(new PickerForm());
                }
                catch (Exception retryEx)
                {
                    FileLogger.Log($"GenesisLaunch: retry after resetting preferences also failed: {retryEx}");
                    MessageBox.Show("Genesis Launcher couldn't start. This has been logged to evdevex.log.",
                        "Genesis Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        finally
        {
            // Disposed here so a balloon icon from the autostart checks doesn't linger in the tray
            // after the Launcher exits.
            _transientNotifyIcon?.Dispose();
            if (instanceMutex is not null)
            {
                // ReleaseMutex throws when this thread doesn't own the mutex. The release is best
                // effort, and Dispose runs either way.
                try { instanceMutex.ReleaseMutex(); } catch { }
                instanceMutex.Dispose();
            }
        }
    }

    /// <summary>
    /// Claims the single-instance mutex. Returns null when the mutex itself couldn't be
    /// set up; callers tolerate a null mutex — the finally skips it.
    /// </summary>
    static Mutex? AcquireSingleInstanceMutex(out bool isFirstInstance)
    {
        try
        {
            // The mutex is not owned on creation. The zero-timeout WaitOne below is the claim: it
            // returns false at once when another copy holds the mutex, instead of blocking.
            var mutex = new Mutex(initiallyOwned: false, name: LauncherSingleInstanceMutexName);
            try
            {
                isFirstInstance = mutex.WaitOne(TimeSpan.Zero);
            }
            catch (AbandonedMutexException)
            {
                // The previous copy was hard-killed mid-run, leaving the mutex abandoned
                // rather than released - treated as a normal, successful acquisition, not
                // an "instance already running" signal.
                isFirstInstance = true;
            }
            return mutex;
        }
        catch (Exception ex)
        {
            // A failure setting up the mutex itself must not block the Launcher from
            // opening - fall back to behaving like the only instance, but say so.
            FileLogger.Log("GenesisLaunch: single-instance check failed, continuing unprotected. " + ex.Message);
            isFirstInstance = true;
            return null;
        }
    }

    // Window focus and keyboard state for the duplicate-launch and Shift checks.
    const int SW_RESTORE = 9;
    const int VK_SHIFT = 0x10;

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static extern nint FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hWnd);

    // The high bit (0x8000) is set while the key is held right now -- read directly at the
    // moment Main runs, so a Shift held throughout startup is always caught.
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vKey);

    /// <summary>Shift held right now = skip the <see cref="TryAutostart"/> hop and show the picker.</summary>
    static bool IsShiftHeld() => (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;

    /// <summary>
    /// Launches the app flagged to auto-start, if exactly one is flagged and staged.
    /// Returns true only when it handed off a process -- the caller skips showing its
    /// own UI in that case.
    /// </summary>
    static bool TryAutostart()
    {
        // Only manifest entries with AutoStart set count, and the checks below need exactly one of
        // them.
        var flagged = ManifestStore.Read().Where(r => r.AutoStart).ToList();

        // None flagged = the normal picker. More than one: guessing which one wins would
        // be a surprising launch, so say so instead of guessing.
        if (flagged.Count == 0) return false;
        if (flagged.Count > 1)
        {
            NotifyAutostartUnavailable("More than one app is flagged to auto-start — showing the picker instead.");
            return false;
        }

        var release = flagged[0];
        if (!File.Exists(release.ExecutablePath))
        {
            // Flagged but not actually staged on disk -- fall back to the picker.
            NotifyAutostartUnavailable($"{release.ExeName} is flagged to auto-start but isn't staged yet — showing the picker instead.");
            return false;
        }

        try
        {
            // The shell starts the process. The Launcher neither waits for it nor watches it, so
            // true only means the start call didn't throw.
            Process.Start(new ProcessStartInfo(release.ExecutablePath) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Log($"TryAutostart: failed to launch {release.ExeName}. {ex.Message}");
            NotifyAutostartUnavailable($"Could not auto-start {release.ExeName} — showing the picker instead.");
            return false;
        }
    }

    /// <summary>
    /// Brief tray tip explaining why the flagged app wasn't used for this launch.
    /// </summary>
    static void NotifyAutostartUnavailable(string message)
    {
        try
        {
            // Each TryAutostart path calls this at most once, so the field holds at most this one
            // icon until Main's finally disposes it.
            _transientNotifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Visible = true,
                BalloonTipTitle = "Genesis Launcher",
                BalloonTipText = message,
                BalloonTipIcon = ToolTipIcon.Warning
            };
            // Hides the icon once the tip closes, so it doesn't sit in the tray while the picker
            // is open.
            _transientNotifyIcon.BalloonTipClosed += (sender, _) => ((NotifyIcon)sender!).Visible = false;
            // The timeout is in milliseconds: 4000 asks for 4 seconds.
            _transientNotifyIcon.ShowBalloonTip(4000);
        }
        catch
        {
            // A failed notification must not block the picker from opening -- this is
            // informational only.
        }
    }

    // A second copy of the Launcher was started while one was already running - surface
    // the existing window (found by its caption) instead of doing nothing at all.
    static void BringExistingWindowToFront()
    {
        // This matches the exact caption, so the running Launcher's window must keep the title
        // "Genesis Launcher" to be found.
        var handle = FindWindow(null, "Genesis Launcher");
        if (handle == IntPtr.Zero) return; // mutex says another copy exists but its window isn't visible anywhere right now
        // A minimized window is restored first, because bringing it to the foreground alone leaves
        // it minimized.
        if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);
        SetForegroundWindow(handle);
    }

    static void WireUnhandledExceptionLogging()
    {
        // CatchException sends UI-thread exceptions to ThreadException below instead of ending the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => FileLogger.Log($"GenesisLaunch UNHANDLED (UI thread): {e.Exception}");
        // This only logs; the runtime still terminates the process after this handler.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => FileLogger.Log($"GenesisLaunch UNHANDLED (fatal): {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            FileLogger.Log($"GenesisLaunch UNOBSERVED task exception: {e.Exception}");
            // Marked observed so the runtime doesn't escalate it.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Makes sure the tray host is running when the Launcher starts. Safe to call even
    /// when the Tray is already running.
    /// </summary>
    internal static void EnsureTrayIsRunning() => TrayKeeper.EnsureAtStartup();
}
