namespace EvdeVex.Core;

/// <summary>
/// Crash-safe whole-file replacement: write to a temp file in the SAME directory,
/// then <see cref="File.Move(string, string, bool)"/> over the target, so a crash
/// mid-write never leaves a half-written file behind.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// The target's folder is created first. A bare file name with no folder puts both the temp
    /// file and the target in the current directory.
    /// </summary>
    public static void WriteAllText(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // A crash between the write and the move can leave the dotted temp file beside the target,
        // but the target itself is never half-written.
        var tempPath = TempPathFor(path);
        File.WriteAllText(tempPath, content);
        // overwrite: true replaces an existing target in one step; without it the move throws when
        // the target exists.
        File.Move(tempPath, path, overwrite: true);
    }

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var tempPath = TempPathFor(path);
        File.WriteAllBytes(tempPath, bytes);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Example: settings.json becomes .settings.json.tmp-&lt;32 hex chars&gt;. The new GUID keeps
    /// concurrent writers from sharing a temp file.
    /// </summary>
    private static string TempPathFor(string path)
    {
        // Same directory as the target: a cross-volume move isn't atomic.
        return Path.Combine(Path.GetDirectoryName(path) ?? "",
            $".{Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}");
    }
}
