/*
 * Persists the Launcher's per-user preferences as indented JSON. A missing or unparsable file
 * gives fresh defaults instead of an error, so Load always returns an object.
 */
using System.Text.Json;

namespace EvdeVex.Core.Settings;

/// <summary>
/// Reads and writes launcher-preferences.json.
/// </summary>
public static class LauncherPreferencesStore
{
    /// <summary>The stored preferences, or the defaults when there is no (readable) file.</summary>
    public static LauncherPreferences Load()
    {
        if (!File.Exists(GenesisPaths.LauncherPreferencesPath))
            return new LauncherPreferences();
        try
        {
            // A file holding only the JSON literal null deserializes to null and also falls back
            // to the defaults.
            return JsonSerializer.Deserialize<LauncherPreferences>(File.ReadAllText(GenesisPaths.LauncherPreferencesPath)) ?? new LauncherPreferences();
        }
        catch (Exception ex)
        {
            // The unreadable file stays on disk until the next Save overwrites it.
            FileLogger.Log($"LauncherPreferencesStore.Load: failed to parse launcher-preferences.json, using the defaults. {ex.Message}");
            return new LauncherPreferences();
        }
    }

    public static void Save(LauncherPreferences preferences)
    {
        AtomicFile.WriteAllText(GenesisPaths.LauncherPreferencesPath, JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true }));
    }
}
