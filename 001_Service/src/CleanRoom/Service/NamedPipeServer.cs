using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using CleanRoom.Core.Models;
using CleanRoom.Core.Protocols;
using CleanRoom.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CleanRoom.Service;

/// <summary>本地控制管道服务端：桌面程序的每个请求一行进、一行出。</summary>
public sealed class NamedPipeServer(
    ILogger<NamedPipeServer> logger,
    JsonSettingsStore store,
    PasswordHasher hasher,
    AuditLogger audit,
    DeviceIdentityService identities,
    FormalServerClient server,
    TimePlanEvaluator planEvaluator,
    LimitedUsageStore usage) : BackgroundService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string[] SecretFields =
        [nameof(AppSettings.PasswordHash), nameof(AppSettings.PasswordSalt), nameof(AppSettings.DeviceSecret), nameof(AppSettings.ServerToken), nameof(AppSettings.ManualLoginSecret)];
    private readonly PipeJsonCodec _codec = new();

    /// <summary>The service runs as SYSTEM and the window as the user, so authenticated users may read and write.</summary>
    internal static NamedPipeServerStream CreatePipe(string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var pipeName = (await store.LoadAsync(JsonSettingsStore.SettingsPath, stoppingToken)).PipeName;
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = CreatePipe(pipeName);
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }

            _ = Task.Run(() => ServeAsync(pipe, stoppingToken), stoppingToken);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line is null)
                {
                    return;
                }

                var request = _codec.DeserializeRequest(line);
                PipeResponse response;
                try
                {
                    var answer = await HandleAsync(request.Command, request.Payload, cancellationToken);
                    response = new PipeResponse(request.RequestId, true, answer is null ? null : JsonSerializer.Serialize(answer, Json), null);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    response = new PipeResponse(request.RequestId, false, null, ex.Message);
                }

                await pipe.WriteAsync(Encoding.UTF8.GetBytes(_codec.SerializeResponse(response) + "\n"), cancellationToken);
                await pipe.FlushAsync(cancellationToken);
                if (OperatingSystem.IsWindows())
                {
                    pipe.WaitForPipeDrain();
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or OperationCanceledException)
            {
                logger.LogDebug(ex, "管道请求处理中断");
            }
        }
    }

    private async Task<object?> HandleAsync(PipeCommand command, string? payload, CancellationToken cancellationToken)
    {
        var path = JsonSettingsStore.SettingsPath;
        var settings = await store.LoadAsync(path, cancellationToken);
        switch (command)
        {
            case PipeCommand.GetSettings:
                foreach (var field in SecretFields)
                {
                    typeof(AppSettings).GetProperty(field)!.SetValue(settings, string.Empty);
                }

                return settings;
            case PipeCommand.SaveSettings:
                var save = Read<SaveSettingsPayload>(payload);
                await store.UpdateAsync(path, current =>
                {
                    CheckPassword(current, save.Password);
                    foreach (var property in typeof(AppSettings).GetProperties().Where(property => property.CanWrite && !SecretFields.Contains(property.Name)))
                    {
                        property.SetValue(current, property.GetValue(save.Settings));
                    }
                }, cancellationToken);
                await WriteAuditAsync("save_settings", cancellationToken);
                return null;
            case PipeCommand.CreateBindingCode:
                var create = Read<CreateBindingCodePayload>(payload);
                settings = await store.UpdateAsync(path, current =>
                {
                    CheckPassword(current, create.Password);
                    current.ServerUrl = string.IsNullOrWhiteSpace(create.ServerUrl) ? current.ServerUrl : create.ServerUrl.Trim();
                }, cancellationToken);
                return await server.CreateBindingCodeAsync(settings, identities.LoadOrCreate(settings.DataDirectory), cancellationToken);
            case PipeCommand.GetBindingQrCode:
                var serverUrl = payload is null ? null : Read<GetBindingQrCodePayload>(payload).ServerUrl;
                if (!string.IsNullOrWhiteSpace(serverUrl))
                {
                    settings = await store.UpdateAsync(path, current => current.ServerUrl = serverUrl.Trim(), cancellationToken);
                }

                return await server.GetBindingQrCodeAsync(settings, identities.LoadOrCreate(settings.DataDirectory), cancellationToken);
            case PipeCommand.BindFamilyAccount:
                var bind = Read<BindFamilyAccountPayload>(payload);
                var status = await server.BindFamilyAsync(settings, bind.Account, bind.Password, cancellationToken);
                settings = await store.UpdateAsync(path, current => PolicySyncWorker.ApplyStatus(current, status), cancellationToken);
                await WriteAuditAsync("bind_family_account", cancellationToken);
                return DescribeStatus(settings);
            case PipeCommand.GetAuditEntries:
                return await audit.ReadRecentAsync(payload is null ? 200 : Read<int>(payload), cancellationToken);
            case PipeCommand.GetServiceStatus:
                return DescribeStatus(settings);
            case PipeCommand.TestDeviceLogin:
                var secret = Read<TestDeviceLoginPayload>(payload).Secret;
                var login = await server.LoginAsync(settings, secret, cancellationToken);
                await store.UpdateAsync(path, current =>
                {
                    current.ManualLoginSecret = secret;
                    current.ServerToken = login.Token;
                }, cancellationToken);
                return null;
            case PipeCommand.ClearLoginSecret:
                await store.UpdateAsync(path, current =>
                {
                    current.ManualLoginSecret = string.Empty;
                    current.ServerToken = string.Empty;
                }, cancellationToken);
                return null;
            case PipeCommand.GetLoginInfo:
                return new
                {
                    deviceId = settings.DeviceId,
                    serverDeviceId = settings.ServerDeviceId,
                    serverUrl = settings.ServerUrl,
                    hasManualSecret = !string.IsNullOrWhiteSpace(settings.ManualLoginSecret),
                    loggedIn = !string.IsNullOrEmpty(settings.ServerToken)
                };
            case PipeCommand.ActivateProtection:
                await store.UpdateAsync(path, current => current.ProtectionEnabled = true, cancellationToken);
                await WriteAuditAsync("activate_protection", cancellationToken);
                return null;
            case PipeCommand.GetAppPolicyOverview:
                return AppPolicyOverviewBuilder.Build(
                    settings,
                    planEvaluator.GetActivePlan(settings.TimePlans, DateTimeOffset.Now),
                    WindowsAppCatalog.CollectInstalledApps(),
                    usage.GetSeconds);
            case PipeCommand.GetElasticTasks:
                return await DescribeElasticTasksAsync(settings, cancellationToken);
            case PipeCommand.FinishElasticTask:
                return await FinishElasticTasksAsync(settings, cancellationToken);
            case PipeCommand.SwitchFlexibleMode:
                var mode = Read<SwitchFlexibleModePayload>(payload);
                await server.SwitchFlexibleModeAsync(settings, mode.Enable, mode.IsStudy, cancellationToken);
                await store.UpdateAsync(path, current =>
                {
                    current.FlexiblePlayOpened = mode.Enable;
                    current.FlexiblePlayUpdatedUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                }, cancellationToken);
                return null;
            case PipeCommand.GetStudyWebUrl:
                return new { kidId = settings.KidId, memberId = settings.MemberId, url = StudyCopilot.BuildTasksUrl(settings.MemberId, settings.ServerToken) };
            default:
                throw new NotSupportedException($"不支持的命令：{command}");
        }
    }

    /// <summary>While no admin password is set, the first non-empty one given becomes it.</summary>
    private void CheckPassword(AppSettings settings, string? password)
    {
        if (string.IsNullOrEmpty(settings.PasswordHash))
        {
            if (!string.IsNullOrEmpty(password))
            {
                (settings.PasswordHash, settings.PasswordSalt) = hasher.Hash(password);
            }

            return;
        }

        if (!hasher.Verify(password ?? string.Empty, settings.PasswordHash, settings.PasswordSalt))
        {
            throw new UnauthorizedAccessException("管理密码错误");
        }
    }

    private static object DescribeStatus(AppSettings settings) => new
    {
        version = typeof(NamedPipeServer).Assembly.GetName().Version?.ToString() ?? "unknown",
        bindingState = settings.BindingState,
        protectionEnabled = settings.ProtectionEnabled,
        enforcing = settings.ProtectionEnabled && settings.BindingState == BindingState.Bound,
        deviceId = settings.DeviceId,
        serverDeviceId = settings.ServerDeviceId,
        kidName = settings.KidName,
        schoolName = settings.SchoolName,
        gradeName = settings.GradeName,
        className = settings.ClassName,
        lastPolicyFetchTime = settings.LastPolicyFetchTime,
        lastOnlineUnixSeconds = settings.LastOnlineUnixSeconds,
        lockScreenStatus = settings.LockScreenStatus,
        flexiblePlayOpened = settings.FlexiblePlayOpened
    };

    private async Task<object> DescribeElasticTasksAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        FormalPolicyEntityInfo? info = null;
        string? tasksError = null;
        try
        {
            info = (await server.GetKidDatasAsync(settings, cancellationToken)).PolicyEntityInfo;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            tasksError = ex.Message;
        }

        return new
        {
            policyType = info?.PolicyType ?? 0,
            playOpened = settings.FlexiblePlayOpened,
            playOpenedFromServer = info?.PlayOpened ?? false,
            playUpdatedUnixSeconds = settings.FlexiblePlayUpdatedUnixSeconds,
            playtimeLimit = info?.PlaytimeLimit ?? 0,
            rewardDuration = info?.RewardDuration ?? 0,
            useTime = info?.UseTime ?? 0,
            supportedTypes = ElasticTaskTypes.Supported,
            familyPlaytimePolicyType = info?.FamilyPlaytimePolicyType ?? 0,
            hasPolicyData = info is not null,
            hasTaskConf = info?.ElasticTaskConfRespVos is not null,
            beginTime = info?.BeginTime ?? string.Empty,
            endTime = info?.EndTime ?? string.Empty,
            tasksError,
            tasks = (info?.ElasticTaskConfRespVos ?? [])
                .Where(task => ElasticTaskTypes.IsSupported(task.TaskType))
                .Select(task => new
                {
                    type = task.TaskType,
                    name = ElasticTaskTypes.Describe(task.TaskType),
                    isFinishLabel = ElasticTaskTypes.DescribeFinish(task.IsFinish),
                    isFinish = task.IsFinish,
                    rewardDuration = task.RewardDuration
                })
        };
    }

    private async Task<object> FinishElasticTasksAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var claimed = settings.ElasticRewardClaimedDate == today ? settings.ElasticRewardClaimedTypes : [];
        var tasks = (await server.GetKidDatasAsync(settings, cancellationToken)).PolicyEntityInfo?.ElasticTaskConfRespVos ?? [];
        var claimable = tasks
            .Where(task => task.IsFinish == 1 && ElasticTaskTypes.IsSupported(task.TaskType) && !claimed.Contains(task.TaskType))
            .ToList();
        if (claimable.Count == 0)
        {
            throw new InvalidOperationException("暂无可领取的奖励");
        }

        foreach (var task in claimable)
        {
            await server.FinishElasticTaskAsync(settings, task.TaskType, cancellationToken);
            await store.UpdateAsync(JsonSettingsStore.SettingsPath, current =>
            {
                if (current.ElasticRewardClaimedDate != today)
                {
                    current.ElasticRewardClaimedDate = today;
                    current.ElasticRewardClaimedTypes = [];
                }

                current.ElasticRewardClaimedTypes.Add(task.TaskType);
            }, cancellationToken);
        }

        return new { claimedTypes = claimable.Select(task => task.TaskType), rewardSeconds = claimable.Sum(task => (long)task.RewardDuration) };
    }

    private Task WriteAuditAsync(string action, CancellationToken cancellationToken) =>
        audit.WriteAsync(new AuditEntry(DateTimeOffset.Now, "manager", action, "settings", string.Empty), cancellationToken);

    private static T Read<T>(string? payload) =>
        JsonSerializer.Deserialize<T>(payload ?? "null", Json) ?? throw new InvalidDataException("缺少请求内容");
}
