namespace EvdeVex.Core.Settings;

/// <summary>
/// One staged app as the user arranged it in the Launcher: its own name, its place in
/// the order, hidden by the user, or shown although the manifest marks it not visible.
/// </summary>
public class LauncherAppPreference
{
    public string ExeName { get; set; } = "";
    public string? CustomDisplayName { get; set; }
    public int SortOrder { get; set; }
    public bool Hidden { get; set; }
    public bool ForcedVisible { get; set; }
}
