using EvdeVex.Core.WhatsNew;
using Xunit;

namespace EvdeVex.Tests;

public class WhatsNewUnreadTests
{
    static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    static WhatsNewPost Post(int daysFromNow) => new() { PublishedAt = Now.AddDays(daysFromNow) };

    [Fact]
    public void A_published_post_newer_than_the_mark_is_unread_and_future_posts_wait()
    {
        var posts = new List<WhatsNewPost> { Post(-10), Post(-2), Post(+3) };
        Assert.True(WhatsNewUnread.HasUnread(posts, null, Now));
        Assert.True(WhatsNewUnread.HasUnread(posts, Now.AddDays(-5), Now));
        Assert.False(WhatsNewUnread.HasUnread(posts, Now.AddDays(-2), Now));
        Assert.False(WhatsNewUnread.HasUnread(new List<WhatsNewPost>(), null, Now));
    }

    [Fact]
    public void The_seen_mark_is_the_newest_published_post_or_none()
    {
        Assert.Equal(Now.AddDays(-2), WhatsNewUnread.SeenMarkFor(new List<WhatsNewPost> { Post(-10), Post(-2), Post(+3) }, Now));
        Assert.Null(WhatsNewUnread.SeenMarkFor(new List<WhatsNewPost> { Post(+3) }, Now));
    }
}
