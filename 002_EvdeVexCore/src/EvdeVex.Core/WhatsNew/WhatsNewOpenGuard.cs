namespace EvdeVex.Core.WhatsNew;

// Open-time type guard, extracted as pure helpers so the containment + extension
// rules are testable without WebView2/WinForms.
public static class WhatsNewOpenGuard
{
    // Safe simple extensions only; no extension is rejected rather than blindly launched.
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".png", ".jpg", ".jpeg", ".webp", ".gif", ".txt", ".csv", ".docx", ".xlsx", ".pptx", ".zip", ".mp4" };

    public static bool IsBlockedExtension(string fileName)
    {
        // A trailing dot makes Windows drop "the extension", which Path.GetExtension
        // reports as "" -- treat the Windows view as authoritative and block that too.
        var ext = Path.GetExtension((fileName ?? "").TrimEnd('.', ' '));
        return string.IsNullOrEmpty(ext) || !AllowedExtensions.Contains(ext);
    }

    // Returns the fully resolved local path of a downloaded attachment, or null when
    // the media is unknown, the localFile is unsafe (traversal/invalid names), or the
    // resolved path escapes mediaDir (explicit root+separator containment -- not a raw
    // StartsWith(dir), which "<dir>-evil" would satisfy).
    public static string? ResolveOpenablePath(IEnumerable<WhatsNewPost> posts, string mediaId, string mediaDir)
    {
        // With duplicate ids the first match wins; the comparison is ordinal.
        var media = posts.SelectMany(p => p.Media).FirstOrDefault(x => x.Id == mediaId);
        if (media == null || string.IsNullOrWhiteSpace(media.LocalFile)) return null;
        // Invalid file-name characters include the directory separators, so any path component is
        // rejected here.
        if (media.LocalFile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || media.LocalFile is "." or ".." ||
            media.LocalFile.Contains("..", StringComparison.Ordinal))
            return null;

        var root = Path.GetFullPath(mediaDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, media.LocalFile));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
        // The file itself must live directly in mediaDir.
        if (!string.Equals(Path.GetDirectoryName(full) + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
            return null;
        // The extension is checked on the resolved path, not the stored name.
        if (IsBlockedExtension(full)) return null;
        return full;
    }
}
