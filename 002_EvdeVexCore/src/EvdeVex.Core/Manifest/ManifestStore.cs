using System.Text.Json;

namespace EvdeVex.Core.Manifest;

/// <summary>
/// Reads and writes manifest.json, the list of staged apps the Launcher shows.
/// </summary>
public static class ManifestStore
{
    public static List<StagedRelease> Read()
    {
        if (!File.Exists(GenesisPaths.ManifestPath))
            return new List<StagedRelease>();
        try
        {
            return JsonSerializer.Deserialize<List<StagedRelease>>(File.ReadAllText(GenesisPaths.ManifestPath)) ?? new List<StagedRelease>();
        }
        catch (Exception ex)
        {
            FileLogger.Log($"ManifestStore.Read: failed to parse manifest.json, treating as empty. {ex.Message}");
            return new List<StagedRelease>();
        }
    }

    /// <summary>Writes manifest.json, or the manifest at <paramref name="path"/> (the one kept with Apps/Previous).</summary>
    public static void Write(List<StagedRelease> releases, string? path = null)
    {
        AtomicFile.WriteAllText(path ?? GenesisPaths.ManifestPath, JsonSerializer.Serialize(releases, new JsonSerializerOptions { WriteIndented = true }));
    }
}
