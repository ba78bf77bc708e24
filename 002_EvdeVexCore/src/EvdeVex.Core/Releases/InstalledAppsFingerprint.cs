using System.Security.Cryptography;
using System.Text;

namespace EvdeVex.Core.Releases;

public static class InstalledAppsFingerprint
{
    // Normalized tuples (exe_name lowercased+trimmed, version trimmed, update result
    // defaulting to "unknown"), sorted by exe_name ordinally, joined with "\n" then
    // SHA256/lowercase hex. The sorting/normalizing is what makes the hash independent
    // of JSON encoding or configuration order.
    public static string Compute(IEnumerable<InstalledApp> apps)
    {
        // A stable sort keeps entries with the same normalized name in input order; error text and
        // timestamp never affect the hash.
        var normalized = apps
            .Select(a => new
            {
                Name = (a.ExeName ?? "").Trim().ToLowerInvariant(),
                Version = (a.Version ?? "").Trim(),
                Result = string.IsNullOrWhiteSpace(a.LastUpdateResult) ? "unknown" : a.LastUpdateResult
            })
            .OrderBy(a => a.Name, StringComparer.Ordinal)
            .Select(a => $"{a.Name}|{a.Version}|{a.Result}");

        var text = string.Join("\n", normalized);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        // SHA-256 gives 32 bytes, so the result is 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
