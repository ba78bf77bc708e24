using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeVex.Core.Comms;

/// <summary>
/// C# mirror of the backend's <c>ReplyPayload</c> model. The explicit
/// <see cref="JsonPropertyNameAttribute"/>s keep the wire format stable regardless of the
/// C# property names.
/// </summary>
public class ReplyPayload
{
    /// <summary>
    /// These names must match the backend model; the C# property names can change freely, but
    /// changing a JSON name breaks the wire format.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    /// <summary>
    /// Download URL of the file the reply refers to, when there is one.
    /// </summary>
    [JsonPropertyName("file_url")]
    public string? FileUrl { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
