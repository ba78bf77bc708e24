using System;
using System.Collections.Generic;
using System.Linq;
using EvdeVex.Core.Manifest;

namespace EvdeVex.Core.Releases;

/// <summary>
/// Builds the list of installed apps: one entry per manifest release, joining the
/// manifest with the per-exe last-update result record. Manifest entries with no
/// result record report <c>ok</c>.
/// </summary>
public static class InstalledAppsReport
{
    /// <summary>
    /// Joins manifest entries with their result records. Blank/over-100-char exe names,
    /// control characters in the exe name, blank/over-64-char versions and duplicate exe
    /// names (case-insensitive, first one wins) are dropped and logged.
    /// </summary>
    public static List<InstalledApp> Build(
        IEnumerable<StagedRelease> manifest,
        IReadOnlyDictionary<string, UpdateResultEntry> results)
    {
        // Case-insensitive, so "Till" and "till" count as the same exe.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var apps = new List<InstalledApp>();
        foreach (var release in manifest)
        {
            var exe = release.ExeName;
            var dropReason = DropReason(exe, release.Version);
            // Only entries that passed every other check reach the duplicate test, so a dropped
            // entry never reserves a name. Names are compared trimmed.
            if (dropReason is null && !seen.Add(exe!.Trim()))
            {
                dropReason = "duplicate name (case-insensitive), first entry kept";
            }
            if (dropReason is not null)
            {
                // The log label is capped at 60 characters, since names up to 100 characters (and
                // longer rejected ones) reach this point.
                var label = exe is null ? "(null)" : (exe.Length > 60 ? exe[..60] : exe);
                FileLogger.Log($"InstalledAppsReport.Build: dropped manifest entry '{label}': {dropReason}");
                continue;
            }
            // No record leaves entry null, which reports "ok" below.
            results.TryGetValue(exe!, out var entry);
            apps.Add(new InstalledApp
            {
                ExeName = exe!,
                Version = release.Version,
                LastUpdateResult = entry is null ? "ok" : UpdateResultStore.NormalizeResult(entry.Result),
                LastUpdateError = entry?.Error,
                LastUpdateAt = entry?.At,
            });
        }
        return apps;
    }

    /// <summary>
    /// Checks run in this order and the first failing one is reported. Null means the entry is
    /// kept.
    /// </summary>
    private static string? DropReason(string? exe, string? version)
    {
        if (string.IsNullOrWhiteSpace(exe))
        {
            return "blank exe name";
        }
        if (exe.Length > 100)
        {
            return "exe name longer than 100 characters";
        }
        if (exe.Any(char.IsControl))
        {
            return "exe name contains a control character";
        }
        if (string.IsNullOrWhiteSpace(version))
        {
            return "blank version";
        }
        if (version.Length > 64)
        {
            return "version longer than 64 characters";
        }
        return null;
    }
}
