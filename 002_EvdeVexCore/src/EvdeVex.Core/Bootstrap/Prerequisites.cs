using System.ServiceProcess;

namespace EvdeVex.Core.Bootstrap;

/// <summary>
/// Outcome of one prerequisite item.
/// </summary>
public enum PrerequisiteStatus
{
    Present,
    Missing,
    Installed,
    Failed,
}

public class PrerequisiteItemResult
{
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public required PrerequisiteStatus Status { get; init; }
    public string? Detail { get; init; }
}

public class PrerequisiteResult
{
    public List<string> Log { get; } = new();
    public List<PrerequisiteItemResult> Items { get; } = new();
    /// <summary>
    /// Only Failed counts against success. Missing items and an empty Items list both leave this
    /// true.
    /// </summary>
    public bool AllSucceeded => Items.All(i => i.Status != PrerequisiteStatus.Failed);
}

/// <summary>
/// Raised when one or more prerequisite items end in
/// <see cref="PrerequisiteStatus.Failed"/>, carrying the per-item outcomes
/// for callers that want richer diagnostics than the message itself.
/// </summary>
public class PrerequisiteInstallException : Exception
{
    /// <summary>
    /// This is the list given to the constructor, and BuildMessage formats every entry in it.
    /// </summary>
    public IReadOnlyList<PrerequisiteItemResult> Failures { get; }

    public PrerequisiteInstallException(IReadOnlyList<PrerequisiteItemResult> failures)
        : base(BuildMessage(failures))
    {
        Failures = failures;
    }

    private static string BuildMessage(IReadOnlyList<PrerequisiteItemResult> failures) =>
        "Failed to install " + failures.Count + " prerequisite(s):\n"
        + string.Join("\n", failures.Select(f => "  - " + f.DisplayName + ": " + f.Detail));
}
