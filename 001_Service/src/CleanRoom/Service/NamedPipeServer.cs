using Microsoft.Extensions.Hosting;

namespace CleanRoom.Service;

/// <summary>本地控制管道服务端。</summary>
public sealed class NamedPipeServer : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
