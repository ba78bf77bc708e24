namespace EvdeVex.Core.WhatsNew;

/// <summary>
/// Which What's New posts count as unread against the stored seen mark. A post counts
/// once it is published (not after now); posts dated in the future wait until then.
/// </summary>
public static class WhatsNewUnread
{
    /// <summary>True when a published post is newer than the last-seen mark (or there is no mark).</summary>
    public static bool HasUnread(IEnumerable<WhatsNewPost> posts, DateTimeOffset? lastSeen, DateTimeOffset now) =>
        posts.Any(p => p.PublishedAt <= now && (lastSeen is null || p.PublishedAt > lastSeen));

    /// <summary>The newest published post's time, or null when no post is published yet.</summary>
    public static DateTimeOffset? SeenMarkFor(IEnumerable<WhatsNewPost> posts, DateTimeOffset now) =>
        posts.Where(p => p.PublishedAt <= now).Select(p => (DateTimeOffset?)p.PublishedAt).Max();
}
