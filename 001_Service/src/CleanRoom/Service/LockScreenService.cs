using Microsoft.Extensions.Hosting;

namespace CleanRoom.Service;

/// <summary>锁屏遮罩管道服务端。</summary>
public sealed class LockScreenService : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
