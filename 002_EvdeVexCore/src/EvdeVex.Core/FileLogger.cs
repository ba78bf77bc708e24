using System.IO;

namespace EvdeVex.Core;

/// <summary>
/// Append-only file logger with a single-level size-based rotation
/// (<c>.1</c> backup) once the live file passes <see cref="MaxLogSizeBytes"/>.
/// </summary>
public static class FileLogger
{
    /// <summary>
    /// Optional explicit-path override (EVDEVEX_LOG_PATH): when set, this
    /// file is used instead of <see cref="GenesisPaths.LogFilePath"/>.
    /// </summary>
    private static string? ReadOverridePath()
    {
        var value = Environment.GetEnvironmentVariable("EVDEVEX_LOG_PATH");
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static string CurrentPath => OverridePath ?? GenesisPaths.LogFilePath;

    private static readonly object Lock = new();
    /// <summary>
    /// Read once at type initialization; setting the variable later in the process has no effect.
    /// </summary>
    private static readonly string? OverridePath = ReadOverridePath();
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    private const long MaxLogSizeBytes = 5 * 1024 * 1024; // 5 MB

    public static void Log(string message)
    {
        lock (Lock)
        {
            try
            {
                var path = CurrentPath;
                // An override path's parent folder may not exist yet.
                Directory.CreateDirectory(OverridePath == null
                    ? GenesisPaths.UserBaseDir
                    : Path.GetDirectoryName(Path.GetFullPath(path))!);
                // Rotation runs before the append, so the live file can end slightly over the
                // limit. At most one .1 backup is kept.
                RotateIfTooLarge(path);
                // The timestamp is local time, not UTC.
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { /* logger must never break the app */ }
        }
    }

    /// <summary>
    /// The old .1 is deleted first because File.Move without overwrite throws when the destination
    /// exists.
    /// </summary>
    private static void RotateIfTooLarge(string path)
    {
        if (!File.Exists(path)) return;
        if (new FileInfo(path).Length < MaxLogSizeBytes) return;

        var rotated = path + ".1";
        if (File.Exists(rotated))
        {
            File.Delete(rotated);
        }
        File.Move(path, rotated);
    }
}
