/*
 * Defines the JSON shapes this program sends to and receives from its API: machine details and
 * heartbeats, installed-app reports, OTP and token exchanges, relay and database connection
 * settings, GUI test jobs, scheduled work items, and replies to uploads and support messages. Each
 * property is tied to its snake_case wire name by JsonPropertyName, so renaming a C# property
 * leaves the wire format unchanged, but editing an attribute string changes it. A property with an
 * initializer keeps that value when its field is missing from incoming JSON, and a nullable one
 * stays null. This lets callers tell a field that was not sent from a real zero or empty value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

using EvdeVex.Core.Releases;
namespace EvdeVex.Core.Api;

/// <summary>
/// API request/response DTOs. Property names match the API's snake_case wire formats via
/// JsonPropertyName.
/// </summary>

public class MachineInfoDto
{
	[JsonPropertyName("computer_name")] public string? ComputerName { get; set; }
	[JsonPropertyName("local_hostname")] public string? LocalHostname { get; set; }
	[JsonPropertyName("local_username")] public string? LocalUsername { get; set; }
	[JsonPropertyName("internal_ip")] public string? InternalIp { get; set; }
	[JsonPropertyName("windows_version")] public string? WindowsVersion { get; set; }
	[JsonPropertyName("cpu_name")] public string? CpuName { get; set; }
	/// <summary>
	/// CpuCores and TotalRamMb are nullable, so a value that was not reported reads as null instead
	/// of 0.
	/// </summary>
	[JsonPropertyName("cpu_cores")] public int? CpuCores { get; set; }
	[JsonPropertyName("total_ram_mb")] public int? TotalRamMb { get; set; }

	/// <summary>Time the current/latest interactive session on this PC started.</summary>
	[JsonPropertyName("last_login_at")] public string? LastLoginAt { get; set; }
}

public class HeartbeatRequestDto
{
	[JsonPropertyName("app_version")] public string? AppVersion { get; set; }

	/// <summary>Fingerprint of the installed apps as this machine sees it.</summary>
	[JsonPropertyName("apps_fingerprint")] public string? AppsFingerprint { get; set; }
}

public class InstalledAppsReportDto
{
	/// <summary>
	/// InstalledApp comes from the Releases namespace. Starting with an empty list means a report
	/// built in code, or parsed without "apps", has no null list to guard against.
	/// </summary>
	[JsonPropertyName("apps")] public List<InstalledApp> Apps { get; set; } = new();
}

public class OtpIssueResponseDto
{
	[JsonPropertyName("otp_code")] public string OtpCode { get; set; } = "";
	/// <summary>
	/// ExpiresAt is not nullable. If expires_at is missing, it deserializes as
	/// default(DateTimeOffset) instead of null.
	/// </summary>
	[JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }
}

public class TokenRequestDto
{
	/// <summary>
	/// Because of the required modifier, any object initializer for this type must set both
	/// CredentialId and ClientSecret, or the code will not compile.
	/// </summary>
	[JsonPropertyName("credential_id")] public required string CredentialId { get; set; }
	[JsonPropertyName("client_secret")] public required string ClientSecret { get; set; }
}

/// <summary>
/// Relay connection details; relay_host may be absent.
/// </summary>
public class RelayTokenDto
{
	[JsonPropertyName("relay_host")] public string? RelayHost { get; set; }
	/// <summary>
	/// When relay_token is missing it reads as an empty string, while a missing relay_host stays
	/// null.
	/// </summary>
	[JsonPropertyName("relay_token")] public string RelayToken { get; set; } = "";
}

/// <summary>Database connection settings for the common, till and local databases.</summary>
public class DbConnectionDto
{
	[JsonPropertyName("common_host")] public string? CommonHost { get; set; }
	[JsonPropertyName("common_db_name")] public string? CommonDbName { get; set; }
	[JsonPropertyName("common_user")] public string? CommonUser { get; set; }
	[JsonPropertyName("common_password")] public string? CommonPassword { get; set; }
	/// <summary>
	/// Each OnAzure flag is a string, not a bool, and defaults to "N" when the field is omitted.
	/// TillOnAzure and LocalOnAzure work the same way.
	/// </summary>
	[JsonPropertyName("common_on_azure")] public string CommonOnAzure { get; set; } = "N";
	[JsonPropertyName("till_host")] public string? TillHost { get; set; }
	[JsonPropertyName("till_db_name")] public string? TillDbName { get; set; }
	[JsonPropertyName("till_user")] public string? TillUser { get; set; }
	[JsonPropertyName("till_password")] public string? TillPassword { get; set; }
	[JsonPropertyName("till_on_azure")] public string TillOnAzure { get; set; } = "N";
	[JsonPropertyName("local_host")] public string? LocalHost { get; set; }
	[JsonPropertyName("local_db_name")] public string? LocalDbName { get; set; }
	[JsonPropertyName("local_user")] public string? LocalUser { get; set; }
	[JsonPropertyName("local_password")] public string? LocalPassword { get; set; }
	[JsonPropertyName("local_on_azure")] public string LocalOnAzure { get; set; } = "N";
	/// <summary>
	/// LocalMode falls back to "DeployLocally" when local_mode is missing.
	/// </summary>
	[JsonPropertyName("local_mode")] public string LocalMode { get; set; } = "DeployLocally";
}

public class GuiTestJobDto
{
	[JsonPropertyName("id")] public string Id { get; set; } = "";
	[JsonPropertyName("status")] public string Status { get; set; } = "";
	[JsonPropertyName("target_genesis_uuid")] public string TargetGenesisUuid { get; set; } = "";
	[JsonPropertyName("artifact_filename")] public string ArtifactFilename { get; set; } = "";
	[JsonPropertyName("test_mode")] public string TestMode { get; set; } = "";
	[JsonPropertyName("db_profile")] public string DbProfile { get; set; } = "";
	[JsonPropertyName("focus_area")] public string? FocusArea { get; set; }
	/// <summary>
	/// MaxDurationMinutes and FocusArea are nullable, so a job may carry no duration limit or
	/// focus.
	/// </summary>
	[JsonPropertyName("max_duration_minutes")] public int? MaxDurationMinutes { get; set; }
}

/// <summary>Execution task definition.</summary>
public class SchedulerTaskDto
{
	[JsonPropertyName("id")] public string Id { get; set; } = "";
	[JsonPropertyName("target_type")] public string TargetType { get; set; } = "";
	/// <summary>
	/// All three target fields (schema, proc name, SQL) are nullable, so any of them may be absent
	/// from a task.
	/// </summary>
	[JsonPropertyName("target_proc_schema")] public string? TargetProcSchema { get; set; }
	[JsonPropertyName("target_proc_name")] public string? TargetProcName { get; set; }
	[JsonPropertyName("target_sql")] public string? TargetSql { get; set; }
	[JsonPropertyName("capture_result")] public bool CaptureResult { get; set; }
	/// <summary>
	/// TimeoutSeconds is 300 only when timeout_seconds is omitted. An explicit 0 in the JSON stays
	/// 0.
	/// </summary>
	[JsonPropertyName("timeout_seconds")] public int TimeoutSeconds { get; set; } = 300;
	[JsonPropertyName("target_db_section")] public string? TargetDbSection { get; set; }
}

/// <summary>Assigned work item: the execution run, its origin binding and target machine, and the task to run.</summary>
public class SchedulerWorkItemDto
{
	[JsonPropertyName("execution_run_id")] public string ExecutionRunId { get; set; } = "";
	[JsonPropertyName("task_binding_id")] public string? TaskBindingId { get; set; }
	[JsonPropertyName("target_genesis_uuid")] public string? TargetGenesisUuid { get; set; }
	/// <summary>
	/// An omitted "task" gives an empty SchedulerTaskDto, with Id "", CaptureResult false and
	/// TimeoutSeconds 300.
	/// </summary>
	[JsonPropertyName("task")] public SchedulerTaskDto Task { get; set; } = new();
}

public class UploadResultDto
{
	[JsonPropertyName("file_url")] public string FileUrl { get; set; } = "";
}

public class SupportMessageResponseDto
{
	[JsonPropertyName("message_id")] public string MessageId { get; set; } = "";
}
