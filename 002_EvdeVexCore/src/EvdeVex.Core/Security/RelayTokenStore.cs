/*
 * Keeps the relay token and host together in a file encrypted with Windows DPAPI for the current
 * user, and compares presented tokens against the stored one. Load accepts both the JSON record
 * written by Save and a bare token. It returns null for a missing or unreadable file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvdeVex.Core.Security;

public static class RelayTokenStore
{
    public sealed record RelayCredentials(string Token, string Host);

    public static void Save(string token, string host)
    {
        var json = JsonSerializer.Serialize(new RelayCredentials(token, host));
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        AtomicFile.WriteAllBytes(GenesisPaths.RelayTokenPath, encrypted);
    }

    public static RelayCredentials? Load()
    {
        if (!File.Exists(GenesisPaths.RelayTokenPath)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(GenesisPaths.RelayTokenPath);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var text = Encoding.UTF8.GetString(decrypted);

            // Back-compat: the raw token may be stored alone (no JSON envelope).
            if (!text.TrimStart().StartsWith('{'))
                return new RelayCredentials(text, null!);

            return JsonSerializer.Deserialize<RelayCredentials>(text);
        }
        catch (Exception ex)
        {
            FileLogger.Log($"RelayTokenStore.Load: failed to read/decrypt relay-token.dat, treating as unset. {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// An empty or null value on either side never matches, so an unset token cannot be satisfied
    /// by an empty one. The bytes are compared with FixedTimeEquals, whose running time does not
    /// depend on where the first differing byte lies.
    /// </summary>
    public static bool Matches(string expected, string presented)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(presented)) return false;
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var presentedBytes = Encoding.UTF8.GetBytes(presented);
        if (expectedBytes.Length != presentedBytes.Length) return false;
        return CryptographicOperations.FixedTimeEquals(expectedBytes, presentedBytes);
    }
}
