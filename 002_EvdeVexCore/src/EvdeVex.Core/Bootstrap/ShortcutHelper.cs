/*
 * Creates and removes a desktop .lnk shortcut by late-binding to the WScript.Shell COM object.
 * Both methods build the path from the desktop folder, the given name and ".lnk", and swallow
 * every exception.
 */
using System;
using System.IO;

namespace EvdeVex.Core.Bootstrap
{
    public static class ShortcutHelper
    {
        public static void CreateDesktopShortcut(string shortcutName, string targetExePath)
        {
            try
            {
                var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var shortcutPath = Path.Combine(desktopDir, shortcutName + ".lnk");

                // A null type means the WScript.Shell ProgID isn't registered, so the call returns
                // without writing a shortcut.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is null)
                    return;

                dynamic shell = Activator.CreateInstance(shellType)!;
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetExePath;
                // The shortcut starts in the executable's own folder; a path with no directory
                // part gives an empty working directory.
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetExePath) ?? "";
                shortcut.IconLocation = targetExePath;
                shortcut.Save();
            }
            catch
            {
                // Best-effort — a failed shortcut shouldn't block an otherwise-finished install
            }
        }

        /// <summary>
        /// Pass the same name given to CreateDesktopShortcut, without the extension, so the same
        /// .lnk path is removed.
        /// </summary>
        public static void RemoveDesktopShortcut(string shortcutName)
        {
            try
            {
                var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var shortcutPath = Path.Combine(desktopDir, shortcutName + ".lnk");
                if (File.Exists(shortcutPath))
                    File.Delete(shortcutPath);
            }
            catch
            {
                // Best-effort
            }
        }
    }
}
