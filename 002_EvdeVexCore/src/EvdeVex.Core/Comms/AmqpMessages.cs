using System.Text.Json.Serialization;

namespace EvdeVex.Core.Comms;

/// <summary>
/// Messages the backend publishes to <c>genesis.exchange</c>. Property names match the
/// snake_case wire format via JsonPropertyName; <see cref="MessageEnvelope"/> reads only
/// the kind, so <see cref="AmqpClient"/> knows which one to parse.
/// </summary>
public class MessageEnvelope
{
    [JsonPropertyName("kind")] public string? Kind { get; set; }
}

public class NotificationMessageDto
{
    [JsonPropertyName("notification_id")] public string NotificationId { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("link")] public string? Link { get; set; }
}

public class LogPullRequestMessageDto
{
    [JsonPropertyName("request_id")] public string RequestId { get; set; } = "";
    [JsonPropertyName("collector_id")] public string CollectorId { get; set; } = "";
}

/// <summary>A log pull request with the reply-to / correlation-id properties its reply needs.</summary>
public class LogPullRequestEnvelope
{
    public LogPullRequestMessageDto Message { get; init; } = new();
    public string? ReplyTo { get; init; }
    public string? CorrelationId { get; init; }
}

public class ScheduledTaskRunMessageDto
{
    [JsonPropertyName("execution_run_id")] public string ExecutionRunId { get; set; } = "";
    [JsonPropertyName("task_binding_id")] public string? TaskBindingId { get; set; }
}

public class ForceFreshDownloadMessageDto
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("request_id")] public string? RequestId { get; set; }
}

public class GuiTestRunMessageDto
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("job_id")] public string JobId { get; set; } = "";
}
