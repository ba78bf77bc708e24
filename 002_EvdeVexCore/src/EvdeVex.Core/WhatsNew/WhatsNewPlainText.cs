/*
 * Lists each non-null post newest first as local date, title, trimmed body, one line per
 * attachment and the blocked note. Each post closes with a dashed rule, and the text always ends
 * with the runtime notice.
 */
using System.Text;

namespace EvdeVex.Core.WhatsNew;

// Pure renderer for the no-WebView2 fallback: the same list as the HTML view
// (plain text, no markup) plus the runtime link.
public static class WhatsNewPlainText
{
    public const string RuntimeUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    public static string Render(IReadOnlyList<WhatsNewPost> posts)
    {
        var sb = new StringBuilder();
        var any = false;

        // Defensive: render newest-first even if a consumer ordered the list another way.
        foreach (var post in posts
                     .Where(p => p != null).OrderByDescending(p => p.PublishedAt))
        {
            // any is set for each written post, so input holding only nulls still gets the
            // placeholder text.
            any = true;
            sb.Append(post.PublishedAt.ToLocalTime().ToString("d MMMM yyyy")).Append('\n');
            sb.Append(post.Title ?? "").Append('\n');

            // Unlike the HTML renderer, the body stays one block rather than being split into
            // paragraphs, and it is omitted when blank.
            var body = (post.Body ?? "").Replace("\r\n", "\n").Trim();
            if (body.Length > 0) sb.Append('\n').Append(body).Append('\n');

            var medias = (post.Media ?? new()).Where(m => m != null).ToList();
            // A blank line precedes the attachment lines only when there is at least one
            // attachment.
            if (medias.Count > 0) sb.Append('\n');
            foreach (var media in medias)
                sb.Append("Attachment: ").Append(media.FileName ?? "").Append(" (")
                  .Append(WhatsNewText.Size(media.SizeBytes)).Append(")\n");

            if (post.MediaBlocked > 0)
                sb.Append('\n').Append(WhatsNewText.BlockedNote(post)).Append('\n');

            sb.Append("\n----------------------------------------\n\n");
        }

        if (!any)
            sb.Append("Nothing new right now\nAnnouncements from Genesis will appear here.\n\n");

        sb.Append("Images, video and attachments need the Microsoft WebView2 Runtime (free from Microsoft): ")
          .Append(RuntimeUrl).Append('\n');
        return sb.ToString();
    }
}
