/*
 * Runs the prerequisite installer against LocalPortal. The portal serves a prerequisite list in
 * which each item points at the same tiny installer, whose exit code comes from the item's
 * arguments. The tests check which items count as present, installed or failed, and what gets
 * recorded. Any prerequisite record that existed before the test is restored in Dispose.
 */
using System.Diagnostics;
using System.Text.Json;
using EvdeVex.Core;
using EvdeVex.Core.Api;
using EvdeVex.Core.Bootstrap;
using Xunit;

namespace EvdeVex.Tests;

public sealed class PrerequisiteInstallerTests : IDisposable
{
    private readonly LocalPortal _portal = new();
    private readonly string _suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Field initializers run before the constructor's Reset, so this captures the record as it was
    /// before the test.
    /// </summary>
    private readonly string? _recordedBefore = File.Exists(GenesisPaths.InstalledPrereqsPath) ? File.ReadAllText(GenesisPaths.InstalledPrereqsPath) : null;
    private readonly string _installerUrl;

    public PrerequisiteInstallerTests()
    {
        TestHome.Reset();
        // One installer URL is shared by all items; each item picks its exit code through
        // Arguments.
        _installerUrl = _portal.ServeFile("setup.exe", File.ReadAllBytes(CompileInstaller()));
    }

    /// <summary>A tiny managed installer whose exit code is its first argument, compiled with Mono's mcs.</summary>
    private static string CompileInstaller()
    {
        var dir = Path.Combine(Path.GetTempPath(), "evdevex-tests", "installer");
        var exe = Path.Combine(dir, "setup.exe");
        // Built once in the temp folder and reused by later tests and runs.
        if (!File.Exists(exe))
        {
            Directory.CreateDirectory(dir);
            var source = Path.Combine(dir, "setup.cs");
            File.WriteAllText(source, "class Setup { static int Main(string[] a) { return int.Parse(a[0]); } }");
            using var mcs = Process.Start(new ProcessStartInfo("mcs", $"-out:\"{exe}\" \"{source}\"") { UseShellExecute = false })!;
            mcs.WaitForExit();
        }
        return exe;
    }

    /// <summary>
    /// The suffix makes keys unique per instance, so records left by other tests cannot match.
    /// </summary>
    private PrerequisiteDto Item(string name, string exitCode) =>
        new() { Key = name + "-" + _suffix, DisplayName = name, DownloadUrl = _installerUrl, Arguments = exitCode };

    private Task<PrerequisiteResult> InstallAsync(params PrerequisiteDto[] items)
    {
        _portal.SetJson(FastApiClient.Routes.Prerequisites, items);
        // The no-op callback discards progress reports.
        return new PrerequisiteInstaller(new FastApiClient(_portal.BaseUrl), _ => { }).InstallRequiredAsync(CancellationToken.None);
    }

    private static List<string> Recorded() =>
        JsonSerializer.Deserialize<List<string>>(File.ReadAllText(GenesisPaths.InstalledPrereqsPath))!;

    [Fact]
    public async Task Recorded_item_is_present_and_a_missing_one_is_installed_and_recorded()
    {
        var present = Item("Present", "9");
        var missing = Item("Missing", "0");
        // Present is recorded in advance. Its installer would exit with 9 and fail, so a Present
        // status shows it was not run.
        AtomicFile.WriteAllText(GenesisPaths.InstalledPrereqsPath, JsonSerializer.Serialize(new[] { present.Key }));

        var result = await InstallAsync(present, missing);

        Assert.Equal(new[] { PrerequisiteStatus.Present, PrerequisiteStatus.Installed }, result.Items.Select(i => i.Status).ToArray());
        Assert.Contains(missing.Key, Recorded());
    }

    [Fact]
    public async Task Non_zero_exit_fails_with_the_code_and_is_not_recorded()
    {
        var failing = Item("Failing", "3");

        var ex = await Assert.ThrowsAsync<PrerequisiteInstallException>(() => InstallAsync(failing));

        var failure = Assert.Single(ex.Failures);
        Assert.Equal((PrerequisiteStatus.Failed, "installer exited with code 3"), (failure.Status, failure.Detail));
        // Passes when the record file is absent or lacks the failing key.
        Assert.False(File.Exists(GenesisPaths.InstalledPrereqsPath) && Recorded().Contains(failing.Key));
    }

    public void Dispose()
    {
        _portal.Dispose();
        // Deletes the record if none existed before, otherwise writes back the saved content.
        if (_recordedBefore is null) File.Delete(GenesisPaths.InstalledPrereqsPath);
        else File.WriteAllText(GenesisPaths.InstalledPrereqsPath, _recordedBefore);
    }
}
