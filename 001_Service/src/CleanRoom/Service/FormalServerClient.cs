using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CleanRoom.Core.Models;
using CleanRoom.Core.Services;

namespace CleanRoom.Service;

public sealed record BindingCodeResponse(string Code, int ExpireSeconds);

public sealed record BindingQrCodeResponse(string Content);

public sealed record LoginResponse(string Token);

/// <summary>管理端（正式服务器）HTTP 接口客户端。</summary>
public sealed class FormalServerClient(HttpClient http)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Task<BindingCodeResponse> CreateBindingCodeAsync(AppSettings settings, DeviceIdentity identity, CancellationToken cancellationToken = default) =>
        PostAsync<BindingCodeResponse>(settings, "device/binding-code", identity, true, cancellationToken);

    public Task<BindingQrCodeResponse> GetBindingQrCodeAsync(AppSettings settings, DeviceIdentity identity, CancellationToken cancellationToken = default) =>
        PostAsync<BindingQrCodeResponse>(settings, "device/binding-qrcode", identity, true, cancellationToken);

    public Task<DeviceStatusResponse> BindFamilyAsync(AppSettings settings, string account, string password, CancellationToken cancellationToken = default) =>
        PostAsync<DeviceStatusResponse>(settings, "device/bind-family", new { deviceId = settings.DeviceId, deviceSecret = settings.DeviceSecret, account, password }, true, cancellationToken);

    public Task<LoginResponse> LoginAsync(AppSettings settings, string secret, CancellationToken cancellationToken = default) =>
        PostAsync<LoginResponse>(settings, "device/login", new { deviceId = settings.DeviceId, secret }, true, cancellationToken);

    public Task<DeviceStatusResponse> GetStatusAsync(AppSettings settings, CancellationToken cancellationToken = default) =>
        GetAsync<DeviceStatusResponse>(settings, "device/status", cancellationToken);

    public Task HeartbeatAsync(AppSettings settings, int? battery, CancellationToken cancellationToken = default) =>
        PostAsync<object>(settings, "device/heartbeat", new { battery }, false, cancellationToken);

    public Task UploadScreenshotAsync(AppSettings settings, byte[] png, CancellationToken cancellationToken = default) =>
        SendAsync<object>(settings, HttpMethod.Post, "device/screenshot", new ByteArrayContent(png) { Headers = { ContentType = new MediaTypeHeaderValue("image/png") } }, false, cancellationToken);

    public Task<List<FormalTimePolicy>> GetTimePoliciesAsync(AppSettings settings, CancellationToken cancellationToken = default) =>
        GetAsync<List<FormalTimePolicy>>(settings, "policy/time", cancellationToken);

    public Task<List<FormalLimitedApplication>> GetLimitedAppsAsync(AppSettings settings, CancellationToken cancellationToken = default) =>
        GetAsync<List<FormalLimitedApplication>>(settings, "policy/limited-apps", cancellationToken);

    public Task ReportLimitedUsageAsync(AppSettings settings, IReadOnlyList<LimitAppUseReport> reports, CancellationToken cancellationToken = default) =>
        PostAsync<object>(settings, "policy/limited-apps/usage", reports, false, cancellationToken);

    public Task<FormalSysConfigure> GetSysConfigureAsync(AppSettings settings, CancellationToken cancellationToken = default) =>
        GetAsync<FormalSysConfigure>(settings, "policy/sys-configure", cancellationToken);

    public Task<FormalSysSettings> GetSysSettingsAsync(AppSettings settings, CancellationToken cancellationToken = default) =>
        GetAsync<FormalSysSettings>(settings, "policy/sys-settings", cancellationToken);

    public Task<List<FormalControlledAccessPolicy>> GetControlledAccessAsync(AppSettings settings, CancellationToken cancellationToken = default) =>
        GetAsync<List<FormalControlledAccessPolicy>>(settings, "policy/controlled-access", cancellationToken);

    public Task<FormalKidDatas> GetKidDatasAsync(AppSettings settings, CancellationToken cancellationToken = default) =>
        GetAsync<FormalKidDatas>(settings, "kid/datas", cancellationToken);

    public Task<FormalKidDatas> SwitchFlexibleModeAsync(AppSettings settings, bool enable, bool isStudy, CancellationToken cancellationToken = default) =>
        PostAsync<FormalKidDatas>(settings, "kid/flexible-mode", new { enable, isStudy }, false, cancellationToken);

    public Task FinishElasticTaskAsync(AppSettings settings, int taskType, CancellationToken cancellationToken = default) =>
        PostAsync<object>(settings, "kid/elastic-task/finish", new { taskType }, false, cancellationToken);

    public Task<byte[]> DownloadAsync(string url, CancellationToken cancellationToken = default) =>
        http.GetByteArrayAsync(url, cancellationToken);

    private Task<T> GetAsync<T>(AppSettings settings, string path, CancellationToken cancellationToken) =>
        SendAsync<T>(settings, HttpMethod.Get, path, null, false, cancellationToken);

    private Task<T> PostAsync<T>(AppSettings settings, string path, object body, bool device, CancellationToken cancellationToken) =>
        SendAsync<T>(settings, HttpMethod.Post, path, JsonContent.Create(body, body.GetType(), options: Json), device, cancellationToken);

    private async Task<T> SendAsync<T>(AppSettings settings, HttpMethod method, string path, HttpContent? content, bool device, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, settings.ServerUrl.TrimEnd('/') + "/" + path) { Content = content };
        if (device)
        {
            request.Headers.Add("X-Platform-Secret", DeviceIdentityService.PlatformDeviceSecret);
        }
        else if (!string.IsNullOrEmpty(settings.ServerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ServerToken);
        }

        using var response = await http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(body, null, response.StatusCode);
        }

        return typeof(T) == typeof(object) || body.Length == 0 ? default! : JsonSerializer.Deserialize<T>(body, Json)!;
    }
}
