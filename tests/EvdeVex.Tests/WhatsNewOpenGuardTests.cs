using EvdeVex.Core.WhatsNew;
using Xunit;

namespace EvdeVex.Tests;

public class WhatsNewOpenGuardTests
{
    [Fact]
    public void ResolveOpenablePath_only_returns_an_allowed_file_directly_inside_the_media_folder()
    {
        var mediaDir = Path.Combine(TestHome.Reset(), "media");
        var post = new WhatsNewPost();
        foreach (var file in new[] { "guide.pdf", @"..\outside.pdf", "..", "sub/inner.pdf", "tool.exe" })
            post.Media.Add(new WhatsNewMedia { Id = file, LocalFile = file });
        string? Resolve(string id) => WhatsNewOpenGuard.ResolveOpenablePath(new[] { post }, id, mediaDir);

        Assert.Equal(Path.Combine(mediaDir, "guide.pdf"), Resolve("guide.pdf"));
        Assert.Null(Resolve(@"..\outside.pdf"));
        Assert.Null(Resolve(".."));
        Assert.Null(Resolve("sub/inner.pdf"));
        Assert.Null(Resolve("tool.exe"));
        Assert.Null(Resolve("unknown-id"));
    }

    [Fact]
    public void IsBlockedExtension_allows_only_listed_types_in_any_case()
    {
        Assert.False(WhatsNewOpenGuard.IsBlockedExtension("Report.PDF"));
        Assert.False(WhatsNewOpenGuard.IsBlockedExtension("clip.mp4"));
        Assert.True(WhatsNewOpenGuard.IsBlockedExtension("setup.exe"));
        Assert.True(WhatsNewOpenGuard.IsBlockedExtension("setup.exe. "));
        Assert.True(WhatsNewOpenGuard.IsBlockedExtension("README"));
    }
}
