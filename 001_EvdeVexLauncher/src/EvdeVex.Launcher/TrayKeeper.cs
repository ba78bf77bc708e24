using EvdeVex.Core;
using EvdeVex.Core.Bootstrap;
using System.Diagnostics;

namespace EvdeVex.Launcher;

/// <summary>
/// Keeps the tray host running for the Launcher: starts it at Launcher startup when it
/// isn't running, lets a watchdog tick restart it as <see cref="TrayRestartPolicy"/>
/// decides, and starts it on demand for the user (<see cref="StartByUser"/>).
/// </summary>
internal static class TrayKeeper
{
    /// <summary>
    /// Must match the mutex name the Tray process creates. With a mismatch, every check reports the
    /// Tray as stopped.
    /// </summary>
    internal const string TrayMutexName = "EvdeVexTray_SingleInstance";

    /// <summary>True while an instance of the EvdeVex tray host is alive.</summary>
    internal static bool IsTrayRunning()
    {
        try
        {
            // A shared, name-based mutex the Tray holds for its whole lifetime. Opening
            // it succeeds only while the Tray process is alive.
            if (!Mutex.TryOpenExisting(TrayMutexName, out var mutex)) return false;
            // Only the mutex's existence matters, so the handle is closed at once.
            mutex.Dispose();
            return true;
        }
        catch
        {
            // Any odd failure (e.g. an ACL mismatch across logon sessions) — claim a
            // tray is running rather than risk opening an unwanted second one.
            return true;
        }
    }

    // ---- Launcher startup ---------------------------------------------------

    /// <summary>Launcher startup: always make sure the EvdeVex tray host is running.</summary>
    internal static void EnsureAtStartup()
    {
        // Nothing is recorded with the policy when the Tray is already running.
        if (IsTrayRunning()) return;
        FileLogger.Log("GenesisLaunch: EvdeVex isn't running at Launcher start -- starting it.");
        StartTray();
        // Records this start with the same policy the watchdog ticks evaluate.
        Policy.NoteAttempt();
    }

    // ---- watchdog -----------------------------------------------------------

    // The restart policy shared across watchdog ticks.
    static readonly TrayRestartPolicy Policy = new(() => DateTime.UtcNow);

    /// <summary>
    /// One watchdog tick: check the Tray's liveness and act on the restart policy's
    /// decision.
    /// </summary>
    internal static void Check()
    {
        // A None decision returns silently. Other decisions are logged only when the policy asks.
        var decision = Policy.Evaluate(IsTrayRunning(), TrayWatchdog.IsStoppedByUser());
        if (decision.Action == TrayRestartAction.None) return;
        if (decision.ShouldLog) FileLogger.Log("GenesisLaunch: Tray watchdog: " + decision.Reason + ".");
        if (decision.Action == TrayRestartAction.Restart) StartTray();
    }

    // ---- manual restart -----------------------------------------------------

    /// <summary>
    /// "Start EvdeVex" Launcher control. Clears the user-stopped flag, then starts
    /// the Tray when it isn't running; does nothing more when it already is.
    /// </summary>
    internal static void StartByUser()
    {
        // Cleared even when the Tray is already running, so the next watchdog tick isn't told the
        // user stopped it.
        TrayWatchdog.ClearStoppedFlag();
        if (IsTrayRunning()) return;
        FileLogger.Log("GenesisLaunch: 'Start EvdeVex' clicked -- starting the Tray.");
        StartTray();
        Policy.NoteAttempt();
    }

    static void StartTray()
    {
        try
        {
            // The path comes from the install directory, not the current one, and the Tray runs
            // with that directory as its working directory.
            var trayExe = Path.Combine(GenesisPaths.InstallDir, "EvdeVex.Tray.exe");
            if (File.Exists(trayExe))
                Process.Start(new ProcessStartInfo(trayExe) { WorkingDirectory = GenesisPaths.InstallDir, UseShellExecute = true });
            else
                FileLogger.Log("GenesisLaunch: can't start EvdeVex, " + trayExe + " not found.");
        }
        catch (Exception ex)
        {
            // Start failures are only logged, and callers still record the attempt with the
            // policy.
            FileLogger.Log("GenesisLaunch: failed to start EvdeVex. " + ex.Message);
        }
    }
}
