namespace EvdeVex.Core.Bootstrap;

/// <summary>
/// Removes filesystem residue of the older Genesis POS installer - its
/// folders (<c>C:\GENESIS</c>, <c>%LOCALAPPDATA%\GENESIS</c>) and the
/// shortcuts it dropped (desktop <c>GENESIS MENU.lnk</c>/
/// <c>GENESIS TILL.lnk</c>/<c>GENESIS TILL UPDATE.lnk</c>, common-desktop
/// <c>GENESIS OFFLINE TILL.lnk</c>, Start Menu folder) - so a migrated
/// machine doesn't keep two competing entries for the same app. This class
/// makes no registry deletions.
/// </summary>
public static class LegacyInstallCleaner
{
    /// <summary>
    /// The old installer's default install folders. Best-effort probes -
    /// the guard in <see cref="Plan"/> keeps any of these guesses harmless.
    /// </summary>
    internal static readonly string[] LegacyDirs =
    {
        @"C:\GENESIS",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GENESIS"),
    };

    internal static string[] OwnDirs => new[]
    {
        GenesisPaths.UserBaseDir,
        GenesisPaths.BaseDir,
        GenesisPaths.InstallDir,
    };

    internal static readonly (Environment.SpecialFolder folder, string name)[] LegacyShortcuts =
    {
        (Environment.SpecialFolder.DesktopDirectory, "GENESIS MENU.lnk"),
        (Environment.SpecialFolder.DesktopDirectory, "GENESIS TILL.lnk"),
        (Environment.SpecialFolder.DesktopDirectory, "GENESIS TILL UPDATE.lnk"),
        (Environment.SpecialFolder.CommonDesktopDirectory, "GENESIS OFFLINE TILL.lnk"),
    };

    internal static string LegacyStartMenuGroup => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        "Genesis");

    /// <summary>
    /// File types treated as the old installer's own artifacts (together
    /// with its <c>unins*</c> uninstaller files).
    /// </summary>
    private static readonly string[] LegacyFileExtensions =
    {
        ".exe", ".dll", ".bpl", ".chm", ".hlp",
    };

    private static bool IsLegacyArtifact(string fileName) =>
        fileName.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
        || LegacyFileExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);

    private static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static bool IsSameOrUnder(string path, string parent) =>
        path.Equals(parent, StringComparison.OrdinalIgnoreCase) || path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    internal sealed record LegacyDirPlan(string Dir, bool WholeTree, IReadOnlyList<string> Files);

    /// <summary>
    /// Pure planning step, split out so removal semantics are testable
    /// against arbitrary directories. The first of <paramref name="ownDirs"/>
    /// is this product's data dir. An existing legacy dir is skipped when it
    /// is the same as or under any of the other own dirs, or nested inside
    /// the data dir. It becomes a whole-tree removal only when it is neither
    /// the data dir nor contains any own dir; otherwise only its top-level
    /// old-installer artifacts are removed. Returns the removals that would
    /// be performed (empty = nothing found - normal).
    /// </summary>
    internal static List<LegacyDirPlan> Plan(IEnumerable<string> legacyDirs, IEnumerable<string> ownDirs)
    {
        var own = ownDirs.Select(Normalize).ToList();
        string ownDataDir = own[0];
        var plans = new List<LegacyDirPlan>();
        foreach (string raw in legacyDirs)
        {
            string dir = Normalize(raw);
            if (!Directory.Exists(dir) || own.Skip(1).Any(o => IsSameOrUnder(dir, o)))
            {
                continue;
            }

            bool nestedInOwnDataDir = IsSameOrUnder(dir, ownDataDir) && !dir.Equals(ownDataDir, StringComparison.OrdinalIgnoreCase);
            if (nestedInOwnDataDir)
            {
                continue;
            }
            bool containsOwnInstall = dir.Equals(ownDataDir, StringComparison.OrdinalIgnoreCase)
                || own.Any(o => IsSameOrUnder(o, dir));
            if (!nestedInOwnDataDir && !containsOwnInstall)
            {
                plans.Add(new LegacyDirPlan(dir, WholeTree: true, Files: Array.Empty<string>()));
                continue;
            }

            var files = Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly)
                .Where(f => IsLegacyArtifact(Path.GetFileName(f)))
                .ToList();
            if (files.Count > 0)
            {
                plans.Add(new LegacyDirPlan(dir, WholeTree: false, Files: files));
            }
        }

        return plans;
    }

    /// <summary>
    /// Performs the directory/top-level-artifact removals
    /// <see cref="Plan"/> computes, without touching any shortcuts.
    /// </summary>
    internal static void RemoveDirs(IEnumerable<string> legacyDirs, IEnumerable<string> ownDirs, Action<string> log)
    {
        foreach (var plan in Plan(legacyDirs, ownDirs))
        {
            if (plan.WholeTree)
            {
                log("Removing old Genesis install folder: " + plan.Dir);
                try
                {
                    Directory.Delete(plan.Dir, recursive: true);
                }
                catch (Exception ex)
                {
                    log("  could not fully remove " + plan.Dir + ": " + ex.Message);
                }
            }
            else
            {
                log("Removing old Genesis installer files from " + plan.Dir + " (EvdeVex's own data in that folder is kept)");
                foreach (string file in plan.Files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        log("  could not remove " + file + ": " + ex.Message);
                    }
                }
            }
        }
    }

    public static bool HasLegacyInstall()
    {
        if (Plan(LegacyDirs, OwnDirs).Count > 0)
        {
            return true;
        }
        foreach (var (folder, name) in LegacyShortcuts)
        {
            if (File.Exists(Path.Combine(Environment.GetFolderPath(folder), name)))
            {
                return true;
            }
        }
        return Directory.Exists(LegacyStartMenuGroup);
    }

    public static void RemoveLegacyInstall(Action<string> log)
    {
        RemoveDirs(LegacyDirs, OwnDirs, log);
        foreach (var (folder, name) in LegacyShortcuts)
        {
            string shortcut = Path.Combine(Environment.GetFolderPath(folder), name);
            if (!File.Exists(shortcut))
            {
                continue;
            }
            log("Removing old shortcut: " + shortcut);
            try
            {
                File.Delete(shortcut);
            }
            catch (Exception ex)
            {
                log("  could not remove " + shortcut + ": " + ex.Message);
            }
        }

        if (Directory.Exists(LegacyStartMenuGroup))
        {
            log("Removing old Start Menu group: " + LegacyStartMenuGroup);
            try
            {
                Directory.Delete(LegacyStartMenuGroup, recursive: true);
            }
            catch (Exception ex)
            {
                log("  could not remove " + LegacyStartMenuGroup + ": " + ex.Message);
            }
        }
    }
}
