using System.IO;
using Microsoft.Win32;

namespace EvdeVex.Core;

// Registers/unregisters the app under HKLM\...\Uninstall so it can appear in
// Settings > Apps and be removed properly. Best effort: logs and ignores failures
// (e.g. running as a non-admin account that can't write HKLM).
public static class WindowsUninstallRegistration
{
    /// <summary>
    /// The key name is fixed, so Register keeps updating one entry and Unregister removes that same
    /// entry.
    /// </summary>
    private const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvdeVex";

    public static void Register(string trayExePath)
    {
        try
        {
            // CreateSubKey also opens an existing key for writing, so re-registering overwrites
            // the values in place.
            using var key = Registry.LocalMachine.CreateSubKey(KeyPath);
            key.SetValue("DisplayName", "EvdeVex");
            key.SetValue("DisplayVersion", AppVersionInfo.Current);
            key.SetValue("Publisher", "Northwind Labs");
            key.SetValue("InstallLocation", Path.GetDirectoryName(trayExePath) ?? "");
            key.SetValue("DisplayIcon", trayExePath);
            // Quoting keeps a path with spaces as a single argument.
            key.SetValue("UninstallString", $"\"{trayExePath}\" --uninstall");
            // DWORD 1 hides the Modify and Repair options for this entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            // Likely a non-admin install account (HKLM write denied). The app still runs;
            // it just won't appear in Windows' installed-programs list. Not fatal.
            FileLogger.Log("WindowsUninstallRegistration.Register: failed (likely non-admin account, HKLM write denied), continuing without a Settings > Apps entry. " + ex.Message);
        }
    }

    public static void Unregister()
    {
        // A missing key is not treated as an error, so calling this repeatedly is harmless.
        try { Registry.LocalMachine.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false); }
        catch (Exception ex)
        {
            // Non-admin accounts can't delete HKLM keys they don't own; leave it for an admin pass.
            FileLogger.Log("WindowsUninstallRegistration.Unregister: failed (likely non-admin account, HKLM access denied). " + ex.Message);
        }
    }
}
