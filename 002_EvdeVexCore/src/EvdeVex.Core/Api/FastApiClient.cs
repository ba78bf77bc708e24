using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace EvdeVex.Core.Api;

/// <summary>
/// HTTP client for genesis-fast-api (Brain Portal). Every call goes to one route of
/// <see cref="Routes"/>; bodies are snake_case JSON (see MachineApiTypes.cs). Once
/// <see cref="GetTokenAsync"/> has run, the bearer token is sent with every call. A
/// non-success status throws with the status and the portal's message.
/// </summary>
public class FastApiClient
{
    /// <summary>The portal's routes, relative to the base URL.</summary>
    public static class Routes
    {
        public const string ClaimConnection = "/machines/claim-connection";
        public const string LogCollectors = "/log-collectors/available";
        public const string LogPullUpload = "/log-pulls/{0}/upload";
        public const string SchedulerWorkItem = "/scheduler/runs/{0}";
        public const string SchedulerResult = "/scheduler/runs/{0}/result";
    }

    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private string? _accessToken;

    public FastApiClient(string baseUrl, HttpClient? http = null)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = http ?? SharedHttp;
    }

    public string BaseUrl => _baseUrl;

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
        return await SendContentAsync<UploadResultDto>(HttpMethod.Post, string.Format(Routes.LogPullUpload, Uri.EscapeDataString(requestId)), form, ct);
    }

    public Task<SchedulerWorkItemDto> GetSchedulerWorkItemAsync(string executionRunId, CancellationToken ct = default) =>
        SendAsync<SchedulerWorkItemDto>(HttpMethod.Get, string.Format(Routes.SchedulerWorkItem, Uri.EscapeDataString(executionRunId)), null, ct);

    public Task PostSchedulerResultAsync(string executionRunId, SchedulerExecutionResultDto result, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, string.Format(Routes.SchedulerResult, Uri.EscapeDataString(executionRunId)), result, ct);

    private Task<T> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken ct) =>
        SendContentAsync<T>(method, route,
            body is null ? null : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), ct);

    private async Task<T> SendContentAsync<T>(HttpMethod method, string route, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, _baseUrl + route) { Content = content };
        if (!string.IsNullOrEmpty(_accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{method} {route} failed: {(int)response.StatusCode} {response.ReasonPhrase}: {text}");
        if (string.IsNullOrWhiteSpace(text))
            return default!;
        return JsonSerializer.Deserialize<T>(text)!;
    }
}
