/*
 * Keeps one client credential in an encrypted file. Save serializes it to JSON and encrypts it
 * with Windows DPAPI in the current user's scope, and Load reverses those steps. Load returns null
 * when the file is missing or cannot be decrypted or parsed, so a fresh install and a damaged file
 * look the same to callers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvdeVex.Core.Security;

public class StoredCredential
{
    public string CredentialId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
}

public static class SecretStore
{
    public static void Save(StoredCredential credential)
    {
        var json = JsonSerializer.Serialize(credential);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        AtomicFile.WriteAllBytes(GenesisPaths.CredentialPath, encrypted);
    }

    public static StoredCredential? Load()
    {
        if (!File.Exists(GenesisPaths.CredentialPath)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(GenesisPaths.CredentialPath);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredCredential>(Encoding.UTF8.GetString(decrypted));
        }
        catch (Exception ex)
        {
            FileLogger.Log($"SecretStore.Load: failed to read/decrypt credential.dat, treating as unset. {ex.Message}");
            return null;
        }
    }
}
