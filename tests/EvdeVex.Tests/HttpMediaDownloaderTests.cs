/*
 * Tests HttpMediaDownloader.CopyBoundedAsync, which copies a body into a stream up to a declared
 * size while watching for idle reads. A body longer than the size is rejected. A body that stops
 * sending turns into a TimeoutException. The caller's own token still ends the copy as a
 * cancellation.
 */
using EvdeVex.Core.WhatsNew;
using Xunit;

namespace EvdeVex.Tests;

public class HttpMediaDownloaderTests
{
    /// <summary>A response body that never delivers a byte.</summary>
    private sealed class StalledStream : MemoryStream
    {
        /// <summary>
        /// This read waits on its token with no end, so only the copy's idle timeout or the
        /// caller's cancellation can finish it.
        /// </summary>
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            return 0;
        }
    }

    [Fact]
    public async Task CopyBoundedAsync_copies_the_declared_size_and_rejects_a_longer_body()
    {
        var dst = new MemoryStream();
        await HttpMediaDownloader.CopyBoundedAsync(new MemoryStream(new byte[10]), dst, 10, TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.Equal(10, dst.Length);

        // Eleven bytes against a declared size of ten must throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            HttpMediaDownloader.CopyBoundedAsync(new MemoryStream(new byte[11]), new MemoryStream(), 10, TimeSpan.FromSeconds(5), CancellationToken.None));
    }

    [Fact]
    public async Task CopyBoundedAsync_turns_an_idle_body_into_a_timeout_but_keeps_the_callers_cancellation()
    {
        await Assert.ThrowsAsync<TimeoutException>(() =>
            HttpMediaDownloader.CopyBoundedAsync(new StalledStream(), new MemoryStream(), 10, TimeSpan.FromMilliseconds(200), CancellationToken.None));

        // The idle timeout here is 30 seconds, so the 200 ms token fires first and has to surface
        // as a cancellation, not a TimeoutException.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            HttpMediaDownloader.CopyBoundedAsync(new StalledStream(), new MemoryStream(), 10, TimeSpan.FromSeconds(30), cts.Token));
    }
}
