using EvdeVex.Core;
using Xunit;

namespace EvdeVex.Tests;

public class SetupProgramTests
{
    [Fact]
    public void Setup_unpacks_its_payload_to_temp_and_starts_the_Tray_from_there()
    {
        var home = TestHome.Reset();
        var temp = Path.Combine(Path.GetDirectoryName(home)!, "tmp");
        Directory.CreateDirectory(temp);
        var setup = Path.Combine(TrayStartTests.AppFolder(), "..", "..", "setup", "net48", "EvdeVex-Setup.exe");
        File.Delete(Path.Combine(GenesisPaths.InstallDir, "EvdeVex.Tray.exe"));

        using (var process = TrayStartTests.StartMono(Path.GetFullPath(setup), tempDir: temp))
            Assert.True(process.WaitForExit(60000));

        var extracted = Path.Combine(temp, "EvdeVexInstall", "extracted");
        Assert.True(File.Exists(Path.Combine(extracted, "EvdeVex.Tray.exe")));
        Assert.True(File.Exists(Path.Combine(extracted, "EvdeVex.Core.dll")));
        // The Tray it started relocated itself into the install dir and runs from there.
        Assert.True(TrayStartTests.StopInstalledTray());
        Assert.True(File.Exists(Path.Combine(GenesisPaths.InstallDir, "EvdeVex.Tray.exe")));
    }
}
