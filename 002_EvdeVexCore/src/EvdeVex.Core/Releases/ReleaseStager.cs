/*
 * Runs one release sync in a fixed order. It empties Apps/Update, downloads and hash-checks each
 * assigned release not already staged, and hands the verified ones to ReleasePromoter.Promote in
 * one batch. It then rebuilds manifest.json from the assigned list and records each attempted app
 * in UpdateResultStore. Failures from download, hash check or promotion all go into one
 * case-insensitive map keyed by exe name, which decides both an app's manifest entry and its
 * stored result.
 */
using System.Security.Cryptography;
using EvdeVex.Core.Api;
using EvdeVex.Core.Manifest;

namespace EvdeVex.Core.Releases;

/// <summary>What one staging run left in Apps/Current.</summary>
public class ReleaseStageResult
{
    /// <summary>The apps now staged, as manifest.json lists them.</summary>
    public List<StagedRelease> Staged { get; } = new();

    /// <summary>Apps staged for the first time in this run.</summary>
    public int NewCount { get; set; }

    /// <summary>Apps moved to a new version in this run.</summary>
    public int UpdatedCount { get; set; }
}

/// <summary>
/// The release sync: fetches the releases assigned to this machine, downloads each one
/// not already staged at that version into Apps/Update (site relay first, else Brain
/// Portal), checks its SHA-256, promotes it into Apps/Current and rewrites manifest.json,
/// keeping the local AutoStart flags. Each attempted app's outcome goes to
/// <see cref="UpdateResultStore"/>.
/// </summary>
public static class ReleaseStager
{
    /// <summary>
    /// Cancellation through ct aborts the run before promotion and the manifest write. Any other
    /// download error only marks that one app as failed.
    /// </summary>
    public static async Task<ReleaseStageResult> StageAsync(FastApiClient api, Action<string> log, CancellationToken ct = default)
    {
        void Report(string message)
        {
            FileLogger.Log("ReleaseStager: " + message);
            log(message);
        }

        var assigned = await api.GetAssignedReleasesAsync(ct);
        var manifestBefore = ManifestStore.Read();
        // Duplicate exe names in the old manifest keep their first entry, matched
        // case-insensitively, so "Pos" and "POS" collapse to one key.
        var existing = manifestBefore
            .GroupBy(r => r.ExeName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        Report($"{assigned.Count} release(s) assigned to this machine.");

        // Clearing Apps/Update first keeps files left by an earlier run out of this run's
        // promotion.
        ReleasePromoter.PrepareUpdateStaging();
        var verified = new List<AssignedReleaseDto>();
        var failed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var release in assigned)
        {
            ct.ThrowIfCancellationRequested();
            // An app is skipped only when both the version matches and its exe is still on disk; a
            // manifest entry whose file is gone is downloaded again.
            if (existing.TryGetValue(release.ExeName, out var staged)
                && string.Equals(staged.Version, release.Version, StringComparison.OrdinalIgnoreCase)
                && File.Exists(GenesisPaths.ExecutablePath(release.ExeName)))
            {
                Report($"{release.ExeName} v{release.Version} is already staged.");
                continue;
            }

            var downloadPath = Path.Combine(GenesisPaths.UpdateAppsDir, release.ExeName + ".exe");
            try
            {
                Report($"Downloading {release.ExeName} v{release.Version}...");
                // A false result means the relay did not supply the file, and the download falls
                // back to the portal's URL.
                if (!await RelayDownloadClient.TryDownloadAppAsync(release.ExeName, release.Version, downloadPath, ct))
                {
                    await api.DownloadFileAsync(release.DownloadUrl, downloadPath, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // An OperationCanceledException that does not come from ct is handled by the
                // general catch as an ordinary download failure.
                throw;
            }
            catch (Exception ex)
            {
                Report($"{release.ExeName} v{release.Version}: download failed ({ex.Message}).");
                failed[release.ExeName] = "download failed: " + ex.Message;
                continue;
            }

            var actual = Sha256Hex(downloadPath);
            // Convert.ToHexString gives uppercase hex, so the comparison ignores case and trims
            // the expected value; a portal value of "ab12" still matches "AB12".
            if (!string.Equals(actual, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Report($"{release.ExeName} v{release.Version}: SHA-256 mismatch, not installed.");
                failed[release.ExeName] = $"SHA-256 mismatch: expected {release.Sha256}, got {actual}";
                File.Delete(downloadPath);
                continue;
            }
            verified.Add(release);
        }

        // Promote errors are merged into the same map as download failures, so those apps also
        // keep their old manifest entry.
        var promoteErrors = ReleasePromoter.Promote(verified.Select(r => r.ExeName).ToList(), manifestBefore);
        foreach (var error in promoteErrors)
        {
            failed[error.Key] = error.Value;
        }

        var result = new ReleaseStageResult();
        // The manifest is rebuilt only from the assigned list, so an app that was staged before
        // but is no longer assigned drops out of it.
        foreach (var release in assigned)
        {
            existing.TryGetValue(release.ExeName, out var before);
            if (failed.ContainsKey(release.ExeName))
            {
                // The copy already in Apps/Current (if any) stays staged at its old version.
                if (before is not null && File.Exists(GenesisPaths.ExecutablePath(before.ExeName)))
                {
                    result.Staged.Add(before);
                }
                continue;
            }
            // Apps that were already staged skip the counters and are carried over unchanged.
            if (verified.Contains(release))
            {
                if (before is null) result.NewCount++;
                else result.UpdatedCount++;
                Report($"{release.ExeName} v{release.Version} staged.");
            }
            result.Staged.Add(new StagedRelease
            {
                ExeName = release.ExeName,
                Version = release.Version,
                Description = release.Description,
                Visible = release.Visible,
                AutoStart = before?.AutoStart ?? false,
            });
        }
        ManifestStore.Write(result.Staged);

        // Apps skipped as already staged get no UpdateResultStore entry.
        foreach (var release in verified.Where(r => !failed.ContainsKey(r.ExeName)))
        {
            UpdateResultStore.Default.Set(release.ExeName, "ok");
        }
        foreach (var failure in failed)
        {
            UpdateResultStore.Default.Set(failure.Key, "failed", failure.Value);
        }
        Report($"Releases: {result.NewCount} new, {result.UpdatedCount} updated, {failed.Count} failed, {result.Staged.Count} staged.");
        return result;
    }

    private static string Sha256Hex(string path)
    {
        using var sha = SHA256.Create();
        using var file = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(file));
    }
}
