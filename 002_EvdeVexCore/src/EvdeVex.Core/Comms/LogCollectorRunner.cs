using System.Data;
using System.IO;
using EvdeVex.Core.Api;
using Microsoft.Data.SqlClient;

namespace EvdeVex.Core.Comms;

/// <summary>
/// Handles a log pull request from the server by collecting the named log
/// locally and uploading its result.
/// <para>Two kinds of collector:</para>
/// <list type="bullet">
///   <item>File log: read the file at the collector's configured
///   <c>PathPattern</c> and upload it as-is.</item>
///   <item>DB query log: connect directly to the configured local SQL
///   Server database (via <c>LocalDbConnection</c>), run the stored query,
///   render the rows as CSV, and upload that.</item>
/// </list>
/// </summary>
public class LogCollectorRunner
{
    private readonly FastApiClient _api;
    private readonly AmqpClient _amqp;
    private List<LogCollectorDto> _availableCollectors = new();

    public LogCollectorRunner(FastApiClient api, AmqpClient amqp)
    {
        _api = api;
        _amqp = amqp;
        amqp.LogPullRequestReceived += OnLogPullRequestReceived;
    }

    /// <summary>
    /// Pulls the server-side catalog of collectors available to this
    /// machine and keeps it for incoming pull requests.
    /// </summary>
    public async Task RefreshAvailableCollectorsAsync()
    {
        try
        {
            _availableCollectors = await _api.GetAvailableCollectorsAsync();
            FileLogger.Log($"LogCollectorRunner: {_availableCollectors.Count} collector(s) activated for this machine.");
        }
        catch (Exception ex)
        {
            FileLogger.Log("LogCollectorRunner: failed to refresh collector whitelist: " + ex.Message);
        }
    }

    private async Task OnLogPullRequestReceived(LogPullRequestEnvelope envelope)
    {
        var msg = envelope.Message;
        FileLogger.Log($"LogCollectorRunner: pull request {msg.RequestId} for collector {msg.CollectorId}");
        var collector = _availableCollectors.FirstOrDefault(c => c.Id == msg.CollectorId);
        if (collector == null)
        {
            Reply(envelope, new ReplyPayload { Status = "error", Error = "Collector not activated on this machine" });
            return;
        }

        try
        {
            var (content, fileName) = collector.CollectorType == "File"
                ? CollectFile(collector)
                : CollectDbQuery(collector);
            var result = await _api.UploadLogPullResultAsync(msg.RequestId, fileName, content);
            Reply(envelope, new ReplyPayload { Status = "ok", FileUrl = result.FileUrl });
        }
        catch (Exception ex)
        {
            FileLogger.Log($"LogCollectorRunner: collection failed: {ex.Message}");
            Reply(envelope, new ReplyPayload { Status = "error", Error = ex.Message });
        }
    }

    /// <summary>
    /// Allowed roots for <see cref="CollectFile"/> -- a <c>PathPattern</c>
    /// that resolves outside these directories is rejected outright rather
    /// than uploaded.
    /// </summary>
    private static readonly string[] AllowedFileRoots =
    {
        Path.GetFullPath(GenesisPaths.UserBaseDir),
        Path.GetFullPath(GenesisPaths.BaseDir),
    };

    private (byte[] content, string fileName) CollectFile(LogCollectorDto collector)
    {
        var path = collector.PathPattern;
        if (string.IsNullOrEmpty(path))
        {
            throw new InvalidOperationException("Collector has no path configured");
        }
        var fullPath = Path.GetFullPath(path);
        if (!AllowedFileRoots.Any(root => fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                $"Collector path '{path}' is outside the allowed EvdeVex directories -- refusing to read it.");
        }
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"File not found: {fullPath}");
        }
        return (File.ReadAllBytes(fullPath), Path.GetFileName(fullPath));
    }

    private (byte[] content, string fileName) CollectDbQuery(LogCollectorDto collector)
    {
        if (string.IsNullOrEmpty(collector.QueryTemplate))
        {
            throw new InvalidOperationException("Collector has no query configured");
        }
        if (string.IsNullOrEmpty(collector.TargetDb))
        {
            throw new InvalidOperationException("Collector has no target DB configured");
        }
        // Connect directly to the local SQL Server database; the resulting
        // CSV is uploaded the same way as a file log.
        var connectionString = LocalDbConnection.GetConnectionString(collector.TargetDb);
        var sb = new System.Text.StringBuilder();
        using (var conn = new SqlConnection(connectionString))
        {
            conn.Open();
            using var cmd = new SqlCommand(collector.QueryTemplate, conn) { CommandTimeout = 30 };
            using var reader = cmd.ExecuteReader();
            var headers = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName);
            sb.AppendLine(string.Join(",", headers.Select(CsvField)));
            while (reader.Read())
            {
                var values = Enumerable.Range(0, reader.FieldCount).Select(i =>
                    reader.IsDBNull(i) ? "" : (reader.GetValue(i)?.ToString() ?? ""));
                sb.AppendLine(string.Join(",", values.Select(CsvField)));
            }
            var fileName = $"{collector.Name.Replace(' ', '_')}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.csv";
            return (System.Text.Encoding.UTF8.GetBytes(sb.ToString()), fileName);
        }
    }

    /// <summary>
    /// Deliberately minimal CSV quoting: quote a value only when it
    /// contains a character that would otherwise break the column
    /// structure, escaping any embedded quote by doubling it.
    /// </summary>
    private static string CsvField(string value)
    {
        if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            return value;
        }
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private void Reply(LogPullRequestEnvelope envelope, ReplyPayload payload)
    {
        if (string.IsNullOrEmpty(envelope.ReplyTo) || string.IsNullOrEmpty(envelope.CorrelationId))
        {
            FileLogger.Log("LogCollectorRunner: request had no reply-to/correlation-id, dropping reply.");
            return;
        }
        _amqp.Reply(envelope.ReplyTo, envelope.CorrelationId, payload);
    }
}
