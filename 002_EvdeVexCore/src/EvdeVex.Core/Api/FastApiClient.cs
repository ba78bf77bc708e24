using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace EvdeVex.Core.Api;

/// <summary>
/// HTTP client for genesis-fast-api (Brain Portal). Every call goes to one route of
/// <see cref="Routes"/>; bodies are snake_case JSON (see MachineApiTypes.cs). Once
/// <see cref="GetTokenAsync"/> has run, the bearer token is sent with every call to it. A
/// non-success status throws with the status and the portal's message.
/// </summary>
public class FastApiClient
{
    /// <summary>The portal's routes, relative to the base URL.</summary>
    public static class Routes
    {
        /// <summary>
        /// Routes containing {0} are filled by string.Format with an escaped value.
        /// </summary>
        public const string PairingStart = "/pairing/sessions";
        public const string PairingStatus = "/pairing/sessions/{0}";
        public const string OtpIssue = "/machines/otp";
        public const string OtpRedeem = "/machines/otp/redeem";
        public const string Enroll = "/machines/enroll";
        public const string Token = "/auth/token";
        public const string DbConfig = "/releases/db-config";
        public const string RequirementFile = "/requirements/{0}";
        public const string Scope = "/machines/me/scope";
        public const string Prerequisites = "/prerequisites";
        public const string AssignedReleases = "/releases/assigned";
        public const string RelayToken = "/relay/token";
        public const string Heartbeat = "/machines/heartbeat";
        public const string InstalledApps = "/machines/installed-apps";
        public const string WhatsNew = "/whats-new";
        public const string AgentLatest = "/agent/latest";
        public const string SupportMessage = "/support/messages";
        public const string ClaimConnection = "/machines/claim-connection";
        public const string LogCollectors = "/log-collectors/available";
        public const string LogPullUpload = "/log-pulls/{0}/upload";
        public const string SchedulerWorkItem = "/scheduler/runs/{0}";
        public const string SchedulerResult = "/scheduler/runs/{0}/result";
    }

    /// <summary>
    /// Shared by every instance constructed without a client. Its 10-minute timeout covers every
    /// call, downloads included.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    /// <summary>
    /// Set only by GetTokenAsync; this class never clears or refreshes it.
    /// </summary>
    private string? _accessToken;

    public FastApiClient(string baseUrl, HttpClient? http = null)
    {
        // Trailing slashes are dropped so base plus route has a single slash: "…/api/" + "/scope"
        // gives "…/api/scope".
        _baseUrl = baseUrl.TrimEnd('/');
        _http = http ?? SharedHttp;
    }

    public string BaseUrl => _baseUrl;

    public Task<PairingSessionDto> StartPairingAsync(CancellationToken ct = default) =>
        SendAsync<PairingSessionDto>(HttpMethod.Post, Routes.PairingStart, new { }, ct);

    public Task<PairingStatusDto> GetPairingStatusAsync(string sessionId, CancellationToken ct = default) =>
        SendAsync<PairingStatusDto>(HttpMethod.Get, string.Format(Routes.PairingStatus, Uri.EscapeDataString(sessionId)), null, ct);

    public Task<OtpIssueResponseDto> IssueOtpAsync(string genesisUuid, CancellationToken ct = default) =>
        SendAsync<OtpIssueResponseDto>(HttpMethod.Post, Routes.OtpIssue, new Dictionary<string, string> { ["genesis_uuid"] = genesisUuid }, ct);

    public Task<EnrollResponseDto> RedeemOtpAsync(string genesisUuid, string otpCode, string? role, CancellationToken ct = default) =>
        SendAsync<EnrollResponseDto>(HttpMethod.Post, Routes.OtpRedeem, new OtpRedeemRequestDto { GenesisUuid = genesisUuid, OtpCode = otpCode, MachineRole = role }, ct);

    public Task<EnrollResponseDto> EnrollAsync(string enrollmentCode, string genesisUuid, string machineName, string appVersion, MachineInfoSnapshot machineInfo, string? role, CancellationToken ct = default) =>
        SendAsync<EnrollResponseDto>(HttpMethod.Post, Routes.Enroll, new EnrollRequestDto
        {
            EnrollmentCode = enrollmentCode,
            GenesisUuid = genesisUuid,
            MachineName = machineName,
            AppVersion = appVersion,
            MachineRole = role,
            MachineInfo = new MachineInfoDto
            {
                ComputerName = machineInfo.ComputerName,
                LocalHostname = machineInfo.LocalHostname,
                LocalUsername = machineInfo.LocalUsername,
                InternalIp = machineInfo.InternalIp,
                WindowsVersion = machineInfo.WindowsVersion,
                CpuName = machineInfo.CpuName,
                CpuCores = machineInfo.CpuCores,
                TotalRamMb = machineInfo.TotalRamMb,
                LastLoginAt = machineInfo.LastLoginAt?.ToUniversalTime().ToString("o"),
            },
        }, ct);

    /// <summary>Exchanges the stored credential for an access token, sent with every later call.</summary>
    public async Task GetTokenAsync(string credentialId, string clientSecret, CancellationToken ct = default)
    {
        var response = await SendAsync<TokenResponseDto>(HttpMethod.Post, Routes.Token, new TokenRequestDto { CredentialId = credentialId, ClientSecret = clientSecret }, ct);
        // Stored only after a successful call. A refused call throws and keeps any earlier token.
        _accessToken = response.AccessToken;
    }

    /// <summary>The customer's DB config, or null when none is registered.</summary>
    public async Task<DbConnectionDto?> GetDbConfigAsync(CancellationToken ct = default)
    {
        try
        {
            return await SendAsync<DbConnectionDto?>(HttpMethod.Get, Routes.DbConfig, null, ct);
        }
        catch (FastApiException ex) when (ex.StatusCode == 404)
        {
            return null;
        }
    }

    public Task<RequirementFileDto> GetRequirementFileAsync(string key, CancellationToken ct = default) =>
        SendAsync<RequirementFileDto>(HttpMethod.Get, string.Format(Routes.RequirementFile, Uri.EscapeDataString(key)), null, ct);

    public Task<ScopeDto> GetScopeAsync(CancellationToken ct = default) =>
        SendAsync<ScopeDto>(HttpMethod.Get, Routes.Scope, null, ct);

    public Task<List<PrerequisiteDto>> GetPrerequisitesAsync(CancellationToken ct = default) =>
        SendAsync<List<PrerequisiteDto>>(HttpMethod.Get, Routes.Prerequisites, null, ct);

    public Task<List<AssignedReleaseDto>> GetAssignedReleasesAsync(CancellationToken ct = default) =>
        SendAsync<List<AssignedReleaseDto>>(HttpMethod.Get, Routes.AssignedReleases, null, ct);

    public Task<RelayTokenDto> GetRelayTokenAsync(CancellationToken ct = default) =>
        SendAsync<RelayTokenDto>(HttpMethod.Get, Routes.RelayToken, null, ct);

    public Task SendHeartbeatAsync(HeartbeatRequestDto heartbeat, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, Routes.Heartbeat, heartbeat, ct);

    public Task ReportInstalledAppsAsync(InstalledAppsReportDto report, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, Routes.InstalledApps, report, ct);

    public Task<List<WhatsNewPostDto>> GetWhatsNewPostsAsync(CancellationToken ct = default) =>
        SendAsync<List<WhatsNewPostDto>>(HttpMethod.Get, Routes.WhatsNew, null, ct);

    public Task<AgentVersionDto> GetLatestAgentVersionAsync(CancellationToken ct = default) =>
        SendAsync<AgentVersionDto>(HttpMethod.Get, Routes.AgentLatest, null, ct);

    public Task<SupportMessageResponseDto> SendSupportMessageAsync(string message, CancellationToken ct = default) =>
        SendAsync<SupportMessageResponseDto>(HttpMethod.Post, Routes.SupportMessage, new SupportMessageRequestDto { Message = message, AppVersion = AppVersionInfo.Current }, ct);

    /// <summary>
    /// Downloads a file the portal named by URL (a release, installer, medium or agent zip);
    /// the bearer token goes only with a URL on the portal's own host.
    /// </summary>
    public async Task DownloadFileAsync(string url, string destPath, CancellationToken ct = default)
    {
        // Compares scheme, host and port, and a URL that differs in any of them is sent without
        // the token. Both URLs must be absolute, or the Uri constructor throws.
        using var request = Uri.Compare(new Uri(url), new Uri(_baseUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
            ? NewRequest(HttpMethod.Get, url)
            : new HttpRequestMessage(HttpMethod.Get, url);
        // Only the headers are awaited here; the body is then streamed to disk instead of buffered
        // in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new FastApiException((int)response.StatusCode, $"GET {url} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        // Creates the destination folder; a relative destPath resolves against the current
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath))!);
        using var body = await response.Content.ReadAsStreamAsync();
        // Overwrites any existing file at destPath.
        using var file = File.Create(destPath);
        await body.CopyToAsync(file, 81920, ct);
    }

    public Task ClaimAmqpConnectionAsync(string connectionName, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, Routes.ClaimConnection, new Dictionary<string, string> { ["connection_name"] = connectionName }, ct);

    public Task<List<LogCollectorDto>> GetAvailableCollectorsAsync(CancellationToken ct = default) =>
        SendAsync<List<LogCollectorDto>>(HttpMethod.Get, Routes.LogCollectors, null, ct);

    public async Task<UploadResultDto> UploadLogPullResultAsync(string requestId, string fileName, byte[] content, CancellationToken ct = default)
    {
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", fileName);
        // Multipart skips the JSON path, but NewRequest still attaches the token.
        return await SendContentAsync<UploadResultDto>(HttpMethod.Post, string.Format(Routes.LogPullUpload, Uri.EscapeDataString(requestId)), form, ct);
    }

    public Task<SchedulerWorkItemDto> GetSchedulerWorkItemAsync(string executionRunId, CancellationToken ct = default) =>
        SendAsync<SchedulerWorkItemDto>(HttpMethod.Get, string.Format(Routes.SchedulerWorkItem, Uri.EscapeDataString(executionRunId)), null, ct);

    public Task PostSchedulerResultAsync(string executionRunId, SchedulerExecutionResultDto result, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, string.Format(Routes.SchedulerResult, Uri.EscapeDataString(executionRunId)), result, ct);

    /// <summary>
    /// No naming policy is set, so names go out as declared; the dictionary bodies here spell their
    /// snake_case keys directly. A null body sends no content at all.
    /// </summary>
    private Task<T> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken ct) =>
        SendContentAsync<T>(method, route,
            body is null ? null : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), ct);

    /// <summary>A request carrying the bearer token once <see cref="GetTokenAsync"/> has run.</summary>
    private HttpRequestMessage NewRequest(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        // Before GetTokenAsync, or with an empty token, requests go out without Authorization.
        if (!string.IsNullOrEmpty(_accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        return request;
    }

    private async Task<T> SendContentAsync<T>(HttpMethod method, string route, HttpContent? content, CancellationToken ct)
    {
        using var request = NewRequest(method, _baseUrl + route);
        request.Content = content;
        using var response = await _http.SendAsync(request, ct);
        // Read before the status check so a failure message carries the portal's reply.
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new FastApiException((int)response.StatusCode, $"{method} {route} failed: {(int)response.StatusCode} {response.ReasonPhrase}: {text}");
        if (string.IsNullOrWhiteSpace(text))
            return default!;
        // A JSON literal null also deserializes to null here.
        return JsonSerializer.Deserialize<T>(text)!;
    }
}

/// <summary>A call the portal refused; the message holds the status and the portal's reply.</summary>
public class FastApiException : HttpRequestException
{
    /// <summary>
    /// The numeric HTTP status of the refused call, for example 404.
    /// </summary>
    public int StatusCode { get; }

    public FastApiException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
