using System.Text.Json;

namespace EvdeVex.Core.Settings;

/// <summary>
/// Reads and writes settings.json.
/// </summary>
public static class LocalSettingsStore
{
    /// <summary>The stored settings, or null when there is no (readable) file.</summary>
    public static LocalSettings? Load()
    {
        if (!File.Exists(GenesisPaths.SettingsPath))
            return null;
        try
        {
            return JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(GenesisPaths.SettingsPath));
        }
        catch (Exception ex)
        {
            FileLogger.Log($"LocalSettingsStore.Load: failed to parse settings.json, treating as unset. {ex.Message}");
            return null;
        }
    }

    public static void Save(LocalSettings settings)
    {
        AtomicFile.WriteAllText(GenesisPaths.SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
