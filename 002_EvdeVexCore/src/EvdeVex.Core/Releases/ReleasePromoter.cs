using System.Text.Json;
using EvdeVex.Core.Manifest;

namespace EvdeVex.Core.Releases;

/// <summary>
/// Moves staged apps between the three app folders: downloads land in Apps/Update,
/// a verified one is promoted into Apps/Current and the copy it replaces goes to
/// Apps/Previous. The manifest that goes with Previous is kept beside manifest.json,
/// so a rollback swaps both back together.
/// </summary>
public static class ReleasePromoter
{
    private static string PreviousManifestPath => Path.Combine(GenesisPaths.UserBaseDir, "manifest.previous.json");

    /// <summary>Empties Apps/Update (creating it if needed), so a staging run starts clean.</summary>
    public static void PrepareUpdateStaging()
    {
        GenesisPaths.EnsureBaseDirWritable();
        if (Directory.Exists(GenesisPaths.UpdateAppsDir))
        {
            Directory.Delete(GenesisPaths.UpdateAppsDir, recursive: true);
        }
        Directory.CreateDirectory(GenesisPaths.UpdateAppsDir);
    }

    /// <summary>
    /// Promotes each verified <c>Update/&lt;exe&gt;.exe</c> into Apps/Current. When any of them
    /// replaces a current copy, Apps/Previous is emptied first, the replaced copies move
    /// there and <paramref name="manifestBefore"/> is kept as Previous's manifest. Returns
    /// the error per exe name that could not be promoted.
    /// </summary>
    internal static Dictionary<string, string> Promote(IReadOnlyCollection<string> exeNames, List<StagedRelease> manifestBefore)
    {
        var errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(GenesisPaths.CurrentAppsDir);
        if (exeNames.Any(exe => File.Exists(GenesisPaths.ExecutablePath(exe))))
        {
            if (Directory.Exists(GenesisPaths.PreviousAppsDir))
            {
                Directory.Delete(GenesisPaths.PreviousAppsDir, recursive: true);
            }
            Directory.CreateDirectory(GenesisPaths.PreviousAppsDir);
            ManifestStore.Write(manifestBefore, PreviousManifestPath);
        }

        foreach (var exe in exeNames)
        {
            var fileName = exe + ".exe";
            var current = GenesisPaths.ExecutablePath(exe);
            try
            {
                if (File.Exists(current))
                {
                    File.Move(current, Path.Combine(GenesisPaths.PreviousAppsDir, fileName), overwrite: true);
                }
                File.Move(Path.Combine(GenesisPaths.UpdateAppsDir, fileName), current, overwrite: true);
            }
            catch (Exception ex)
            {
                FileLogger.Log($"ReleasePromoter: could not promote {exe} into {GenesisPaths.CurrentAppsDir}: {ex.Message}");
                errors[exe] = "could not move into Apps/Current: " + ex.Message;
            }
        }
        return errors;
    }

    /// <summary>
    /// The Rollback command: swaps every app in Apps/Previous with its copy in Apps/Current
    /// and swaps manifest.json with Previous's manifest (the local AutoStart flags stay as
    /// they are now). False, with nothing changed, when there is no previous version.
    /// </summary>
    public static bool RollbackToPrevious(Action<string>? log = null)
    {
        void Report(string message)
        {
            FileLogger.Log("ReleasePromoter: " + message);
            log?.Invoke(message);
        }

        var previousExes = Directory.Exists(GenesisPaths.PreviousAppsDir)
            ? Directory.GetFiles(GenesisPaths.PreviousAppsDir, "*.exe")
            : Array.Empty<string>();
        if (previousExes.Length == 0 || !File.Exists(PreviousManifestPath))
        {
            Report("Rollback: there is no previous version to go back to.");
            return false;
        }
        var previousManifest = JsonSerializer.Deserialize<List<StagedRelease>>(File.ReadAllText(PreviousManifestPath)) ?? new List<StagedRelease>();
        var currentManifest = ManifestStore.Read();

        Directory.CreateDirectory(GenesisPaths.CurrentAppsDir);
        foreach (var previous in previousExes)
        {
            var fileName = Path.GetFileName(previous);
            var current = Path.Combine(GenesisPaths.CurrentAppsDir, fileName);
            var swap = previous + ".swap";
            if (File.Exists(current))
            {
                File.Move(current, swap, overwrite: true);
            }
            File.Move(previous, current, overwrite: true);
            if (File.Exists(swap))
            {
                File.Move(swap, previous, overwrite: true);
            }
            Report($"Rollback: {Path.GetFileNameWithoutExtension(fileName)} restored from Apps/Previous.");
        }

        var autoStart = new HashSet<string>(currentManifest.Where(r => r.AutoStart).Select(r => r.ExeName), StringComparer.OrdinalIgnoreCase);
        foreach (var release in previousManifest)
        {
            release.AutoStart = autoStart.Contains(release.ExeName);
        }
        ManifestStore.Write(currentManifest, PreviousManifestPath);
        ManifestStore.Write(previousManifest);
        Report($"Rollback: {previousExes.Length} app(s) back at their previous version.");
        return true;
    }
}
