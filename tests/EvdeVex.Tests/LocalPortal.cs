using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace EvdeVex.Tests;

/// <summary>
/// A small HttpListener on 127.0.0.1 (free port) that serves fixed bodies per path, for
/// pointing FastApiClient and the downloaders at; counts the requests per path.
/// </summary>
public sealed class LocalPortal : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, (int Status, byte[] Body)> _routes = new();

    public ConcurrentDictionary<string, int> Hits { get; } = new();
    public string BaseUrl { get; }

    public LocalPortal()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Set(string path, byte[] body, int status = 200) => _routes[path] = (status, body);

    public void SetJson(string path, object value) => Set(path, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)));

    public int HitsOf(string path) => Hits.TryGetValue(path, out var n) ? n : 0;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var path = context.Request.Url!.AbsolutePath;
            Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
            var (status, body) = _routes.TryGetValue(path, out var route) ? route : (404, Array.Empty<byte>());
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
