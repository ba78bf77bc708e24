/*
 * Handles the --uninstall path. It deletes the staged app and relay cache folders, then the
 * manifest, credential, settings and relay token files, then removes autostart, both desktop
 * shortcuts and the uninstall entry, logging each step.
 */
using EvdeVex.Core;
using EvdeVex.Core.Bootstrap;

namespace EvdeVex.Tray;

/// <summary>
/// Uninstall (<c>--uninstall</c>, the UninstallString WindowsUninstallRegistration writes):
/// removes the staged apps and this machine's enrollment, then autostart, the desktop
/// shortcuts and the uninstall entry.
/// </summary>
public static class TrayUninstaller
{
    public static void Run()
    {
        // Prefixes each uninstall message written to the file log.
        static void Report(string message) => FileLogger.Log("TrayUninstaller: " + message);

        // Each path gets its own try, so a locked or denied one is logged and the others are still
        // removed. Paths that don't exist are skipped without a log line.
        foreach (var dir in new[] { GenesisPaths.CurrentAppsDir, GenesisPaths.PreviousAppsDir, GenesisPaths.UpdateAppsDir, GenesisPaths.RelayCacheDir })
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, recursive: true);
                    Report("removed " + dir);
                }
            }
            catch (Exception ex)
            {
                Report("could not remove " + dir + ": " + ex.Message);
            }
        }

        foreach (var file in new[] { GenesisPaths.ManifestPath, GenesisPaths.CredentialPath, GenesisPaths.SettingsPath, GenesisPaths.RelayTokenPath })
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    Report("removed " + file);
                }
            }
            catch (Exception ex)
            {
                Report("could not remove " + file + ": " + ex.Message);
            }
        }

        // A failure here is logged, and the shortcut and uninstall-entry steps still run.
        try { AutostartManager.Unregister(); }
        catch (Exception ex) { Report("could not remove autostart: " + ex.Message); }
        ShortcutHelper.RemoveDesktopShortcut("EvdeVex");
        ShortcutHelper.RemoveDesktopShortcut("GenesisLaunch");
        WindowsUninstallRegistration.Unregister();
        Report("uninstall finished.");
    }
}
