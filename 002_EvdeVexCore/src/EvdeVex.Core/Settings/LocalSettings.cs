using System.Text.Json.Serialization;

namespace EvdeVex.Core.Settings;

/// <summary>
/// This machine's own settings (settings.json): the portal URL, its role, and the
/// few values that may be overridden per site.
/// </summary>
public class LocalSettings
{
    public string HostUrl { get; set; } = "";

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MachineRole MachineRole { get; set; } = MachineRole.Pos;

    /// <summary>Cap for the What's New media cache; null uses the default.</summary>
    public long? WhatsNewCacheMaxBytes { get; set; }

    /// <summary>The site relay's port; null uses <see cref="Releases.RelayEndpoint.DefaultPort"/>.</summary>
    public int? RelayPort { get; set; }
}
