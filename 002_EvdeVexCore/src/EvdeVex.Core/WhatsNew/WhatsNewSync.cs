using EvdeVex.Core.Api;
using EvdeVex.Core.Settings;

namespace EvdeVex.Core.WhatsNew;

/// <summary>
/// Pulls the portal's What's New posts and their media into the whats-new folder:
/// whats-new.json for the Launcher, the media under <see cref="GenesisPaths.WhatsNewMediaDir"/>.
/// Media stay within the cache cap and the free-disk floor (the rest is counted on its
/// post), a failed download waits out a growing back-off, and media no post references
/// any more are deleted.
/// </summary>
public sealed class WhatsNewSync
{
    /// <summary>Empty replies in a row before the local list is cleared.</summary>
    public const int EmptyRepliesBeforeClear = 3;

    /// <summary>Wait after the first failed download of a medium; doubles with each further failure.</summary>
    public static readonly TimeSpan FirstRetryDelay = TimeSpan.FromMinutes(5);

    /// <summary>The longest wait between two attempts at one medium.</summary>
    public static readonly TimeSpan MaxRetryDelay = TimeSpan.FromHours(6);

    private readonly FastApiClient _api;
    private readonly IMediaDownloader _downloader;
    private readonly Func<string, long> _freeSpace;

    public WhatsNewSync(FastApiClient api, IMediaDownloader downloader, Func<string, long>? freeSpace = null)
    {
        _api = api;
        _downloader = downloader;
        _freeSpace = freeSpace ?? WhatsNewStore.FreeSpaceFor;
    }

    /// <summary>One sync: fetches the posts, brings the media folder in line and writes
    /// whats-new.json and the sync state.</summary>
    public async Task SyncAsync(CancellationToken ct = default)
    {
        var dtos = await _api.GetWhatsNewPostsAsync(ct) ?? new();
        var statePath = WhatsNewStore.SyncStatePath(GenesisPaths.WhatsNewJsonPath);
        var state = WhatsNewStore.ReadSyncState(statePath);

        if (dtos.Count == 0)
        {
            state.ConsecutiveEmpty++;
            if (state.ConsecutiveEmpty < EmptyRepliesBeforeClear)
            {
                // A single empty reply may be a portal hiccup; keep what the user has.
                FileLogger.Log($"WhatsNewSync: empty reply {state.ConsecutiveEmpty} of {EmptyRepliesBeforeClear}, keeping the local list.");
                WhatsNewStore.WriteSyncState(state, statePath);
                return;
            }
        }
        else
        {
            state.ConsecutiveEmpty = 0;
        }

        var mediaDir = GenesisPaths.WhatsNewMediaDir;
        Directory.CreateDirectory(mediaDir);

        // Media no post references any more go first, so their space counts as free.
        var referenced = new HashSet<string>(
            dtos.SelectMany(p => p.Media ?? new()).Select(LocalFileFor).Where(n => n != null)!,
            StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(mediaDir))
        {
            if (referenced.Contains(Path.GetFileName(file))) continue;
            try
            {
                File.Delete(file);
                FileLogger.Log("WhatsNewSync: removed unreferenced medium " + Path.GetFileName(file));
            }
            catch (Exception ex) { FileLogger.Log("WhatsNewSync: could not remove " + file + ": " + ex.Message); }
        }
        var mediaIds = new HashSet<string>(dtos.SelectMany(p => p.Media ?? new()).Select(m => m.Id));
        foreach (var id in state.Failures.Keys.Where(id => !mediaIds.Contains(id)).ToList())
            state.Failures.Remove(id);

        var cap = WhatsNewStore.ResolveCacheMaxBytes(LocalSettingsStore.Load()!);
        var cacheBytes = Directory.GetFiles(mediaDir).Sum(f => new FileInfo(f).Length);
        var now = DateTimeOffset.UtcNow;
        var posts = new List<WhatsNewPost>();

        // Newest first, so the newest posts' media get the room when space runs short.
        foreach (var dto in dtos.OrderByDescending(p => p.PublishedAt))
        {
            var post = new WhatsNewPost { Id = dto.Id, Title = dto.Title, Body = dto.Body, PublishedAt = dto.PublishedAt };
            foreach (var m in dto.Media ?? new())
            {
                var localFile = LocalFileFor(m);
                if (localFile is null)
                {
                    FileLogger.Log($"WhatsNewSync: skipped medium {m.Id} '{m.FileName}': the Launcher would not open that file type.");
                    continue;
                }
                var media = new WhatsNewMedia
                {
                    Id = m.Id, Kind = m.Kind, FileName = m.FileName, LocalFile = localFile,
                    SizeBytes = m.SizeBytes, ContentType = m.ContentType,
                };
                var dest = Path.Combine(mediaDir, localFile);
                if (File.Exists(dest))
                {
                    var length = new FileInfo(dest).Length;
                    if (length == m.SizeBytes)
                    {
                        state.Failures.Remove(m.Id);
                        post.Media.Add(media);
                        continue;
                    }
                    File.Delete(dest);
                    cacheBytes -= length;
                }

                if (state.Failures.TryGetValue(m.Id, out var failure) && failure.NextAttemptUtc > now)
                {
                    FileLogger.Log($"WhatsNewSync: medium {m.Id} waits until {failure.NextAttemptUtc:u} after {failure.Count} failed download(s).");
                    continue;
                }

                if (cacheBytes + m.SizeBytes > cap || _freeSpace(mediaDir) - m.SizeBytes < WhatsNewStore.MinFreeDiskBytes)
                {
                    FileLogger.Log($"WhatsNewSync: medium {m.Id} ({m.SizeBytes} bytes) not downloaded: over the cache cap or the free-disk floor.");
                    post.MediaBlocked++;
                    if (!post.MediaBlockedKinds.Contains(m.Kind)) post.MediaBlockedKinds.Add(m.Kind);
                    continue;
                }

                try
                {
                    await _downloader.DownloadAsync(m.DownloadUrl, dest, m.SizeBytes, ct);
                    cacheBytes += m.SizeBytes;
                    state.Failures.Remove(m.Id);
                    post.Media.Add(media);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    failure ??= new SyncFailure();
                    failure.Count++;
                    var delay = TimeSpan.FromTicks(Math.Min(MaxRetryDelay.Ticks, FirstRetryDelay.Ticks << Math.Min(failure.Count - 1, 16)));
                    failure.NextAttemptUtc = now + delay;
                    state.Failures[m.Id] = failure;
                    FileLogger.Log($"WhatsNewSync: download of medium {m.Id} failed ({ex.Message}), attempt {failure.Count}; next try after {failure.NextAttemptUtc:u}.");
                }
            }
            posts.Add(post);
        }

        WhatsNewStore.Write(posts);
        WhatsNewStore.WriteSyncState(state, statePath);
    }

    /// <summary>The medium's name in the media folder: its id made file-safe plus the
    /// extension of its file name, or null when the Launcher would refuse that extension.</summary>
    private static string? LocalFileFor(WhatsNewMediaDto media)
    {
        var extension = Path.GetExtension((media.FileName ?? "").TrimEnd('.', ' ')).ToLowerInvariant();
        var name = new string((media.Id ?? "").Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray()) + extension;
        return media.Id is null or "" || WhatsNewOpenGuard.IsBlockedExtension(name) ? null : name;
    }
}
