// Stand-in for Brain Portal / genesis-fast-api: the state it keeps in <data>/portal.json.
using System.Text.Json;
using EvdeVex.Core.Api;

namespace BrainPortal;

/// <summary>
/// portal.json: what the portal's users set up for one customer (enrollment codes, DB config,
/// scope, log collectors, scheduler runs) and the machines enrolled so far. Read on every call,
/// so hand edits apply at once; written back whole when a call changes it.
/// </summary>
public class PortalConfig
{
    public ScopeConfig Scope { get; set; } = new();
    public DbConnectionDto? DbConfig { get; set; }
    public List<EnrollmentCode> EnrollmentCodes { get; set; } = new();
    public List<LogCollectorDto> LogCollectors { get; set; } = new();
    public List<SchedulerWorkItemDto> SchedulerTasks { get; set; } = new();
    public List<Machine> Machines { get; set; } = new();
}

/// <summary>The customer, company and branch every machine here belongs to.</summary>
public class ScopeConfig
{
    public string GenesisCustomerId { get; set; } = "";
    public string Co { get; set; } = "";
    public string Branch { get; set; } = "";
}

/// <summary>A one-time enrollment code; UsedBy is the machine that redeemed it.</summary>
public class EnrollmentCode
{
    public string Code { get; set; } = "";
    public string? UsedBy { get; set; }
}

/// <summary>An enrolled machine with its credential, current access token and pending OTP.</summary>
public class Machine
{
    public string GenesisUuid { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string? MachineRole { get; set; }
    public string? AppVersion { get; set; }
    public string? InternalIp { get; set; }
    public string CredentialId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    /// <summary>Tokens issued since the last credential: each stays valid, as the portal's signed tokens do.</summary>
    public List<string> AccessTokens { get; set; } = new();
    public string? OtpCode { get; set; }
    public DateTimeOffset? OtpExpiresAt { get; set; }
}

/// <summary>Reads and writes portal.json under one lock.</summary>
public class PortalStore
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private readonly string _path;
    private readonly object _lock = new();

    public PortalStore(string dataDir)
    {
        _path = Path.Combine(dataDir, "portal.json");
        if (!File.Exists(_path))
            Update(_ => 0);
    }

    public T Read<T>(Func<PortalConfig, T> read)
    {
        lock (_lock)
            return read(Load());
    }

    public T Update<T>(Func<PortalConfig, T> change)
    {
        lock (_lock)
        {
            var config = Load();
            var result = change(config);
            File.WriteAllText(_path, JsonSerializer.Serialize(config, Json));
            return result;
        }
    }

    private PortalConfig Load() =>
        File.Exists(_path) ? JsonSerializer.Deserialize<PortalConfig>(File.ReadAllText(_path), Json) ?? new() : new();
}
