namespace EvdeVex.Core.Settings;

/// <summary>
/// The Launcher's own per-user choices (launcher-preferences.json): per-app names, order
/// and visibility, the view mode, the window's size and position, and the What's New
/// seen mark.
/// </summary>
public class LauncherPreferences
{
    public List<LauncherAppPreference> Apps { get; set; } = new();

    /// <summary>"List" or "Tiles".</summary>
    public string ViewMode { get; set; } = "List";

    public int? WindowWidth { get; set; }
    public int? WindowHeight { get; set; }
    public int? WindowLeft { get; set; }
    public int? WindowTop { get; set; }

    /// <summary>Publish time of the newest What's New post the user has seen; null when none.</summary>
    public DateTimeOffset? WhatsNewLastSeenUtc { get; set; }
}
