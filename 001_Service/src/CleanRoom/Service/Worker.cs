using CleanRoom.Core.Models;
using CleanRoom.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CleanRoom.Service;

/// <summary>服务主循环：启动时写入设备身份，绑定后每分钟发送心跳。</summary>
public sealed class Worker(
    ILogger<Worker> logger,
    JsonSettingsStore store,
    DeviceIdentityService identities,
    AuditLogger audit,
    FormalServerClient server) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = await store.UpdateAsync(JsonSettingsStore.SettingsPath, current =>
        {
            var identity = identities.LoadOrCreate(current.DataDirectory);
            current.DeviceId = identity.DeviceId;
            current.DeviceSecret = identity.DeviceSecret;
        }, stoppingToken);
        await audit.WriteAsync(new AuditEntry(DateTimeOffset.Now, "service", "service_started", settings.DeviceId, string.Empty), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
            try
            {
                await HeartbeatOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "心跳发送失败");
            }
        }
    }

    internal async Task HeartbeatOnceAsync(CancellationToken cancellationToken)
    {
        var settings = await store.LoadAsync(JsonSettingsStore.SettingsPath, cancellationToken);
        if (settings.BindingState != BindingState.Bound || string.IsNullOrEmpty(settings.ServerToken))
        {
            return;
        }

        int? battery;
        try
        {
            battery = BatteryStatusQuery.GetBatteryPercent();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            battery = null;
        }

        await server.HeartbeatAsync(settings, battery, cancellationToken);
        await store.UpdateAsync(JsonSettingsStore.SettingsPath, current => current.LastOnlineUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), cancellationToken);
    }
}
