namespace EvdeVex.Core.WhatsNew;

/// <summary>
/// Small text pieces the HTML and plain-text renderings share.
/// </summary>
public static class WhatsNewText
{
    /// <summary>A short human size, e.g. "512 B", "1.5 KB", "12.3 MB".</summary>
    public static string Size(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        string[] units = { "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unit = -1;
        do { value /= 1024; unit++; } while (value >= 1024 && unit < units.Length - 1);
        return $"{value:0.#} {units[unit]}";
    }

    /// <summary>One sentence saying how many media were not downloaded, and of which kinds.</summary>
    public static string BlockedNote(WhatsNewPost post)
    {
        var kinds = post.MediaBlockedKinds.Count > 0 ? " (" + string.Join(", ", post.MediaBlockedKinds) + ")" : "";
        var count = post.MediaBlocked == 1 ? "1 attachment was" : $"{post.MediaBlocked} attachments were";
        return $"{count} not downloaded{kinds}: not enough space on this PC.";
    }
}
