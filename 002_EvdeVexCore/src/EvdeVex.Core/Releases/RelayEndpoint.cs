using EvdeVex.Core.Settings;

namespace EvdeVex.Core.Releases;

/// <summary>
/// The port the site relay listens on and tills call: the per-site port from the
/// settings, else <see cref="DefaultPort"/>.
/// </summary>
public static class RelayEndpoint
{
    public const int DefaultPort = 8443;

    public static int ResolvePort() => ResolvePort(LocalSettingsStore.Load());

    public static int ResolvePort(LocalSettings? settings) =>
        settings?.RelayPort is > 0 and <= 65535 ? settings.RelayPort.Value : DefaultPort;
}
