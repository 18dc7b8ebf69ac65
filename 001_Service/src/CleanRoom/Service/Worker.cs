using Microsoft.Extensions.Hosting;

namespace CleanRoom.Service;

/// <summary>服务主循环：设备身份与心跳。</summary>
public sealed class Worker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
