/*
 * Tests InstalledAppsReport.Build and InstalledAppsFingerprint.Compute. Build turns staged
 * manifest entries into InstalledApp rows, each joined with the update result recorded for its exe
 * name. Compute summarises such a list.
 */
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Releases;
using Xunit;

namespace EvdeVex.Tests;

public class InstalledAppsReportTests
{
    [Fact]
    public void Build_drops_invalid_and_duplicate_entries_and_joins_the_recorded_results()
    {
        TestHome.Reset();
        // A name of 100 characters and a version of 64 are kept, while 101 and 65 are dropped,
        // which puts the length limits exactly there.
        var longName = new string('n', 100);
        // Only "Till" and the 100-character name survive. A blank name, a tab in a name, a blank
        // version, a too-long version and "TILL", a case-insensitive repeat of the earlier "Till",
        // are all dropped.
        var manifest = new[]
        {
            new StagedRelease { ExeName = "Till", Version = "1.0" },
            new StagedRelease { ExeName = " ", Version = "1.0" },
            new StagedRelease { ExeName = longName + "x", Version = "1.0" },
            new StagedRelease { ExeName = "Bad\tName", Version = "1.0" },
            new StagedRelease { ExeName = "NoVersion", Version = " " },
            new StagedRelease { ExeName = "LongVersion", Version = new string('1', 65) },
            new StagedRelease { ExeName = "TILL", Version = "2.0" },
            new StagedRelease { ExeName = longName, Version = new string('1', 64) },
        };
        var results = new Dictionary<string, UpdateResultEntry>
        {
            ["Till"] = new() { Result = " failed ", Error = "hash mismatch", At = "2026-01-01T00:00:00Z" },
        };

        var apps = InstalledAppsReport.Build(manifest, results);

        Assert.Equal(new[] { "Till", longName }, apps.Select(a => a.ExeName));
        // The recorded result " failed " comes back trimmed, along with its error.
        Assert.Equal(("1.0", "failed", "hash mismatch"), (apps[0].Version, apps[0].LastUpdateResult, apps[0].LastUpdateError));
        // An app with no recorded result reports "ok".
        Assert.Equal("ok", apps[1].LastUpdateResult);
    }

    [Fact]
    public void Fingerprint_ignores_order_and_name_case_but_not_the_version()
    {
        var a = new InstalledApp { ExeName = "Till", Version = "1.0", LastUpdateResult = "ok" };
        var b = new InstalledApp { ExeName = "Office", Version = "2.0", LastUpdateResult = "failed" };
        var fingerprint = InstalledAppsFingerprint.Compute(new[] { a, b });

        // Swapping the order and writing the name as " TILL " gives the same fingerprint, so names
        // are trimmed and compared without case.
        Assert.Equal(fingerprint, InstalledAppsFingerprint.Compute(new[]
        {
            b, new InstalledApp { ExeName = " TILL ", Version = "1.0", LastUpdateResult = "ok" },
        }));
        // Changing only the version from 1.0 to 1.1 changes the fingerprint.
        Assert.NotEqual(fingerprint, InstalledAppsFingerprint.Compute(new[]
        {
            new InstalledApp { ExeName = "Till", Version = "1.1", LastUpdateResult = "ok" }, b,
        }));
    }
}
