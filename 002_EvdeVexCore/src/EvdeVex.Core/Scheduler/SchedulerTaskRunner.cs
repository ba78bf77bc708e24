/*
 * Runs scheduled database tasks when the AMQP client reports a run. Each run fetches its work item
 * from the API, opens a SQL Server connection for the task's section, and executes either a stored
 * procedure or SQL text. Both success and failure are posted back to the API, added to the inbox
 * and raised through TaskCompleted, so every received run ends in a notification. When a task asks
 * for capture, its output becomes JSON, either as parsed FOR JSON text or as a rows array of
 * string values.
 */
using System.Data;
using System.Diagnostics;
using System.Text.Json.Nodes;
using EvdeVex.Core.Api;
using EvdeVex.Core.Comms;
using Microsoft.Data.SqlClient;

namespace EvdeVex.Core.Scheduler;

public class SchedulerTaskRunner
{
    // Scheduler tasks point at a "section" string - the same flat {Section}: {...}
    // connection-string keys resolved through LocalDbConnection. A task with no
    // TargetDbSection runs against this section.
    private const string DefaultConnectionSection = "Local";
    /// <summary>
    /// Raised once per run, after the inbox entry is added, with the same title and body as that
    /// entry.
    /// </summary>
    public event EventHandler<SchedulerTaskCompletedEventArgs>? TaskCompleted;


    private readonly FastApiClient _api;

    public SchedulerTaskRunner(FastApiClient api, AmqpClient amqp)
    {
        _api = api;
        // Runs are started only by this subscription; nothing else in the class begins work.
        amqp.ScheduledTaskRunReceived += OnScheduledTaskRunReceived;
    }

    private async Task OnScheduledTaskRunReceived(ScheduledTaskRunMessageDto msg)
    {
        FileLogger.Log($"SchedulerTaskRunner: execution_run {msg.ExecutionRunId} (binding {msg.TaskBindingId}) received.");

        var stopwatch = Stopwatch.StartNew();
        // Declared outside the try so the catch can still label the notification. It stays null
        // when fetching the work item throws, and NotifyCompletion then falls back to the generic
        // "scheduled task" label.
        SchedulerTaskDto? task = null;
        try
        {
            var workItem = await _api.GetSchedulerWorkItemAsync(msg.ExecutionRunId);
            task = workItem.Task;

            // A null, empty or whitespace section falls back to "Local".
            var dbSection = string.IsNullOrWhiteSpace(task.TargetDbSection) ? DefaultConnectionSection : task.TargetDbSection!;
            var connectionString = LocalDbConnection.GetConnectionString(dbSection);

            using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();

            // Any TargetType other than "stored_proc" is treated as raw SQL text. Both builders
            // throw InvalidOperationException when their target is missing, and the catch reports
            // that as a failed run.
            using var cmd = task.TargetType == "stored_proc"
                ? BuildProcCommand(task, conn)
                : BuildSqlCommand(task, conn);

            JsonNode? rawResultJson = null;
            int rowsAffected;

            // Capture reads result sets through a data reader. ExecuteNonQuery, by contrast, only
            // returns the affected-row count and discards any rows.
            if (task.CaptureResult)
            {
                (rowsAffected, rawResultJson) = await ExecuteWithCaptureAsync(cmd);
            }
            else
            {
                rowsAffected = await cmd.ExecuteNonQueryAsync();
            }

            // Stopped before posting, so the reported duration covers connecting and executing but
            // not the API round trip.
            stopwatch.Stop();
            FileLogger.Log($"SchedulerTaskRunner: execution_run {msg.ExecutionRunId} succeeded against '{dbSection}' ({rowsAffected} row(s), {stopwatch.ElapsedMilliseconds}ms{(rawResultJson != null ? ", result captured" : "")}).");

            await _api.PostSchedulerResultAsync(msg.ExecutionRunId, new SchedulerExecutionResultDto
            {
                Status = "success",
                TargetExecuted = DescribeTarget(task),
                RowsAffected = rowsAffected,
                DurationMs = (int)stopwatch.ElapsedMilliseconds,
                RawResultJson = rawResultJson
            });
            NotifyCompletion(msg, task, success: true, rowsAffected, (int)stopwatch.ElapsedMilliseconds, errorMessage: null);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            FileLogger.Log($"SchedulerTaskRunner: execution_run {msg.ExecutionRunId} FAILED: {ex.Message}");

            // Posting the failure is guarded so that an unreachable API still leads to the local
            // notification below, rather than an exception escaping the handler.
            try
            {
                await _api.PostSchedulerResultAsync(msg.ExecutionRunId, new SchedulerExecutionResultDto
                {
                    Status = "failed",
                    ErrorMessage = ex.Message,
                    DurationMs = (int)stopwatch.ElapsedMilliseconds
                });
            }
            catch (Exception postEx)
            {
                FileLogger.Log($"SchedulerTaskRunner: also failed to post failure result for {msg.ExecutionRunId}: {postEx.Message}");
            }

            // Failed tasks raise the same popup + inbox entry as successes so a broken
            // task is never a silent failure.
            NotifyCompletion(msg, task, success: false, rowsAffected: null, (int)stopwatch.ElapsedMilliseconds, ex.Message);
        }
    }

    private void NotifyCompletion(ScheduledTaskRunMessageDto msg, SchedulerTaskDto? task, bool success, int? rowsAffected, int durationMs, string? errorMessage)
    {
        var label = task != null ? DescribeTarget(task) : "scheduled task";
        var title = success ? "Scheduled task completed" : "Scheduled task failed";
        // For example, a successful run of dbo.Nightly touching 12 rows in 340ms reads
        // "dbo.Nightly — 12 row(s), 340ms."; a null count prints as 0.
        var body = success
            ? $"{label} — {rowsAffected ?? 0} row(s), {durationMs}ms."
            : $"{label} — {errorMessage ?? "unknown error"}";

        InboxStore.Add(new InboxItem
        {
            NotificationId = msg.ExecutionRunId,
            Title = title,
            Body = body,
            Type = "SchedulerTask",
            ReceivedAt = DateTimeOffset.Now
        });

        TaskCompleted?.Invoke(this, new SchedulerTaskCompletedEventArgs(title, body, success));
    }

    /// <summary>
    /// Returns the affected-row count plus a JsonObject. That object is the parsed JSON from a
    /// single text column, or {"rows":[...]} with one object per row, or null when the command
    /// produced no columns.
    /// </summary>
    private static async Task<(int rowsAffected, JsonNode? rawResultJson)> ExecuteWithCaptureAsync(SqlCommand cmd)
    {
        await using var reader = await cmd.ExecuteReaderAsync();

        // No result set at all - e.g. an INSERT/UPDATE/DELETE with no OUTPUT clause.
        if (reader.FieldCount == 0)
        {
            // Draining the remaining result sets lets RecordsAffected include counts from later
            // statements before it is read; SqlClient reports -1 when only SELECTs ran.
            while (await reader.NextResultAsync()) { }
            return (reader.RecordsAffected, null);
        }

        var columnNames = new string[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
            columnNames[i] = reader.GetName(i);

        var namedRows = new List<Dictionary<string, string?>>();
        // Only worth keeping if the result is a single column of JSON text.
        var singleColumnValues = reader.FieldCount == 1 ? new List<string>() : null;

        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, string?>(reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // DBNull becomes JSON null. Every other value goes through ToString, so numbers
                // and dates arrive as strings formatted in the current culture.
                row[columnNames[i]] = await reader.IsDBNullAsync(i) ? null : reader.GetValue(i).ToString();
            }
            namedRows.Add(row);
            // Null cells add nothing to the concatenated text, since string.Concat treats null as
            // empty.
            singleColumnValues?.Add(row[columnNames[0]]!);
        }

        while (await reader.NextResultAsync()) { }
        var rowsAffected = reader.RecordsAffected;

        // A procedure returning FOR JSON PATH output delivers it as one or more
        // NVARCHAR chunks in a single column. Concatenating and parsing it gives
        // us an object/array to forward as results.raw_result_json verbatim.
        if (singleColumnValues is { Count: > 0 })
        {
            // FOR JSON output longer than one chunk is split across rows, so the pieces are joined
            // in row order before parsing.
            var combined = string.Concat(singleColumnValues);
            var trimmed = combined.TrimStart();
            // Only text starting with { or [ is tried, so a single column of plain values such as
            // names goes straight to the rows shape.
            if (trimmed.Length > 0 && (trimmed[0] == '{' || trimmed[0] == '['))
            {
                try
                {
                    var parsed = JsonNode.Parse(combined);
                    // An array result such as [1,2] is wrapped as {"json":[1,2]}, so the caller
                    // always receives an object.
                    var asObject = parsed is JsonObject obj
                        ? obj
                        : new JsonObject { ["json"] = parsed };
                    return (rowsAffected, asObject);
                }
                catch (System.Text.Json.JsonException)
                {
                    // Single column but not valid JSON - fall through to the plain
                    // rows shape rather than guessing.
                }
            }
        }

        // Otherwise wrap every column/row of whatever the procedure returned - values
        // stay strings since we cannot know SQL types generically.
        var rowsArray = new JsonArray();
        foreach (var row in namedRows)
        {
            var obj = new JsonObject();
            foreach (var (key, value) in row)
                obj[key] = value;
            rowsArray.Add(obj);
        }

        // For example, two rows with columns Id and Name give
        // {"rows":[{"Id":"1","Name":"a"},{"Id":"2","Name":"b"}]}. A single text column with zero
        // rows also ends here, with an empty rows array.
        return (rowsAffected, new JsonObject { ["rows"] = rowsArray });
    }

    // Bracket-quotes a SQL Server identifier, doubling any closing bracket.
    private static string QuoteIdentifier(string identifier)
        => "[" + identifier.Replace("]", "]]") + "]";

    private static SqlCommand BuildProcCommand(SchedulerTaskDto task, SqlConnection conn)
    {
        if (string.IsNullOrEmpty(task.TargetProcName))
            throw new InvalidOperationException("Task has no target_proc_name configured");

        var procSchema = string.IsNullOrEmpty(task.TargetProcSchema) ? "dbo" : task.TargetProcSchema!;

        // For example, a null schema and the name Nightly give "[dbo].[Nightly]". A name like a]b
        // becomes [a]]b], which keeps the bracket inside the identifier.
        return new SqlCommand($"{QuoteIdentifier(procSchema)}.{QuoteIdentifier(task.TargetProcName)}", conn)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = task.TimeoutSeconds
        };
    }

    private static SqlCommand BuildSqlCommand(SchedulerTaskDto task, SqlConnection conn)
    {
        if (string.IsNullOrEmpty(task.TargetSql))
            throw new InvalidOperationException("Task has no target_sql configured");

        // TargetSql runs exactly as given, as command text, with the same TimeoutSeconds used for
        // procedures.
        return new SqlCommand(task.TargetSql, conn)
        {
            CommandTimeout = task.TimeoutSeconds
        };
    }

    /// <summary>
    /// Used both for the posted TargetExecuted field and for the notification label. Raw SQL is
    /// described only as "sql", so its text is never echoed.
    /// </summary>
    private static string DescribeTarget(SchedulerTaskDto task)
        => task.TargetType == "stored_proc"
            ? $"{task.TargetProcSchema ?? "dbo"}.{task.TargetProcName}"
            : "sql";
}

/// <summary>
/// Carries the title and body written to the inbox, plus the outcome flag.
/// </summary>
public class SchedulerTaskCompletedEventArgs : EventArgs
{
    public string Title { get; }
    public string Body { get; }
    public bool Success { get; }

    public SchedulerTaskCompletedEventArgs(string title, string body, bool success)
    {
        Title = title;
        Body = body;
        Success = success;
    }
}
