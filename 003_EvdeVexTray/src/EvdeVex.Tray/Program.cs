using EvdeVex.Core;
using EvdeVex.Core.Bootstrap;

namespace EvdeVex.Tray;

static class Program
{
    // The same name the Launcher's TrayKeeper.TrayMutexName looks for.
    const string TrayMutexName = "EvdeVexTray_SingleInstance";

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        WireUnhandledExceptionLogging();

        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
        {
            TrayUninstaller.Run();
            return;
        }

        // Before the single-instance check: relocating stops a Tray still running from the
        // install dir (an update), then starts the copy there, which takes the mutex.
        if (InstallRelocator.RelocateAndRelaunchIfNeeded())
        {
            return;
        }

        // Held for the Tray's whole life; a second copy exits at once.
        using var instanceMutex = new Mutex(initiallyOwned: true, TrayMutexName, out bool isFirstInstance);
        if (!isFirstInstance)
        {
            FileLogger.Log("EvdeVexTray: another instance is already running -- exiting.");
            return;
        }

        try
        {
            WindowsUninstallRegistration.Register(Path.Combine(AppContext.BaseDirectory, "EvdeVex.Tray.exe"));
            Application.Run(new TrayContext());
        }
        finally
        {
            try { instanceMutex.ReleaseMutex(); } catch { }
        }
    }

    static void WireUnhandledExceptionLogging()
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => FileLogger.Log($"EvdeVexTray UNHANDLED (UI thread): {e.Exception}");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => FileLogger.Log($"EvdeVexTray UNHANDLED (fatal): {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            FileLogger.Log($"EvdeVexTray UNOBSERVED task exception: {e.Exception}");
            e.SetObserved();
        };
    }
}
