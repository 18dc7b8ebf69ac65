using Microsoft.Extensions.Hosting;

namespace CleanRoom.Service;

/// <summary>守护看门狗服务，停止时重新拉起。</summary>
public sealed class WatchdogKeeper : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
