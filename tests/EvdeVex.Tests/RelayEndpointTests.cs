using EvdeVex.Core.Releases;
using EvdeVex.Core.Settings;
using Xunit;

namespace EvdeVex.Tests;

public class RelayEndpointTests
{
    [Fact]
    public void ResolvePort_takes_the_saved_sites_port_else_the_default()
    {
        TestHome.Reset();
        // A freshly reset home has no saved settings.
        Assert.Null(LocalSettingsStore.Load());
        Assert.Equal(RelayEndpoint.DefaultPort, RelayEndpoint.ResolvePort());

        LocalSettingsStore.Save(new LocalSettings { HostUrl = "http://portal", RelayPort = 9443 });
        Assert.Equal(9443, RelayEndpoint.ResolvePort());

        // 70000 is above the highest TCP port (65535), so the default is used.
        Assert.Equal(RelayEndpoint.DefaultPort, RelayEndpoint.ResolvePort(new LocalSettings { RelayPort = 70000 }));
    }
}
