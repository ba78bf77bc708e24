using Microsoft.Win32;

namespace EvdeVex.Core.Bootstrap;

/// <summary>
/// Registers/removes this app for launch at Windows login via the
/// current user's registry Run key. The value points straight at the
/// tray process.
/// </summary>
public static class AutostartManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EvdeVex";

    public static void Register(string trayExePath)
    {
        try
        {
            // OpenSubKey does not create the Run key; if it is absent, null comes back and nothing
            // is written.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key == null)
            {
                FileLogger.Log(@"AutostartManager: could not open 'Software\Microsoft\Windows\CurrentVersion\Run' under HKCU -- autostart NOT registered.");
                return;
            }
            // Wrap in quotes so a path containing spaces still parses as
            // one executable when Windows launches it at login.
            key.SetValue(ValueName, $"\"{trayExePath}\"");
        }
        catch (Exception ex)
        {
            // Best-effort: continue rather than aborting startup.
            FileLogger.Log($"AutostartManager.Register: failed, continuing without autostart registered. {ex.Message}");
        }
    }

    public static void Unregister()
    {
        // Unlike Register, there is no try/catch here, so registry errors reach the caller.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key == null)
        {
            return;
        }
        // If the value was never registered, this is a no-op rather than an error.
        key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
