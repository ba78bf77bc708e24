using System.Text.Json.Serialization;

namespace EvdeVex.Core.Releases;

/// <summary>
/// One installed app tracked for upgrades.
/// </summary>
public class InstalledApp
{
    /// <summary>
    /// The fingerprint trims and lowercases this, so names differing only in case or outer spaces
    /// hash alike.
    /// </summary>
    [JsonPropertyName("exe_name")]
    public string ExeName { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>Last update outcome; "unknown" until one is recorded.</summary>
    [JsonPropertyName("last_update_result")]
    public string LastUpdateResult { get; set; } = "unknown";

    [JsonPropertyName("last_update_error")]
    public string? LastUpdateError { get; set; }

    /// <summary>Timestamp of the last recorded update outcome, or null.</summary>
    [JsonPropertyName("last_update_at")]
    public string? LastUpdateAt { get; set; }
}
