using System.Security.Cryptography;
using System.Text;
using EvdeVex.Core;
using EvdeVex.Core.Api;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Releases;
using Xunit;

namespace EvdeVex.Tests;

public sealed class ReleaseStagingTests : IDisposable
{
    private readonly LocalPortal _portal = new();
    /// <summary>
    /// A unique exe name keeps this test's files apart in the shared app folders. Dispose deletes
    /// only files with this name.
    /// </summary>
    private readonly string _exe = "StagingTest" + Guid.NewGuid().ToString("N").Substring(0, 8);

    public ReleaseStagingTests() => TestHome.Reset();

    private AssignedReleaseDto Assign(string version, byte[] bytes, string? sha256 = null)
    {
        var release = new AssignedReleaseDto
        {
            ExeName = _exe,
            Version = version,
            Description = "Till " + version,
            DownloadUrl = _portal.ServeFile($"{_exe}-{version}.exe", bytes),
            Sha256 = sha256 ?? Convert.ToHexString(SHA256.Create().ComputeHash(bytes)),
        };
        // The assigned list is replaced with just this release, so each Assign overrides the
        // previous one.
        _portal.SetJson(FastApiClient.Routes.AssignedReleases, new[] { release });
        return release;
    }

    private Task<ReleaseStageResult> StageAsync() => ReleaseStager.StageAsync(new FastApiClient(_portal.BaseUrl), _ => { });

    [Fact]
    public async Task Stages_assigned_release_into_current_with_manifest_and_result()
    {
        Assign("1.0", Encoding.UTF8.GetBytes("v1"));

        var result = await StageAsync();

        Assert.Equal("v1", File.ReadAllText(GenesisPaths.ExecutablePath(_exe)));
        var entry = Assert.Single(ManifestStore.Read());
        Assert.Equal((_exe, "1.0", "Till 1.0"), (entry.ExeName, entry.Version, entry.Description));
        Assert.Equal(1, result.NewCount);
        Assert.Equal("ok", UpdateResultStore.Default.Read()[_exe].Result);
    }

    [Fact]
    public async Task Hash_mismatch_is_not_promoted_and_is_recorded_failed()
    {
        Assign("1.0", Encoding.UTF8.GetBytes("v1"));
        await StageAsync();
        // 64 zeros has the length of a SHA-256 hex string but does not match "v2".
        Assign("2.0", Encoding.UTF8.GetBytes("v2"), sha256: new string('0', 64));

        var result = await StageAsync();

        // A failed update leaves the current exe, the staged result and the manifest at 1.0.
        Assert.Equal("v1", File.ReadAllText(GenesisPaths.ExecutablePath(_exe)));
        Assert.Equal("1.0", Assert.Single(result.Staged).Version);
        Assert.Equal("1.0", Assert.Single(ManifestStore.Read()).Version);
        var recorded = UpdateResultStore.Default.Read()[_exe];
        Assert.Equal("failed", recorded.Result);
        Assert.Contains("SHA-256", recorded.Error);
    }

    [Fact]
    public async Task Restage_keeps_local_AutoStart_and_rollback_restores_previous_with_its_manifest()
    {
        Assign("1.0", Encoding.UTF8.GetBytes("v1"));
        await StageAsync();
        var manifest = ManifestStore.Read();
        // AutoStart is a local setting. Restaging to 2.0 must keep it.
        manifest[0].AutoStart = true;
        ManifestStore.Write(manifest);
        Assign("2.0", Encoding.UTF8.GetBytes("v2"));

        var result = await StageAsync();

        Assert.Equal(1, result.UpdatedCount);
        Assert.Equal("v2", File.ReadAllText(GenesisPaths.ExecutablePath(_exe)));
        Assert.Equal(("2.0", true), (ManifestStore.Read()[0].Version, ManifestStore.Read()[0].AutoStart));

        Assert.True(ReleasePromoter.RollbackToPrevious());

        Assert.Equal("v1", File.ReadAllText(GenesisPaths.ExecutablePath(_exe)));
        // Rollback swaps the two versions, so 2.0 ends up in the previous folder.
        Assert.Equal("v2", File.ReadAllText(Path.Combine(GenesisPaths.PreviousAppsDir, _exe + ".exe")));
        var restored = Assert.Single(ManifestStore.Read());
        Assert.Equal(("1.0", "Till 1.0", true), (restored.Version, restored.Description, restored.AutoStart));
    }

    public void Dispose()
    {
        _portal.Dispose();
        foreach (var dir in new[] { GenesisPaths.CurrentAppsDir, GenesisPaths.PreviousAppsDir, GenesisPaths.UpdateAppsDir })
        {
            File.Delete(Path.Combine(dir, _exe + ".exe"));
            // A folder is removed only when empty, so content from other tests stays.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
    }
}
