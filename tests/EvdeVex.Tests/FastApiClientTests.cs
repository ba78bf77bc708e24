/*
 * Runs FastApiClient against a LocalPortal, which answers JSON set per route with an optional
 * status and records each request as method, path and authorization. The tests cover four cases: a
 * bearer token is sent after GetTokenAsync, the token is left off downloads from another host, a
 * 404 config reads as null, and a refused call raises a FastApiException that carries the portal's
 * detail text.
 */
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
        // Each recorded request is "METHOD path" followed by its bearer token, so the trailing
        // space on the token POST shows it went without one.
        Assert.Equal(new[] { "POST /auth/token ", "GET /machines/me/scope Bearer tok-1" }, portal.Requests);

        // A download on the portal's own host carries the token; one on another host does not.
        using var vendor = new LocalPortal();
        // Both downloads go to the same temporary file in turn, and it is deleted before the
        // asserts run.
        var path = Path.Combine(Path.GetTempPath(), "evdevex-download-" + Guid.NewGuid().ToString("N"));
        await client.DownloadFileAsync(portal.ServeFile("app.exe", new byte[] { 1 }), path);
        await client.DownloadFileAsync(vendor.ServeFile("vendor-setup.exe", new byte[] { 2 }), path);
        File.Delete(path);
        Assert.Equal("GET /files/app.exe Bearer tok-1", portal.Requests.Last());
        Assert.Equal(new[] { "GET /files/vendor-setup.exe " }, vendor.Requests);
    }

    [Fact]
    public async Task DbConfig_none_registered_reads_as_null()
    {
        using var portal = new LocalPortal();
        // The portal answers 404 with a detail body here, and the client must return null for it
        // rather than raise FastApiException.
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
