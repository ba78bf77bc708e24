using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using EvdeVex.Core;
using EvdeVex.Core.Api;
using EvdeVex.Core.Bootstrap;
using Xunit;

namespace EvdeVex.Tests;

public class SelfUpdaterTests
{
    private const string ZipRoute = "/agent/EvdeVex.zip";

    /// <summary>A zip holding an EvdeVex.Tray.exe (compiled with mcs) that writes its own
    /// folder into a marker file in the per-user folder and exits.</summary>
    private static byte[] BuildAgentZip(string markerPath)
    {
        var work = Path.Combine(Path.GetTempPath(), "evdevex-tests", Guid.NewGuid().ToString("N"));
        var app = Directory.CreateDirectory(Path.Combine(work, "app")).FullName;
        var source = Path.Combine(work, "Marker.cs");
        File.WriteAllText(source,
            "class Marker { static void Main() { System.IO.File.WriteAllText(@\"" + markerPath + "\", System.AppDomain.CurrentDomain.BaseDirectory); } }");
        using (var mcs = Process.Start(new ProcessStartInfo("mcs", $"-out:\"{Path.Combine(app, "EvdeVex.Tray.exe")}\" \"{source}\"") { UseShellExecute = false })!)
            mcs.WaitForExit();
        var zip = Path.Combine(work, "agent.zip");
        ZipFile.CreateFromDirectory(app, zip);
        return File.ReadAllBytes(zip);
    }

    private static LocalPortal PortalOffering(string version, byte[] zip, string sha256)
    {
        var portal = new LocalPortal();
        portal.Set(ZipRoute, zip);
        portal.SetJson(FastApiClient.Routes.AgentLatest,
            new AgentVersionDto { Version = version, DownloadUrl = portal.BaseUrl + ZipRoute, Sha256 = sha256 });
        return portal;
    }

    [Fact]
    public async Task A_newer_verified_zip_is_unpacked_and_its_tray_started()
    {
        var marker = Path.Combine(TestHome.Reset(), "new-tray-ran.txt");
        var zip = BuildAgentZip(marker);
        using var portal = PortalOffering("99.0.0", zip, Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant());

        Assert.True(await SelfUpdater.TryUpdateAsync(new FastApiClient(portal.BaseUrl)));

        for (var i = 0; i < 100 && !File.Exists(marker); i++) await Task.Delay(200);
        var ranFrom = File.ReadAllText(marker);
        Assert.StartsWith(Path.GetTempPath(), ranFrom);
        Assert.True(File.Exists(Path.Combine(ranFrom, "EvdeVex.Tray.exe")));
        Directory.Delete(ranFrom, recursive: true);
    }

    [Fact]
    public async Task A_zip_whose_hash_does_not_match_is_refused()
    {
        var marker = Path.Combine(TestHome.Reset(), "new-tray-ran.txt");
        var zip = BuildAgentZip(marker);
        using var portal = PortalOffering("99.0.0", zip, new string('0', 64));

        Assert.False(await SelfUpdater.TryUpdateAsync(new FastApiClient(portal.BaseUrl)));
        Assert.Equal(1, portal.HitsOf(ZipRoute));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task The_same_or_an_older_version_does_nothing()
    {
        TestHome.Reset();
        foreach (var version in new[] { AppVersionInfo.Current, "0.0.1" })
        {
            using var portal = PortalOffering(version, new byte[] { 1 }, "");
            Assert.False(await SelfUpdater.TryUpdateAsync(new FastApiClient(portal.BaseUrl)));
            Assert.Equal(0, portal.HitsOf(ZipRoute));
        }
    }
}
