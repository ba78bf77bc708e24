/*
 * Persists the post list and a separate failure record as indented JSON in the same directory,
 * writing through AtomicFile. Reads return empty state instead of throwing when a file is missing
 * or unparseable. The class also defines the media cache cap and a free-disk floor, and reports
 * free space for a directory's volume.
 */
using System.IO;
using System.Text.Json;
using EvdeVex.Core.Settings;

namespace EvdeVex.Core.WhatsNew;

public static class WhatsNewStore
{
    // Default hard cap for the media cache across downloaded announcements.
    // Overridable via the settings file only.
    public const long DefaultCacheMaxBytes = 1024L * 1024 * 1024;

    // Pre-flight floor: never pull media onto a nearly-full volume.
    public const long MinFreeDiskBytes = 2048L * 1024 * 1024;

    public static long FreeSpaceFor(string dir)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(dir));
        // Measures the volume holding dir after resolving it to a full path; AvailableFreeSpace is
        // the space usable by the current user.
        return new DriveInfo(root!).AvailableFreeSpace;
    }

    public static long ResolveCacheMaxBytes(LocalSettings settings)
    {
        var configured = settings?.WhatsNewCacheMaxBytes;
        // Null settings, a missing value, zero or a negative number all fall back to the default
        // cap.
        return configured is > 0 ? configured.Value : DefaultCacheMaxBytes;
    }

    public static void Write(List<WhatsNewPost> posts, string? path = null)
    {
        path ??= GenesisPaths.WhatsNewJsonPath;
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(posts, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static readonly FailureLogLimiter ParseFailureLog = new();

    public static List<WhatsNewPost> Read(string? path = null, Action<string>? log = null)
    {
        path ??= GenesisPaths.WhatsNewJsonPath;
        if (!File.Exists(path)) return new();
        // A file containing JSON null deserializes to null and also becomes an empty list.
        try { return JsonSerializer.Deserialize<List<WhatsNewPost>>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex)
        {
            // The file may be re-read repeatedly; the limiter keeps a file that keeps
            // failing to parse from flooding the log.
            if (ParseFailureLog.ShouldLog(path, FileStampGate.StampOf(path), DateTimeOffset.UtcNow))
                (log ?? FileLogger.Log)("WhatsNewStore.Read: failed to parse " + path + ", treating as empty. " + ex.Message);
            return new();
        }
    }

    // ---------- durable failure bookkeeping ----------
    public static string SyncStatePath(string jsonPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(jsonPath))!, "whats-new-failures.json");

    public static SyncState ReadSyncState(string statePath)
    {
        try
        {
            if (!File.Exists(statePath)) return new SyncState();
            var state = JsonSerializer.Deserialize<SyncState>(File.ReadAllText(statePath)) ?? new SyncState();
            // A Failures value of null in the file is replaced so callers can index the dictionary
            // directly.
            state.Failures ??= new();
            return state;
        }
        catch (Exception ex)
        {
            // Unlike Read, every parse failure here is logged, with no limiter.
            FileLogger.Log("WhatsNewStore.ReadSyncState: failed to parse " + statePath + ", starting fresh. " + ex.Message);
            return new SyncState();
        }
    }

    public static void WriteSyncState(SyncState state, string statePath)
    {
        // Serialization or write failures are logged and swallowed, so callers never see an
        // exception from here.
        try { AtomicFile.WriteAllText(statePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { FileLogger.Log("WhatsNewStore.WriteSyncState: " + ex.Message); }
    }
}

public class SyncState
{
    public int ConsecutiveEmpty { get; set; }
    public Dictionary<string, SyncFailure> Failures { get; set; } = new();
}

public class SyncFailure
{
    public int Count { get; set; }
    public DateTimeOffset NextAttemptUtc { get; set; }
}
