/*
 * Plain serializable shapes for announcement posts and their media, read and written as JSON by
 * WhatsNewStore. String and list properties default to empty, and Kind defaults to file.
 */
namespace EvdeVex.Core.WhatsNew;

public class WhatsNewPost
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset PublishedAt { get; set; }
    public List<WhatsNewMedia> Media { get; set; } = new();
    public int MediaBlocked { get; set; }
    public List<string> MediaBlockedKinds { get; set; } = new();
}

public class WhatsNewMedia
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "file";
    public string FileName { get; set; } = "";
    public string LocalFile { get; set; } = "";
    public long SizeBytes { get; set; }
    public string? ContentType { get; set; }
}
