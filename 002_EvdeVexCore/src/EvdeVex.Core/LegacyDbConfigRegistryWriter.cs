using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace EvdeVex.Core;

/// <summary>
/// Writes the DB connection settings to <c>HKCU\Software\Genesis\DbConfig</c>,
/// one string value per key. Passwords are DPAPI-protected (CurrentUser) and
/// stored as base64.
/// </summary>
public static class LegacyDbConfigRegistryWriter
{
    /// <summary>
    /// Registry subkey under HKCU that receives the values.
    /// </summary>
    public const string RegistryKeyPath = @"Software\Genesis\DbConfig";

    /// <summary>
    /// Callers wrap this in their own try/catch: a failure here never undoes
    /// the cnf file write that already completed.
    /// </summary>
    public static void Write(LegacyConfigOptions options)
    {
        // Opens the key if present and creates it otherwise. A null result is logged, and the
        // method returns without throwing.
        using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath, writable: true);
        if (key is null)
        {
            FileLogger.Log("LegacyDbConfigRegistryWriter: could not open/create 'Software\\Genesis\\DbConfig' under HKCU -- registry DB config NOT written.");
            return;
        }

        WriteStringValue("CommonHost", options.CommonHost ?? options.LocalHost);
        WriteStringValue("CommonDBName", options.CommonDbName ?? options.LocalDbName);
        WriteStringValue("CommonUser", options.CommonUser ?? options.LocalUser);
        WritePasswordValue("CommonPassword", options.CommonPswd ?? options.LocalPswd);
        WriteStringValue("CommonOnAzure", options.CommonOnAzure);

        WriteStringValue("TillHost", options.TillHost ?? options.LocalHost);
        WriteStringValue("TillDBName", options.TillDbName ?? options.LocalDbName);
        WriteStringValue("TillUser", options.TillUser ?? options.LocalUser);
        WritePasswordValue("TillPassword", options.TillPswd ?? options.LocalPswd);
        WriteStringValue("TillOnAzure", options.TillOnAzure);

        WriteStringValue("LocalHost", options.LocalHost);
        WriteStringValue("LocalDBName", options.LocalDbName);
        WriteStringValue("LocalUser", options.LocalUser);
        WritePasswordValue("LocalPassword", options.LocalPswd);
        WriteStringValue("LocalOnAzure", options.LocalOnAzure);

        // A null Company or Branch is written as empty here, whereas the cnf keeps the earlier
        // file's value.
        WriteStringValue("Company", options.Company);
        WriteStringValue("Branch", options.Branch);

        FileLogger.Log("LegacyDbConfigRegistryWriter: wrote DB config to HKCU\\Software\\Genesis\\DbConfig.");

        // Null becomes an empty string because RegistryKey.SetValue rejects a null value.
        void WriteStringValue(string name, string? value) => key.SetValue(name, value ?? "", RegistryValueKind.String);

        // DPAPI (CurrentUser) + base64.
        void WritePasswordValue(string name, string? plainPassword)
            => WriteStringValue(name, ProtectPassword(plainPassword ?? ""));
    }

    /// <summary>
    /// DPAPI with CurrentUser scope and no extra entropy: only the same Windows user can unprotect
    /// it. An empty password is still stored protected, so readers always decode and unprotect.
    /// </summary>
    private static string ProtectPassword(string plainPassword)
    {
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plainPassword), optionalEntropy: null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }
}
