using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Security;
using EvdeVex.Core.Settings;
#if NET
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
#endif

namespace EvdeVex.Core.Releases;

/// <summary>
/// Server-role machines act as the site's relay: they listen on a per-site port and
/// serve only the items the manifest already lists, plus a cached self-update zip.
/// The relay is a plain Kestrel WebApplication; every request must carry this
/// machine's relay token.
/// </summary>
public sealed class LocalReleaseRelay
#if NET
    : IAsyncDisposable
#endif
{
    public const string RoutePrefix = "/relay/v1";

#if NET
    public bool IsRunning => _app is not null;
    public int Port { get; private set; }

    /// <summary>
    /// Starts the relay if this machine is currently configured as the Server role and a
    /// relay token exists. Returns true when it is running afterwards; false (logged) on
    /// any failure -- the caller must not treat a failed start as fatal.
    /// </summary>
    public async Task<bool> TryStartAsync()
    {
        if (_app is not null)
        {
            return true;
        }
        var settings = LocalSettingsStore.Load();
        if (settings?.MachineRole != MachineRole.Server)
        {
            // Only a machine that holds itself out as the site relay listens at all.
            return false;
        }
        var token = RelayTokenStore.Load()?.Token;
        if (string.IsNullOrEmpty(token))
        {
            // Configured as Server but no relay token yet; nothing to
            // authenticate inbound calls against.
            FileLogger.Log("LocalReleaseRelay: this machine is Server role but has no relay token yet -- not starting the relay (will retry on the next Tray start).");
            return false;
        }

        Port = RelayEndpoint.ResolvePort(settings);
        WebApplication? app = null;
        try
        {
            // HTTPS with a self-signed certificate from RelayCertificateStore.
            var cert = RelayCertificateStore.LoadOrCreate();
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                // This host serves exactly the three routes MapRoutes registers and nothing else.
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Logging.ClearProviders();   // FileLogger is the only log sink
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.ListenAnyIP(Port, listen => listen.UseHttps(cert));
                // Exe-sized downloads: Kestrel's minimum data rate would abort a slow till's transfer mid-stream.
                options.Limits.MinResponseDataRate = null;
                options.Limits.MinRequestBodyDataRate = null;
            });
            app = builder.Build();
            MapRoutes(app, token);
            await app.StartAsync();
            _app = app;
            FileLogger.Log($"LocalReleaseRelay: listening on https://0.0.0.0:{Port}{RoutePrefix} (Server role).");
            TryOpenFirewallPort(Port);
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Log($"LocalReleaseRelay: failed to start on port {Port}: {ex.Message}");
            if (app is not null)
            {
                await app.DisposeAsync();
            }
            _app = null;
            return false;
        }
    }

    /// <summary>
    /// Registers the three relay routes. Every route requires a Bearer header matching
    /// this machine's relay token.
    /// </summary>
    private static void MapRoutes(WebApplication app, string expectedToken)
    {
        bool Authorized(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return RelayTokenStore.Matches(expectedToken, header["Bearer ".Length..].Trim());
        }

        app.MapGet($"{RoutePrefix}/health", (HttpContext ctx) => Authorized(ctx)
            ? Results.Json(new
            {
                status = "ok",
                version = AppVersionInfo.Current,
                machine = Environment.MachineName,
            })
            : Results.Unauthorized());

        app.MapGet($"{RoutePrefix}/apps/{{exeName}}", (HttpContext ctx, string exeName, string version) =>
        {
            if (!Authorized(ctx))
            {
                return Results.Unauthorized();
            }
            if (string.IsNullOrWhiteSpace(version))
            {
                return Results.BadRequest("version is required");
            }
            if (!IsSafeFileNameSegment(exeName))
            {
                return Results.NotFound();
            }
            var release = ManifestStore.Read().FirstOrDefault(m =>
                m.ExeName.Equals(exeName, StringComparison.OrdinalIgnoreCase));
            if (release is null || !string.Equals(release.Version, version, StringComparison.OrdinalIgnoreCase))
            {
                return Results.NotFound();
            }
            var path = GenesisPaths.ExecutablePath(exeName);
            if (!File.Exists(path))
            {
                return Results.NotFound();
            }
            FileLogger.Log($"LocalReleaseRelay: serving {exeName} v{version} to {ctx.Connection.RemoteIpAddress}.");
            return Results.File(path, "application/octet-stream", fileDownloadName: exeName + ".exe");
        });

        app.MapGet($"{RoutePrefix}/self-update/{{version}}", (HttpContext ctx, string version) =>
        {
            if (!Authorized(ctx))
            {
                return Results.Unauthorized();
            }
            if (!IsSafeFileNameSegment(version))
            {
                return Results.NotFound();
            }
            var path = GenesisPaths.RelayCachedSelfUpdatePath(version);
            if (!File.Exists(path))
            {
                // Nothing cached for that version -- the till falls back to downloading
                // from Brain Portal.
                return Results.NotFound();
            }
            FileLogger.Log($"LocalReleaseRelay: serving EvdeVex v{version} self-update to {ctx.Connection.RemoteIpAddress}.");
            return Results.File(path, "application/zip", Path.GetFileName(path));
        });
    }

    /// <summary>
    /// Plain names only — the rule both the apps route and the self-update route apply
    /// to their path segment.
    /// </summary>
    private static bool IsSafeFileNameSegment(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !value.Contains("..", StringComparison.Ordinal)
        && value == Path.GetFileName(value);
#endif

    const string FirewallRuleName = "EvdeVex Site Relay";

    /// <summary>
    /// Best-effort: opens an inbound TCP rule for the relay port so tills on the site's
    /// LAN can reach it. Uses the built-in <c>netsh advfirewall</c> with a literal
    /// argument array (no shell). An existing rule of the same name is left as-is.
    ///
    /// Needs elevation to succeed; if it fails this just logs and continues.
    /// <paramref name="uiLog"/>, when supplied, receives the same diagnostics FileLogger
    /// does, so a UI-triggered attempt can show the outcome.
    /// </summary>
    public static void TryOpenFirewallPort(int port, Action<string>? uiLog = null)
    {
        void Report(string message)
        {
            FileLogger.Log(message);
            uiLog?.Invoke(message);
        }

        try
        {
            if (FirewallRuleExists())
            {
                Report($"LocalReleaseRelay: inbound firewall rule '{FirewallRuleName}' already exists, leaving it as-is.");
                return;
            }
            using var process = Process.Start(new ProcessStartInfo("netsh")
            {
                ArgumentList =
                {
                    "advfirewall", "firewall", "add", "rule",
                    $"name={FirewallRuleName}",
                    "dir=in", "action=allow", "protocol=TCP",
                    $"localport={port}",
                },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process is null)
            {
                Report($"LocalReleaseRelay: could not start netsh to open inbound TCP {port}. If no till ever reaches this relay, add the firewall rule manually (see LocalReleaseRelay.TryOpenFirewallPort).");
                return;
            }
            if (!process.WaitForExit(10_000))
            {
                try { process.Kill(true); } catch { }
                Report($"LocalReleaseRelay: netsh did not finish within 10s while opening inbound TCP {port} -- firewall rule status unknown.");
                return;
            }
            if (process.ExitCode == 0)
            {
                Report($"LocalReleaseRelay: inbound firewall rule '{FirewallRuleName}' is in place for TCP {port}.");
            }
            else
            {
                Report($"LocalReleaseRelay: netsh exited {process.ExitCode} adding the inbound rule for TCP {port} (almost certainly because this process isn't elevated). The relay will still start, but tills may not be able to reach it until an administrator runs: netsh advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow protocol=TCP localport={port}");
            }
        }
        catch (Exception ex)
        {
            Report($"LocalReleaseRelay: best-effort firewall rule attempt failed for TCP {port}: {ex.Message}");
        }
    }

    /// <summary>
    /// True when the exact <see cref="FirewallRuleName"/> is already registered, so an
    /// existing rule is left untouched instead of stacking a duplicate entry.
    /// </summary>
    static bool FirewallRuleExists()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh")
            {
                ArgumentList = { "advfirewall", "firewall", "show", "rule", $"name={FirewallRuleName}" },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process is null)
            {
                return false;
            }
            // Kill on timeout, not just return false, so no netsh process is left behind.
            if (!process.WaitForExit(10_000))
            {
                try { process.Kill(true); } catch { }
                return false;
            }
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Caches a verified self-update zip so the site relay can serve it to tills. Only a
    /// Server-role machine caches anything. Best-effort: a missing cache just makes the
    /// self-update route respond 404, and the till falls back to Brain Portal.
    /// </summary>
    public static void TryCacheSelfUpdateZip(string version, byte[] zipBytes)
    {
        if (LocalSettingsStore.Load()?.MachineRole != MachineRole.Server)
        {
            return;
        }
        try
        {
            GenesisPaths.EnsureBaseDirWritable();
            Directory.CreateDirectory(GenesisPaths.RelayCacheDir);
            var path = GenesisPaths.RelayCachedSelfUpdatePath(version);
            AtomicFile.WriteAllBytes(path, zipBytes);

            // Keep only the version just cached so the cache doesn't grow without
            // bound as versions roll over.
            foreach (var stale in Directory.GetFiles(GenesisPaths.RelayCacheDir, "EvdeVex-v*.zip"))
            {
                if (!string.Equals(stale, path, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(stale); } catch { }
                }
            }
            FileLogger.Log($"LocalReleaseRelay: cached EvdeVex v{version} ({zipBytes.Length} bytes) for the site relay.");
        }
        catch (Exception ex)
        {
            FileLogger.Log("LocalReleaseRelay: could not cache the v" + version
                + " self-update zip for relaying (non-fatal): " + ex.Message);
        }
    }

#if NET
    public async ValueTask DisposeAsync()
    {
        var app = _app;
        _app = null;
        if (app is null)
        {
            return;
        }
        try
        {
            await app.StopAsync(TimeSpan.FromSeconds(5));
            await app.DisposeAsync();
            FileLogger.Log("LocalReleaseRelay: stopped.");
        }
        catch (Exception ex)
        {
            FileLogger.Log("LocalReleaseRelay: error while stopping: " + ex.Message);
        }
    }

    private WebApplication? _app;
#endif
}
