namespace EvdeVex.Core.Security;

/// <summary>
/// Passwords typed on this machine that replace the portal's DB config values.
/// </summary>
public class DbConnectionOverride
{
    public string? CommonPassword { get; set; }
    public string? TillPassword { get; set; }
}
