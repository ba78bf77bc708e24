/*
 * Builds one self-contained HTML page from the posts: a fixed head with the policy meta tag and
 * inline styles, then an article per non-null post, newest first. Each article holds the encoded
 * title, the local date, paragraphs, media and an optional blocked-media note. All post text
 * passes through HtmlEncode, and media sources are relative media/ URLs built from a stripped file
 * name. Attachments that are not image or video link to open/ plus the media Id, and size and
 * blocked-note wording comes from WhatsNewText.
 */
using System.Net;
using System.Text;

namespace EvdeVex.Core.WhatsNew;

public static class WhatsNewHtml
{
    // img/video come from the virtual https:// host (WebView2 serves them from disk);
    // no script, scheme, or external resource is ever allowed.
    private const string Csp =
        "default-src 'none'; " +
        "img-src https://genesis-whatsnew.local; " +
        "media-src https://genesis-whatsnew.local; " +
        "style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'";

    public static string Render(IReadOnlyList<WhatsNewPost> posts)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\">")
          .Append($"<meta http-equiv=\"Content-Security-Policy\" content=\"{Csp}\">")
          .Append("<style>")
          .Append("body{font-family:Segoe UI,sans-serif;margin:0;padding:24px;background:#fff;color:#1b1f23}")
          .Append("article{max-width:760px;margin:0 auto 40px;padding-bottom:28px;border-bottom:1px solid #e3e6ea}")
          .Append("h2{margin:0 0 4px;font-size:20px}.date{color:#6b7280;font-size:12px;margin-bottom:12px}")
          .Append("p{line-height:1.55;margin:0 0 12px}img,video{max-width:100%;border-radius:6px;margin:8px 0;display:block}")
          .Append("a.file{display:inline-block;margin:4px 0;padding:8px 12px;border:1px solid #cfd4da;border-radius:6px;color:#0b5cad;text-decoration:none}")
          .Append(".blocked{color:#6b7280;font-size:12px;margin:8px 0 0}")
          .Append(".empty{text-align:center;color:#6b7280;margin-top:80px}")
          .Append("</style></head><body>");

        // The placeholder depends on Count, so a list holding only nulls renders an empty body
        // with no placeholder.
        if (posts.Count == 0)
            sb.Append("<div class=\"empty\"><h2>Nothing new right now</h2><p>Announcements from Genesis will appear here.</p></div>");

        // Defensive: if a consumer ever constructs a list by another route, still
        // order newest-first when it's fed through the renderer.
        foreach (var post in posts.Where(p => p != null).OrderByDescending(p => p.PublishedAt))
        {
            sb.Append("<article>")
              .Append($"<h2>{WebUtility.HtmlEncode(post.Title ?? "")}</h2>")
              .Append($"<div class=\"date\">{post.PublishedAt.ToLocalTime():d MMMM yyyy}</div>");

            // CRLF becomes LF, blank lines split paragraphs, and lone newlines become <br> after
            // encoding so the tag is not escaped. For example, "a", a blank line, "b", a newline
            // and "c" give <p>a</p><p>b<br>c</p>.
            foreach (var para in (post.Body ?? "").Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
                sb.Append($"<p>{WebUtility.HtmlEncode(para.Trim()).Replace("\n", "<br>")}</p>");

            foreach (var media in (post.Media ?? new()).Where(m => m != null))
            {
                var localName = SafeLocalFile(media.LocalFile);
                // An empty sanitized name yields a src of media/ with nothing after it.
                var src = "media/" + Uri.EscapeDataString(localName);
                // Kind matches case-sensitively; any value other than exactly image or video,
                // including the model default file, falls to the link branch.
                switch (media.Kind)
                {
                    case "image":
                        sb.Append($"<img src=\"{src}\" alt=\"{WebUtility.HtmlEncode(media.FileName ?? "")}\">");
                        break;
                    case "video":
                        sb.Append($"<video controls preload=\"metadata\" src=\"{src}\"></video>");
                        break;
                    default:
                        // Files open via the local open/ handler, never a download URL.
                        sb.Append($"<a class=\"file\" href=\"open/{Uri.EscapeDataString(media.Id ?? "")}\">{WebUtility.HtmlEncode(media.FileName ?? "")} ({WhatsNewText.Size(media.SizeBytes)})</a><br>");
                        break;
                }
            }

            if (post.MediaBlocked > 0)
                sb.Append($"<div class=\"blocked\">{WhatsNewText.BlockedNote(post)}</div>");

            sb.Append("</article>");
        }

        return sb.Append("</body></html>").ToString();
    }

    // Belt-and-braces: even a hostile localFile cannot name a directory outside media/.
    private static string SafeLocalFile(string name)
    {
        // Backslashes become slashes first so GetFileName strips directories written in either
        // style, turning a name under ..\sub into just a.png. Empty, . and .. all map to an empty
        // name.
        var fileName = Path.GetFileName((name ?? "").Replace('\\', '/'));
        return fileName is "" or "." or ".." ? "" : fileName;
    }
}
