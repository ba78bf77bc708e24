namespace EvdeVex.Core;

/// <summary>
/// Local values are required. Null Common and Till values fall back to the Local ones in both the
/// cnf file and the registry, and each OnAzure defaults to "N".
/// </summary>
public class LegacyConfigOptions
{
    public required string LocalHost { get; init; }
    public required string LocalUser { get; init; }
    public required string LocalPswd { get; init; }
    public required string LocalDbName { get; init; }

    // Common and Till sections: when a value is omitted, the matching Local
    // value is used instead.
    public string? CommonHost { get; init; }
    public string? CommonUser { get; init; }
    public string? CommonPswd { get; init; }
    public string? CommonDbName { get; init; }
    public string CommonOnAzure { get; init; } = "N";

    public string? TillHost { get; init; }
    public string? TillUser { get; init; }
    public string? TillPswd { get; init; }
    public string? TillDbName { get; init; }
    public string TillOnAzure { get; init; } = "N";

    public string LocalOnAzure { get; init; } = "N";

    // Null = keep whatever the existing file's Till section already holds
    // (or "" for a new file).
    public string? Company { get; init; }
    public string? Branch { get; init; }
}
