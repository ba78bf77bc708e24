namespace EvdeVex.Core;

/// <summary>
/// Rarely-changing machine metadata: names, address, OS, CPU, memory and last login.
/// </summary>
public class MachineInfoSnapshot
{
    /// <summary>
    /// Every property is nullable and starts null, so any of them may be unset.
    /// </summary>
    public string? ComputerName { get; set; }
    public string? LocalHostname { get; set; }
    public string? LocalUsername { get; set; }
    public string? InternalIp { get; set; }
    public string? WindowsVersion { get; set; }
    public string? CpuName { get; set; }
    public int? CpuCores { get; set; }
    public int? TotalRamMb { get; set; }
    public DateTime? LastLoginAt { get; set; }
}
