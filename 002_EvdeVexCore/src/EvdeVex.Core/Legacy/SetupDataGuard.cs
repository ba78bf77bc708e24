using EvdeVex.Core.Security;
using EvdeVex.Core.Settings;

namespace EvdeVex.Core.Legacy;

/// <summary>
/// Backstop for the old-install cleanup: puts back the stored credential and the local
/// settings captured before it, when the cleanup left either of them missing.
/// </summary>
public static class SetupDataGuard
{
    /// <summary>Returns the names of what it put back (empty when nothing was missing).</summary>
    public static IReadOnlyList<string> RestoreMissing(
        StoredCredential? credentialBefore,
        LocalSettings? settingsBefore,
        Func<StoredCredential?> loadCredential,
        Action<StoredCredential> saveCredential,
        Func<LocalSettings?> loadSettings,
        Action<LocalSettings> saveSettings)
    {
        var restored = new List<string>();
        if (credentialBefore is not null && loadCredential() is null)
        {
            saveCredential(credentialBefore);
            restored.Add("credential");
        }

        if (settingsBefore is not null && loadSettings() is null)
        {
            saveSettings(settingsBefore);
            restored.Add("settings");
        }

        if (restored.Count > 0)
        {
            FileLogger.Log("SetupDataGuard: restored " + string.Join(", ", restored) + " after the old-install cleanup.");
        }
        return restored;
    }
}
