using EvdeVex.Core;
using EvdeVex.Core.Api;
using EvdeVex.Core.Settings;
using EvdeVex.Core.WhatsNew;
using Xunit;

namespace EvdeVex.Tests;

public class WhatsNewSyncTests
{
    /// <summary>Writes a file of the expected size, or throws for the URLs in <see cref="Failing"/>.</summary>
    private sealed class FakeDownloader : IMediaDownloader
    {
        public List<string> Calls { get; } = new();
        public HashSet<string> Failing { get; } = new();

        public Task DownloadAsync(string url, string destPath, long expectedBytes, CancellationToken ct)
        {
            Calls.Add(url);
            if (Failing.Contains(url)) throw new System.Net.Http.HttpRequestException("503 from the test");
            File.WriteAllBytes(destPath, new byte[expectedBytes]);
            return Task.CompletedTask;
        }
    }

    private static WhatsNewMediaDto Medium(string id, string kind, string fileName, long size) =>
        new() { Id = id, Kind = kind, FileName = fileName, SizeBytes = size, DownloadUrl = "http://media.test/" + id };

    private static WhatsNewPostDto Post(string id, params WhatsNewMediaDto[] media) =>
        new() { Id = id, Title = "Post " + id, Body = "Body of " + id, PublishedAt = DateTimeOffset.UtcNow, Media = media.ToList() };

    private static string MediaFile(string name) => Path.Combine(GenesisPaths.WhatsNewMediaDir, name);

    private static string StatePath => WhatsNewStore.SyncStatePath(GenesisPaths.WhatsNewJsonPath);

    [Fact]
    public async Task Sync_writes_posts_and_downloads_their_media()
    {
        TestHome.Reset();
        using var portal = new LocalPortal();
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        var pdf = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4 test");
        portal.Set("/files/shot.png", png);
        portal.Set("/files/guide.pdf", pdf);
        portal.SetJson(FastApiClient.Routes.WhatsNew, new List<WhatsNewPostDto>
        {
            new()
            {
                Id = "p1", Title = "New till screen", Body = "Look.", PublishedAt = DateTimeOffset.UtcNow,
                Media =
                {
                    new() { Id = "m1", Kind = "image", FileName = "shot.png", SizeBytes = png.Length, DownloadUrl = portal.BaseUrl + "/files/shot.png" },
                    new() { Id = "m2", Kind = "file", FileName = "guide.pdf", SizeBytes = pdf.Length, DownloadUrl = portal.BaseUrl + "/files/guide.pdf" },
                },
            },
        });

        await new WhatsNewSync(new FastApiClient(portal.BaseUrl), new HttpMediaDownloader()).SyncAsync();

        var post = Assert.Single(WhatsNewStore.Read());
        Assert.Equal("New till screen", post.Title);
        Assert.Equal(new[] { "m1.png", "m2.pdf" }, post.Media.Select(m => m.LocalFile));
        Assert.Equal(png, File.ReadAllBytes(WhatsNewOpenGuard.ResolveOpenablePath(new[] { post }, "m1", GenesisPaths.WhatsNewMediaDir)!));
        Assert.Equal(pdf, File.ReadAllBytes(WhatsNewOpenGuard.ResolveOpenablePath(new[] { post }, "m2", GenesisPaths.WhatsNewMediaDir)!));
        Assert.Equal(0, post.MediaBlocked);
    }

    [Fact]
    public async Task Media_over_the_cache_cap_or_under_the_free_disk_floor_are_blocked_and_counted()
    {
        TestHome.Reset();
        LocalSettingsStore.Save(new LocalSettings { WhatsNewCacheMaxBytes = 150 });
        using var portal = new LocalPortal();
        portal.SetJson(FastApiClient.Routes.WhatsNew, new[] { Post("p1", Medium("a", "image", "a.png", 100), Medium("b", "video", "b.mp4", 100)) });
        var downloader = new FakeDownloader();

        await new WhatsNewSync(new FastApiClient(portal.BaseUrl), downloader, _ => long.MaxValue).SyncAsync();

        var post = Assert.Single(WhatsNewStore.Read());
        Assert.Equal("a", Assert.Single(post.Media).Id);
        Assert.Equal(1, post.MediaBlocked);
        Assert.Equal(new[] { "video" }, post.MediaBlockedKinds);
        Assert.False(File.Exists(MediaFile("b.mp4")));

        // Room in the cache, but the volume would drop under the floor.
        LocalSettingsStore.Save(new LocalSettings());
        await new WhatsNewSync(new FastApiClient(portal.BaseUrl), downloader, _ => WhatsNewStore.MinFreeDiskBytes + 50).SyncAsync();

        Assert.Equal(1, Assert.Single(WhatsNewStore.Read()).MediaBlocked);
        Assert.Single(downloader.Calls);
    }

    [Fact]
    public async Task A_failed_download_waits_out_a_growing_back_off_and_is_cleared_on_success()
    {
        TestHome.Reset();
        using var portal = new LocalPortal();
        portal.SetJson(FastApiClient.Routes.WhatsNew, new[] { Post("p1", Medium("a", "image", "a.png", 10)) });
        var downloader = new FakeDownloader { Failing = { "http://media.test/a" } };
        var sync = new WhatsNewSync(new FastApiClient(portal.BaseUrl), downloader, _ => long.MaxValue);

        void ExpireBackOff()
        {
            var state = WhatsNewStore.ReadSyncState(StatePath);
            state.Failures["a"].NextAttemptUtc = DateTimeOffset.UtcNow.AddSeconds(-1);
            WhatsNewStore.WriteSyncState(state, StatePath);
        }

        await sync.SyncAsync();
        var first = WhatsNewStore.ReadSyncState(StatePath).Failures["a"];
        Assert.Equal(1, first.Count);
        Assert.InRange(first.NextAttemptUtc - DateTimeOffset.UtcNow, TimeSpan.Zero, WhatsNewSync.FirstRetryDelay);

        await sync.SyncAsync();
        Assert.Single(downloader.Calls); // still backing off

        ExpireBackOff();
        var before = DateTimeOffset.UtcNow;
        await sync.SyncAsync();
        var second = WhatsNewStore.ReadSyncState(StatePath).Failures["a"];
        Assert.Equal(2, second.Count);
        Assert.True(second.NextAttemptUtc - before >= WhatsNewSync.FirstRetryDelay + WhatsNewSync.FirstRetryDelay);

        downloader.Failing.Clear();
        ExpireBackOff();
        await sync.SyncAsync();
        Assert.Empty(WhatsNewStore.ReadSyncState(StatePath).Failures);
        Assert.True(File.Exists(MediaFile("a.png")));
    }

    [Fact]
    public async Task Empty_replies_clear_the_list_only_after_several_in_a_row()
    {
        TestHome.Reset();
        using var portal = new LocalPortal();
        portal.SetJson(FastApiClient.Routes.WhatsNew, new[] { Post("p1", Medium("a", "image", "a.png", 10)) });
        var sync = new WhatsNewSync(new FastApiClient(portal.BaseUrl), new FakeDownloader(), _ => long.MaxValue);
        await sync.SyncAsync();

        portal.SetJson(FastApiClient.Routes.WhatsNew, new WhatsNewPostDto[0]);
        for (var i = 1; i < WhatsNewSync.EmptyRepliesBeforeClear; i++)
        {
            await sync.SyncAsync();
            Assert.Single(WhatsNewStore.Read());
            Assert.True(File.Exists(MediaFile("a.png")));
        }

        await sync.SyncAsync();
        Assert.Empty(WhatsNewStore.Read());
        Assert.False(File.Exists(MediaFile("a.png")));
    }

    [Fact]
    public async Task Media_no_post_references_are_deleted_and_present_ones_are_not_fetched_again()
    {
        TestHome.Reset();
        using var portal = new LocalPortal();
        portal.SetJson(FastApiClient.Routes.WhatsNew, new[] { Post("p1", Medium("a", "image", "a.png", 10), Medium("b", "file", "b.pdf", 10)) });
        var downloader = new FakeDownloader();
        var sync = new WhatsNewSync(new FastApiClient(portal.BaseUrl), downloader, _ => long.MaxValue);
        await sync.SyncAsync();

        portal.SetJson(FastApiClient.Routes.WhatsNew, new[] { Post("p1", Medium("a", "image", "a.png", 10)) });
        await sync.SyncAsync();

        Assert.True(File.Exists(MediaFile("a.png")));
        Assert.False(File.Exists(MediaFile("b.pdf")));
        Assert.Equal(2, downloader.Calls.Count);
    }
}
