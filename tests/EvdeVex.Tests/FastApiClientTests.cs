using System.Net;
using System.Net.Sockets;
using System.Text;
using EvdeVex.Core.Api;
using Xunit;

namespace EvdeVex.Tests;

public class FastApiClientTests
{
    [Fact]
    public async Task Calls_after_GetTokenAsync_carry_the_bearer_token()
    {
        using var portal = new LocalPortal((200, "{\"access_token\":\"tok-1\"}"), (200, "{\"co\":\"01\",\"branch\":\"002\"}"));
        var client = new FastApiClient(portal.Url);

        await client.GetTokenAsync("cred-1", "secret-1");
        var scope = await client.GetScopeAsync();

        Assert.Equal("002", scope.Branch);
        Assert.Equal(new[] { "POST /auth/token ", "GET /machines/me/scope Bearer tok-1" }, portal.Requests);
    }

    [Fact]
    public async Task DbConfig_none_registered_reads_as_null()
    {
        using var portal = new LocalPortal((404, "{\"detail\":\"No DB config registered for this customer\"}"));

        Assert.Null(await new FastApiClient(portal.Url).GetDbConfigAsync());
    }

    [Fact]
    public async Task A_refused_call_throws_with_the_portals_message()
    {
        using var portal = new LocalPortal((401, "{\"detail\":\"Invalid client credentials\"}"));

        var ex = await Assert.ThrowsAsync<FastApiException>(() => new FastApiClient(portal.Url).GetTokenAsync("cred-1", "wrong"));

        Assert.Equal(401, ex.StatusCode);
        Assert.Contains("Invalid client credentials", ex.Message);
    }

    /// <summary>Answers each request with the next reply and keeps "METHOD path Authorization" of each.</summary>
    private sealed class LocalPortal : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LocalPortal(params (int Status, string Body)[] replies)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                foreach (var (status, body) in replies)
                {
                    var context = await _listener.GetContextAsync();
                    Requests.Add($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.Headers["Authorization"]}");
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }
        public List<string> Requests { get; } = new();

        public void Dispose() => _listener.Close();
    }
}
