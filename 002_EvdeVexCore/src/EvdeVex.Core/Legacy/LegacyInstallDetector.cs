using EvdeVex.Core.Bootstrap;

namespace EvdeVex.Core.Legacy;

/// <summary>
/// Cheap file-path checks for an older Genesis install: the old installer's folders and
/// shortcuts (the ones <see cref="LegacyInstallCleaner"/> removes) and an existing
/// MSHelp16.cnf. Only looks; never changes anything.
/// </summary>
public static class LegacyInstallDetector
{
    public static IReadOnlyList<LegacyInstallSignal> Detect()
    {
        var signals = new List<LegacyInstallSignal>();
        foreach (var plan in LegacyInstallCleaner.Plan(LegacyInstallCleaner.LegacyDirs, LegacyInstallCleaner.OwnDirs))
        {
            signals.Add(new LegacyInstallSignal("Old Genesis install folder", plan.Dir));
        }

        foreach (var (folder, name) in LegacyInstallCleaner.LegacyShortcuts)
        {
            var shortcut = Path.Combine(Environment.GetFolderPath(folder), name);
            if (File.Exists(shortcut))
            {
                signals.Add(new LegacyInstallSignal("Old Genesis shortcut", shortcut));
            }
        }

        if (Directory.Exists(LegacyInstallCleaner.LegacyStartMenuGroup))
        {
            signals.Add(new LegacyInstallSignal("Old Genesis Start Menu group", LegacyInstallCleaner.LegacyStartMenuGroup));
        }

        if (File.Exists(LegacyConfigWriter.FilePath))
        {
            signals.Add(new LegacyInstallSignal("Existing Genesis configuration (MSHelp16.cnf)", Path.GetFullPath(LegacyConfigWriter.FilePath)));
        }

        return signals;
    }
}
