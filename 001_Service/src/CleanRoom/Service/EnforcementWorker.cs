using Microsoft.Extensions.Hosting;

namespace CleanRoom.Service;

/// <summary>策略执行：拦截应用、浏览器与 hosts 策略、锁屏。</summary>
public sealed class EnforcementWorker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
