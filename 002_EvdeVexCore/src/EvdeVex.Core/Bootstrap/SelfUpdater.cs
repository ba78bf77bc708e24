using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using EvdeVex.Core.Api;
using EvdeVex.Core.Releases;

namespace EvdeVex.Core.Bootstrap;

/// <summary>
/// Updates the agent itself: when the portal offers a newer version than this build,
/// its zip (from the site relay, else from Brain Portal) is checked against the
/// portal's SHA-256, cached for the relay on a Server, unpacked into a fresh temp folder
/// and its EvdeVex.Tray.exe started. <see cref="InstallRelocator"/> in that new copy
/// installs it into <see cref="GenesisPaths.InstallDir"/> and starts it from there.
/// </summary>
public static class SelfUpdater
{
    private const string TrayExeName = "EvdeVex.Tray.exe";

    /// <summary>
    /// True when the new version's tray was started, and the caller should exit so
    /// the install can be replaced. False when there is nothing newer or the update was
    /// refused (already logged).
    /// </summary>
    public static async Task<bool> TryUpdateAsync(FastApiClient api, CancellationToken ct = default)
    {
        var latest = await api.GetLatestAgentVersionAsync(ct);
        if (latest is null || !Version.TryParse(latest.Version, out var offered))
        {
            FileLogger.Log("SelfUpdater: the portal offered no usable agent version ('" + latest?.Version + "').");
            return false;
        }
        if (!Version.TryParse(AppVersionInfo.Current, out var current) || offered <= current)
        {
            return false;
        }

        FileLogger.Log($"SelfUpdater: EvdeVex v{latest.Version} is available (running v{AppVersionInfo.Current}).");
        var zipBytes = await RelayDownloadClient.TryDownloadSelfUpdateAsync(latest.Version, ct);
        if (zipBytes is null)
        {
            var zipPath = Path.Combine(Path.GetTempPath(), $"EvdeVex-v{GenesisPaths.SanitizeForFileName(latest.Version)}-{Guid.NewGuid():N}.zip");
            try
            {
                await api.DownloadFileAsync(latest.DownloadUrl, zipPath, ct);
                zipBytes = File.ReadAllBytes(zipPath);
            }
            finally
            {
                try { File.Delete(zipPath); } catch { }
            }
        }

        var actual = Convert.ToHexString(SHA256.HashData(zipBytes));
        if (!string.Equals(actual, latest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            FileLogger.Log($"SelfUpdater: refused the v{latest.Version} zip: SHA-256 {actual} does not match the portal's {latest.Sha256}.");
            return false;
        }

        LocalReleaseRelay.TryCacheSelfUpdateZip(latest.Version, zipBytes);

        var dir = Path.Combine(Path.GetTempPath(), "EvdeVexUpdate-" + Guid.NewGuid().ToString("N"));
        using (var archive = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read))
        {
            archive.ExtractToDirectory(dir);
        }
        var tray = Path.Combine(dir, TrayExeName);
        if (!File.Exists(tray))
        {
            FileLogger.Log($"SelfUpdater: the v{latest.Version} zip holds no {TrayExeName}; not updating.");
            return false;
        }

        FileLogger.Log($"SelfUpdater: starting v{latest.Version} from {dir}; it installs itself into {GenesisPaths.InstallDir}.");
        Process.Start(new ProcessStartInfo(tray) { WorkingDirectory = dir, UseShellExecute = true });
        return true;
    }
}
