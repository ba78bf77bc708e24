using System.Diagnostics;
using System.Text.Json;
using EvdeVex.Core.Api;

namespace EvdeVex.Core.Bootstrap;

/// <summary>
/// Installs the prerequisites Brain Portal lists for this machine. An item is present
/// when <see cref="GenesisPaths.InstalledPrereqsPath"/> records its key (or, for the
/// WebView2 runtime, when the runtime is detected); otherwise its installer is
/// downloaded and run with the portal's arguments, and a zero exit code records it.
/// </summary>
public class PrerequisiteInstaller
{
    /// <summary>The portal's key for the Microsoft WebView2 runtime, which may already be on the machine without this installer having put it there.</summary>
    public const string WebView2Key = "webview2";

    private readonly FastApiClient _api;
    private readonly Action<string> _log;

    public PrerequisiteInstaller(FastApiClient api, Action<string> log)
    {
        _api = api;
        _log = log;
    }

    /// <summary>
    /// Checks every listed prerequisite and installs the missing ones. Throws
    /// <see cref="PrerequisiteInstallException"/> with the failed items when any failed;
    /// the others are installed and recorded regardless.
    /// </summary>
    public async Task<PrerequisiteResult> InstallRequiredAsync(CancellationToken ct)
    {
        var result = new PrerequisiteResult();
        void Report(string message)
        {
            FileLogger.Log("PrerequisiteInstaller: " + message);
            result.Log.Add(message);
            _log(message);
        }

        var items = await _api.GetPrerequisitesAsync(ct);
        var recorded = ReadRecordedKeys();
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            var name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Key : item.DisplayName;
            if (recorded.Contains(item.Key)
                || (string.Equals(item.Key, WebView2Key, StringComparison.OrdinalIgnoreCase) && WebView2RuntimeDetector.IsInstalled()))
            {
                Report($"{name}: already present.");
                result.Items.Add(new PrerequisiteItemResult { Key = item.Key, DisplayName = name, Status = PrerequisiteStatus.Present });
                continue;
            }

            int exitCode;
            try
            {
                var installerPath = InstallerPath(item);
                Report($"{name}: downloading installer...");
                await _api.DownloadFileAsync(item.DownloadUrl, installerPath, ct);
                Report($"{name}: running installer...");
                exitCode = await RunInstallerAsync(installerPath, item.Arguments, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Report($"{name}: failed ({ex.Message}).");
                result.Items.Add(new PrerequisiteItemResult { Key = item.Key, DisplayName = name, Status = PrerequisiteStatus.Failed, Detail = ex.Message });
                continue;
            }

            if (exitCode != 0)
            {
                Report($"{name}: installer exited with code {exitCode}.");
                result.Items.Add(new PrerequisiteItemResult { Key = item.Key, DisplayName = name, Status = PrerequisiteStatus.Failed, Detail = $"installer exited with code {exitCode}" });
                continue;
            }

            recorded.Add(item.Key);
            AtomicFile.WriteAllText(GenesisPaths.InstalledPrereqsPath, JsonSerializer.Serialize(recorded.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList()));
            Report($"{name}: installed.");
            result.Items.Add(new PrerequisiteItemResult { Key = item.Key, DisplayName = name, Status = PrerequisiteStatus.Installed });
        }

        var failures = result.Items.Where(i => i.Status == PrerequisiteStatus.Failed).ToList();
        if (failures.Count > 0)
        {
            throw new PrerequisiteInstallException(failures);
        }
        return result;
    }

    /// <summary>The keys installed-prereqs.json records; an unreadable file reads as none.</summary>
    private static HashSet<string> ReadRecordedKeys()
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(GenesisPaths.InstalledPrereqsPath))
            {
                keys.UnionWith(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(GenesisPaths.InstalledPrereqsPath)) ?? new List<string>());
            }
        }
        catch (Exception ex)
        {
            FileLogger.Log($"PrerequisiteInstaller: treating unreadable {GenesisPaths.InstalledPrereqsPath} as empty ({ex.Message})");
        }
        return keys;
    }

    /// <summary>A per-item temp path that keeps the installer's own file name (and so its .exe/.msi extension).</summary>
    private static string InstallerPath(PrerequisiteDto item)
    {
        var fileName = Path.GetFileName(new Uri(item.DownloadUrl).AbsolutePath);
        if (string.IsNullOrEmpty(fileName))
        {
            fileName = item.Key + ".exe";
        }
        return Path.Combine(Path.GetTempPath(), "EvdeVexPrereqs", GenesisPaths.SanitizeForFileName(item.Key), GenesisPaths.SanitizeForFileName(fileName));
    }

    private static async Task<int> RunInstallerAsync(string installerPath, string? arguments, CancellationToken ct)
    {
        // Shell execute: an installer that asks for elevation gets its UAC prompt, and an .msi opens in msiexec.
        using var process = Process.Start(new ProcessStartInfo(installerPath, arguments ?? "")
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(installerPath)!,
        }) ?? throw new InvalidOperationException("the installer did not start");
        await process.WaitForExitAsync(ct);
        return process.ExitCode;
    }
}
