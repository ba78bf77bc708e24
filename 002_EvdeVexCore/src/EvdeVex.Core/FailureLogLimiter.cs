namespace EvdeVex.Core;

/// <summary>
/// One-failure-log-per-producer-state-change limiter: don't log again for the
/// same failure write-time, and keep a wall-clock cooldown of
/// <see cref="MinInterval"/> even after a new write-time appears.
/// </summary>
public sealed class FailureLogLimiter
{
    /// <summary>
    /// Minimum wall-clock time between two logged failures of the same key.
    /// </summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Per key: the write-time last logged, and when it was logged.
    /// </summary>
    private readonly Dictionary<string, (DateTime WriteTimeUtc, DateTimeOffset Logged)> _last = new();
    private readonly object _lock = new();

    /// <summary>
    /// True if this failure should produce one new log line, false if it's the
    /// same producer state already logged, or the cooldown hasn't elapsed yet.
    /// One key per independent failure stream.
    /// </summary>
    public bool ShouldLog(string key, DateTime writeTimeUtc, DateTimeOffset now)
    {
        lock (_lock)
        {
            if (_last.TryGetValue(key, out var previous))
            {
                // The same write-time is never logged twice, however long ago it was logged.
                if (previous.WriteTimeUtc == writeTimeUtc)
                {
                    return false;
                }

                // A suppressed call doesn't update the entry. Example: A is logged at 10:00, B is
                // dropped at 10:05, and B again at 10:10 is logged.
                if (now - previous.Logged < MinInterval)
                {
                    return false;
                }
            }

            _last[key] = (writeTimeUtc, now);
            return true;
        }
    }
}
