using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace EvdeVex.Core.Releases;

/// <summary>
/// Thin persistence for <see cref="UpdateResultEntry"/> records in
/// <c>app-update-results.json</c>. A write failure is logged and swallowed, since a
/// missed result record must not take the service down.
/// </summary>
public class UpdateResultStore
{
    public UpdateResultStore(string path)
    {
        _path = path;
    }

    public static UpdateResultStore Default =>
        new(Path.Combine(GenesisPaths.UserBaseDir, "app-update-results.json"));

    /// <summary>
    /// Never throws. A missing file, a JSON "null" or any read/parse error all give an empty
    /// case-insensitive dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, UpdateResultEntry> Read()
    {
        var empty = new Dictionary<string, UpdateResultEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(_path))
            {
                return empty;
            }
            var raw = JsonSerializer.Deserialize<Dictionary<string, UpdateResultEntry>>(File.ReadAllText(_path));
            // The deserialized dictionary compares keys by exact case, so it is copied to look exe
            // names up case-insensitively. A file with two keys differing only by case throws here
            // and reads as empty.
            return raw is null
                ? empty
                : new Dictionary<string, UpdateResultEntry>(raw, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            FileLogger.Log($"UpdateResultStore.Read: treating unreadable results as empty ({ex.Message})");
            return empty;
        }
    }

    /// <summary>
    /// Merges (or overwrites) one exe's result and stamps <c>at</c> = now (UTC).
    /// <paramref name="error"/> is truncated to 500 characters; <paramref name="result"/>
    /// is normalized like <see cref="UpdateResultStore.NormalizeResult"/>.
    /// </summary>
    public void Set(string exeName, string result, string? error = null)
    {
        try
        {
            var normalized = NormalizeResult(result);
            // Compared against the raw input, so a padded " ok" is logged even though it is stored
            // as "ok".
            if (normalized != result)
            {
                FileLogger.Log($"UpdateResultStore.Set({exeName}): result '{result}' is not a valid value, stored as '{normalized}'");
            }
            // Gate is static, so every instance in this process serializes its read-modify-write,
            // even for different paths.
            lock (Gate)
            {
                // Re-read inside the lock so a concurrent Set for another exe is not overwritten
                // with a stale copy.
                var current = Read().ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                current[exeName] = new UpdateResultEntry
                {
                    Result = normalized,
                    Error = error is null
                        ? null
                        : (error.Length > MaxErrorLength ? error[..MaxErrorLength] : error),
                    At = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture),
                };
                AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(current));
            }
        }
        catch (Exception ex)
        {
            FileLogger.Log($"UpdateResultStore.Set({exeName}, {result}) failed (non-fatal): {ex.Message}");
        }
    }

    /// <summary>
    /// Maps a raw result string to one of the persisted values
    /// ("ok" | "failed" | "pending" | "waiting_window" | "unknown"); anything else --
    /// including null -- becomes "unknown".
    /// </summary>
    internal static string NormalizeResult(string? result) =>
        result is not null && ValidResults.Contains(result.Trim()) ? result.Trim() : "unknown";

    /// <summary>
    /// Error text past 500 characters is cut off, not rejected.
    /// </summary>
    private const int MaxErrorLength = 500;
    private static readonly object Gate = new();

    /// <summary>The result values this store will persist (anything else -> "unknown").</summary>
    private static readonly HashSet<string> ValidResults = new(StringComparer.Ordinal)
    {
        "ok", "failed", "pending", "waiting_window", "unknown",
    };

    private readonly string _path;
}
