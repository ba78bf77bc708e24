using System.IO;
using System.Net.Http;
using System.Threading;

namespace EvdeVex.Core.WhatsNew;

public sealed class HttpMediaDownloader : IMediaDownloader
{
    // Hard ceilings for bounded downloads: the watchdog aborts a response that
    // stops delivering bytes or runs past the overall window, so a wedged or
    // slow-drip connection can never block the pipeline.
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DefaultFileDeadline = TimeSpan.FromMinutes(30);

    // Shared client; timeouts are enforced per download by the watchdogs.
    private static readonly HttpClient SharedHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly HttpClient _http;
    private readonly TimeSpan _idleTimeout;
    private readonly TimeSpan _fileDeadline;

    public HttpMediaDownloader(HttpClient? http = null, TimeSpan? idleTimeout = null, TimeSpan? fileDeadline = null)
    {
        // An injected client keeps its own Timeout, which can fire before the watchdogs do.
        _http = http ?? SharedHttp;
        _idleTimeout = idleTimeout ?? DefaultIdleTimeout;
        _fileDeadline = fileDeadline ?? DefaultFileDeadline;
    }

    public async Task DownloadAsync(string url, string destPath, long expectedBytes, CancellationToken ct)
    {
        // Linked to ct, so the caller's cancellation and the overall deadline both reach every
        // phase below.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_fileDeadline);
        try
        {
            // SendAsync idle watchdog: phase-scoped, owned by a using block, disposed on every path.
            HttpResponseMessage resp;
            using (var headerIdle = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token))
            {
                // This idle window only covers the wait for headers; body reads get fresh windows
                // in CopyBoundedAsync.
                headerIdle.CancelAfter(_idleTimeout);
                resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, headerIdle.Token);
            }

            using (resp)
            {
                resp.EnsureSuccessStatusCode();

                // Content-Length is advisory: only reject a disagreeing header.
                var declared = resp.Content.Headers.ContentLength;
                // A missing header, as with chunked responses, is accepted; the exact size is
                // enforced while copying.
                if (declared.HasValue && declared.Value != expectedBytes)
                    throw new InvalidDataException($"Content-Length {declared.Value} != declared size {expectedBytes}");

                using var src = await resp.Content.ReadAsStreamAsync(deadline.Token);
                // File.Create truncates any existing file; both catch blocks delete a partial
                // file.
                using var dst = File.Create(destPath);
                await CopyBoundedAsync(src, dst, expectedBytes, _idleTimeout, deadline.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The linked source fired (not the caller's own cancellation): surface
            // it as a timeout so the caller's existing failure path logs and retries.
            TryDelete(destPath);
            // A TimeoutException from CopyBoundedAsync is not an OperationCanceledException, so it
            // goes through the general catch unchanged.
            throw new TimeoutException("download exceeded the idle or overall time limit");
        }
        catch
        {
            TryDelete(destPath);
            throw;
        }
    }

    // Idle watchdog: each read gets a fresh idle window; if none completes in
    // time the read is cancelled and surfaced as TimeoutException.
    public static async Task CopyBoundedAsync(Stream src, Stream dst, long expectedBytes, TimeSpan idle, CancellationToken ct)
    {
        var buf = new byte[81920];
        long total = 0;
        using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        while (true)
        {
            // At most one byte past the declared size is requested, which is enough to detect an
            // oversized body; expected 100 and total 100 gives want 1.
            int want = (int)Math.Min(buf.Length, expectedBytes + 1 - total);
            idleCts.CancelAfter(idle);
            int n;
            try
            {
                n = await src.ReadAsync(buf.AsMemory(0, want), idleCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"no data received for {idle.TotalSeconds:0} s");
            }
            if (n == 0) break;

            total += n;
            if (total > expectedBytes)
                throw new InvalidDataException($"body is larger than the declared {expectedBytes} bytes");
            // Writes use ct, not the idle source, so slow disk writes are not charged to the idle
            // window but still stop at the overall deadline.
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
        }
        // A body that ends cleanly but short is still rejected.
        if (total < expectedBytes)
            throw new InvalidDataException($"body ended after {total} of the declared {expectedBytes} bytes");
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
