using EvdeVex.Core.Api;
using Xunit;

namespace EvdeVex.Tests;

public class FastApiClientTests
{
    [Fact]
    public async Task Calls_after_GetTokenAsync_carry_the_bearer_token()
    {
        using var portal = new LocalPortal();
        portal.SetJson(FastApiClient.Routes.Token, "{\"access_token\":\"tok-1\"}");
        portal.SetJson(FastApiClient.Routes.Scope, "{\"co\":\"01\",\"branch\":\"002\"}");
        var client = new FastApiClient(portal.BaseUrl);

        await client.GetTokenAsync("cred-1", "secret-1");
        var scope = await client.GetScopeAsync();

        Assert.Equal("002", scope.Branch);
        Assert.Equal(new[] { "POST /auth/token ", "GET /machines/me/scope Bearer tok-1" }, portal.Requests);
    }

    [Fact]
    public async Task DbConfig_none_registered_reads_as_null()
    {
        using var portal = new LocalPortal();
        portal.SetJson(FastApiClient.Routes.DbConfig, "{\"detail\":\"No DB config registered for this customer\"}", 404);

        Assert.Null(await new FastApiClient(portal.BaseUrl).GetDbConfigAsync());
    }

    [Fact]
    public async Task A_refused_call_throws_with_the_portals_message()
    {
        using var portal = new LocalPortal();
        portal.SetJson(FastApiClient.Routes.Token, "{\"detail\":\"Invalid client credentials\"}", 401);

        var ex = await Assert.ThrowsAsync<FastApiException>(() => new FastApiClient(portal.BaseUrl).GetTokenAsync("cred-1", "wrong"));

        Assert.Equal(401, ex.StatusCode);
        Assert.Contains("Invalid client credentials", ex.Message);
    }
}
