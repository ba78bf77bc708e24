namespace EvdeVex.Core;

/// <summary>
/// Named process-mutex lock that serializes work on a shared local file across
/// separate processes. A thin wrapper over <see cref="Mutex"/>.
/// </summary>
public static class CrossProcessFileLock
{
    public static IDisposable Acquire(string name, TimeSpan timeout)
    {
        // With no Global\ prefix the mutex is shared only within the current Windows session.
        // Example: "Settings" becomes "EvdeVex.Settings.Lock".
        var mutex = new Mutex(false, "EvdeVex." + name + ".Lock");
        bool acquired;
        try
        {
            // TimeSpan.Zero tries once without waiting; Timeout.InfiniteTimeSpan waits forever.
            acquired = mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            acquired = true; // previous owner crashed; we own it now, safe to replace
        }

        if (!acquired)
        {
            mutex.Dispose();
            throw new TimeoutException($"Could not acquire lock '{name}' within {timeout}.");
        }

        // Mutex ownership is per thread, so dispose the handle on the thread that acquired it and
        // don't hold it across an await.
        return new MutexReleaser(mutex);
    }

    private sealed class MutexReleaser : IDisposable
    {
        private readonly Mutex _mutex;
        private bool _disposed;

        public MutexReleaser(Mutex mutex) => _mutex = mutex;

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            try { _mutex.ReleaseMutex(); } catch { }
            _mutex.Dispose();
        }
    }
}
