using System.IO;

namespace EvdeVex.Core;

/// <summary>
/// "Did my watched inputs actually change since I last checked?" gate for a
/// timer-driven poll: compares the last seen file stamps with fresh ones.
/// </summary>
public sealed class FileStampGate
{
    private DateTime[]? _last;

    /// <summary>
    /// True if <paramref name="stamps"/> differs (by value, order and count) from
    /// whatever this gate was last shown; the first call always returns true.
    /// </summary>
    public bool HasChanged(params DateTime[] stamps)
    {
        // Example: (t1, t2) then (t1, t2) gives false, but (t2, t1) or (t1) gives true. Order and
        // count both matter.
        if (_last is not null && _last.AsSpan().SequenceEqual(stamps))
        {
            return false;
        }

        // The array is copied, so later changes to the caller's array can't alter the stored
        // state.
        _last = (DateTime[])stamps.Clone();
        return true;
    }

    /// <summary>
    /// Last write time (UTC) of <paramref name="path"/>; a missing or unreadable
    /// file yields <see cref="DateTime.MinValue"/> — never a throw.
    /// </summary>
    public static DateTime StampOf(string path)
    {
        try
        {
            // A missing file gives MinValue, so a file appearing or disappearing still counts as a
            // change.
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
        catch
        {
            // Race with the publisher's rename, permissions, disk error — never
            // throws, the caller's own read handles its failure.
            return DateTime.MinValue;
        }
    }
}
