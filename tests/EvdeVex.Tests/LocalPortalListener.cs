using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace EvdeVex.Tests;

/// <summary>
/// A small HTTP listener on 127.0.0.1 (a free port) that answers Brain Portal routes
/// with the JSON or file bytes a test gives it; anything else is 404.
/// </summary>
public sealed class LocalPortalListener : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _routes = new(StringComparer.OrdinalIgnoreCase);

    public string BaseUrl { get; }

    public LocalPortalListener()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        Task.Run(ServeAsync);
    }

    public void ServeJson(string path, object value) => _routes[path] = JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>Serves <paramref name="bytes"/> at /files/<paramref name="name"/>; returns its URL.</summary>
    public string ServeFile(string name, byte[] bytes)
    {
        _routes["/files/" + name] = bytes;
        return BaseUrl + "/files/" + name;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }
            if (_routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
