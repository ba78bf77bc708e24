namespace EvdeVex.Core.Releases;

/// <summary>
/// The recorded outcome of an update run.
/// </summary>
public class UpdateResultEntry
{
    /// <summary>Update outcome; "unknown" when nothing has been recorded.</summary>
    public string Result { get; set; } = "unknown";

    /// <summary>
    /// Error text of the recorded outcome, or null when there is none.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>Timestamp of when the outcome was recorded, or null.</summary>
    public string? At { get; set; }
}
