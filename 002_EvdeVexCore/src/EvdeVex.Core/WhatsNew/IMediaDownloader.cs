namespace EvdeVex.Core.WhatsNew;

/// <summary>Downloads one What's New medium to a local file.</summary>
public interface IMediaDownloader
{
    Task DownloadAsync(string url, string destPath, long expectedBytes, CancellationToken ct);
}
