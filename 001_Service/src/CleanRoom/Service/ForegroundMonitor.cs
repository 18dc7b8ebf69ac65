using Microsoft.Extensions.Hosting;

namespace CleanRoom.Service;

/// <summary>统计前台应用使用时长。</summary>
public sealed class ForegroundMonitor : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
