/*
 * Stores the database connection override as JSON encrypted with Windows DPAPI in the current
 * user's scope, so only the same Windows account can decrypt it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvdeVex.Core.Security;

public static class DbConnectionOverrideStore
{
    public static void Save(DbConnectionOverride value)
    {
        var json = JsonSerializer.Serialize(value);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        AtomicFile.WriteAllBytes(GenesisPaths.DbConnectionOverridePath, encrypted);
    }

    public static DbConnectionOverride? Load()
    {
        if (!File.Exists(GenesisPaths.DbConnectionOverridePath)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(GenesisPaths.DbConnectionOverridePath);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<DbConnectionOverride>(Encoding.UTF8.GetString(decrypted));
        }
        catch (Exception ex)
        {
            // Any read, decrypt or parse error is logged and returned as null, which callers
            // cannot tell apart from having no override saved.
            FileLogger.Log($"DbConnectionOverrideStore.Load: failed to read/decrypt db-override.dat, treating as unset. {ex.Message}");
            return null;
        }
    }
}
