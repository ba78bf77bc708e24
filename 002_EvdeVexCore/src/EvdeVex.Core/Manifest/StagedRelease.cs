using System.Text.Json.Serialization;

namespace EvdeVex.Core.Manifest;

/// <summary>
/// One app staged under Apps/Current, as manifest.json lists it.
/// </summary>
public class StagedRelease
{
    public string ExeName { get; set; } = "";
    public string Version { get; set; } = "";
    public string? Description { get; set; }
    public bool Visible { get; set; } = true;

    /// <summary>Local flag: the Launcher starts this app by itself (set by the autostart picker).</summary>
    public bool AutoStart { get; set; }

    [JsonIgnore]
    public string ExecutablePath => GenesisPaths.ExecutablePath(ExeName);
}
