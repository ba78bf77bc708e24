using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using EvdeVex.Core.Security;

namespace EvdeVex.Core.Releases;

/// <summary>
/// Till-side pull path: try this machine's configured site relay first, and fall back
/// to downloading direct from Brain Portal when the relay is unregistered, unreachable,
/// or refuses the specific file.
///
/// Peer identity is not verified by certificate chain: the relay uses a self-signed
/// certificate with no CA behind it. The bearer token authenticates the request, and
/// the caller re-verifies whatever bytes came back, regardless of source.
/// </summary>
public static class RelayDownloadClient
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromMinutes(15);   // Exe-sized
    private static volatile bool _bypassRelay;

    /// <summary>True while a fleet round is forcing direct downloads.</summary>
    public static bool IsBypassActive => _bypassRelay;

    /// <summary>
    /// Makes both relay download paths (per app and for the self-update) skip the site
    /// relay and go straight to Brain Portal until <see cref="EndBypassCycle"/> is called.
    /// </summary>
    public static void BeginBypassCycle()
    {
        _bypassRelay = true;
        FileLogger.Log("RelayDownloadClient: ForceFreshDownload requested -- this cycle will bypass the site relay and download directly from Brain Portal.");
    }

    /// <summary>The counterpart to <see cref="BeginBypassCycle"/>.</summary>
    public static void EndBypassCycle()
    {
        if (!_bypassRelay) return;
        _bypassRelay = false;
        FileLogger.Log("RelayDownloadClient: ForceFreshDownload cycle finished -- relay-first behaviour resumed.");
    }

    private static (string Host, int Port, string Token)? ResolveTarget()
    {
        if (_bypassRelay)
        {
            return null;
        }
        var creds = RelayTokenStore.Load();
        if (creds is null || string.IsNullOrEmpty(creds.Host) || string.IsNullOrEmpty(creds.Token))
        {
            return null;
        }
        return (creds.Host, RelayEndpoint.ResolvePort(), creds.Token);
    }

#if NET
    private static HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        ConnectTimeout = ConnectTimeout,
        SslOptions = new SslClientAuthenticationOptions
        {
            // See the class comment: the bearer token, not the certificate, authenticates
            // this peer (self-signed cert, no CA chain to verify).
            RemoteCertificateValidationCallback = static (_, _, _, _) => true,
        },
    })
#else
    private static HttpClient CreateClient() => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = static (_, _, _, _) => true,
    })
#endif
    {
        Timeout = TransferTimeout,
    };

    /// <summary>
    /// True if <paramref name="destPath"/> now holds the bytes the relay served for
    /// <paramref name="exeName"/> at <paramref name="version"/> -- the caller still
    /// hash-checks whatever it got. False (already logged) means this machine has no
    /// relay configured, the relay said no, or its transport failed; fall back to a
    /// direct download instead.
    /// </summary>
    public static async Task<bool> TryDownloadAppAsync(string exeName, string version, string destPath, CancellationToken ct = default)
    {
        var target = ResolveTarget();
        if (target is null)
        {
            return false;
        }
        var url = $"https://{target.Value.Host}:{target.Value.Port}{LocalReleaseRelay.RoutePrefix}/apps/{Uri.EscapeDataString(exeName)}?version={Uri.EscapeDataString(version)}";
        try
        {
            using var http = CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", target.Value.Token);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                FileLogger.Log($"RelayDownloadClient: relay returned {(int)response.StatusCode} for {exeName} v{version} -- downloading directly instead.");
                return false;
            }
            using var bodyStream = await response.Content.ReadAsStreamAsync(ct);
            using var file = File.Create(destPath);
            await bodyStream.CopyToAsync(file, ct);
            FileLogger.Log($"RelayDownloadClient: fetched {exeName} v{version} from the site relay at {target.Value.Host}.");
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            FileLogger.Log($"RelayDownloadClient: site relay unavailable for {exeName} v{version} ({ex.Message}) -- downloading directly instead.");
            return false;
        }
    }
    /// <summary>
    /// Asks this machine's configured site relay for a previously cached self-update zip.
    /// Returns the raw bytes on a hit (the caller still verifies whatever it got), or null
    /// on any failure -- no relay configured, relay down, or relay cache miss -- so the
    /// caller falls back to downloading from Brain Portal.
    /// </summary>
    public static async Task<byte[]?> TryDownloadSelfUpdateAsync(string version, CancellationToken ct = default)
    {
        var target = ResolveTarget();
        if (target is null)
        {
            return null;
        }
        var url = $"https://{target.Value.Host}:{target.Value.Port}{LocalReleaseRelay.RoutePrefix}/self-update/{Uri.EscapeDataString(version)}";
        try
        {
            using var http = CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", target.Value.Token);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                FileLogger.Log($"RelayDownloadClient: relay returned {(int)response.StatusCode} for the v{version} self-update -- downloading directly instead.");
                return null;
            }
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            FileLogger.Log($"RelayDownloadClient: fetched the EvdeVex v{version} self-update from the site relay at {target.Value.Host}.");
            return bytes;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            FileLogger.Log($"RelayDownloadClient: site relay unavailable for the v{version} self-update ({ex.Message}) -- downloading directly instead.");
            return null;
        }
    }
}
