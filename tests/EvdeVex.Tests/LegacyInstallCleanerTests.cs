/*
 * Checks how LegacyInstallCleaner.Plan turns candidate folders into removals. Candidates that are
 * missing, or that sit inside the program's own folders, are skipped. Unrelated folders are
 * removed whole. A folder holding the program's own data only gives up its top-level installer
 * files.
 */
using EvdeVex.Core.Bootstrap;
using Xunit;

namespace EvdeVex.Tests;

public class LegacyInstallCleanerTests
{
    /// <summary>
    /// Creates the folder, or keeps it if present, and returns its full path.
    /// </summary>
    private static string Dir(string root, string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;

    private static void Touch(string dir, params string[] files)
    {
        foreach (var file in files)
            File.WriteAllText(Path.Combine(dir, file), "");
    }

    [Fact]
    public void Plan_removes_an_unrelated_old_folder_whole_and_skips_missing_and_own_folders()
    {
        var root = Path.GetDirectoryName(TestHome.Reset())!;
        var data = Dir(root, "data");
        var own = new[] { data, Dir(root, "base"), Dir(root, "base/EvdeVex") };
        var old = Dir(root, "GENESIS");
        Touch(old, "notes.txt");

        // Of these, "missing" does not exist, and base/legacy and data/GENESIS lie inside own
        // folders. Only GENESIS is left to remove whole.
        var plan = LegacyInstallCleaner.Plan(
            new[] { Path.Combine(root, "missing"), old, Dir(root, "base/legacy"), Dir(root, "data/GENESIS") }, own);

        var only = Assert.Single(plan);
        Assert.Equal(old, only.Dir);
        Assert.True(only.WholeTree);
    }

    [Fact]
    public void Plan_takes_only_top_level_installer_files_from_a_folder_holding_own_data()
    {
        var root = Path.GetDirectoryName(TestHome.Reset())!;
        var data = Dir(root, "data");
        // inbox.json must stay. Genesis.EXE, Help.chm and unins000.dat are taken; deep.exe sits a
        // level down and is not.
        Touch(data, "unins000.dat", "Genesis.EXE", "Help.chm", "inbox.json");
        Touch(Dir(root, "data/sub"), "deep.exe");
        // root holds the own data and base folders, so only setup.exe is taken, not readme.txt.
        Touch(root, "setup.exe", "readme.txt");

        var plan = LegacyInstallCleaner.Plan(new[] { data, root }, new[] { data, Dir(root, "base") });

        // Plan keeps the candidate order.
        Assert.Equal(new[] { data, root }, plan.Select(p => p.Dir));
        Assert.All(plan, p => Assert.False(p.WholeTree));
        // Ordinal sorting makes the check independent of file enumeration order.
        Assert.Equal(new[] { "Genesis.EXE", "Help.chm", "unins000.dat" }, plan[0].Files.Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal("setup.exe", Path.GetFileName(Assert.Single(plan[1].Files)));
    }
}
