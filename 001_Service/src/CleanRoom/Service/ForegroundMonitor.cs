using System.Diagnostics;
using CleanRoom.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CleanRoom.Service;

/// <summary>接收会话代理上报的前台进程，按包名累计当天前台使用秒数。</summary>
public sealed class ForegroundMonitor(ILogger<ForegroundMonitor> logger, JsonSettingsStore store, LimitedUsageStore usage) : BackgroundService
{
    internal const string PipeName = "CleanRoom.Foreground";
    private const double MaxSecondsPerLine = 5;
    private static readonly TimeSpan LaunchInterval = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await using var pipe = NamedPipeServer.CreatePipe(PipeName);
            var connection = pipe.WaitForConnectionAsync(stoppingToken);
            while (!connection.IsCompleted)
            {
                LaunchAgent();
                await Task.WhenAny(connection, Task.Delay(LaunchInterval, stoppingToken));
            }

            try
            {
                await connection;
                await ReadAsync(pipe, stoppingToken);
            }
            catch (IOException ex)
            {
                logger.LogDebug(ex, "前台代理连接中断");
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream);
        var last = DateTimeOffset.UtcNow;
        var pending = 0.0;
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            var now = DateTimeOffset.UtcNow;
            // A line that arrives late (agent stalled, machine asleep) counts at most five seconds;
            // fractions carry over to the next line.
            pending += Math.Min(MaxSecondsPerLine, (now - last).TotalSeconds);
            last = now;
            var seconds = (long)pending;
            pending -= seconds;
            if (seconds > 0 && int.TryParse(line, out var processId) && processId > 0)
            {
                await RecordAsync(processId, seconds, cancellationToken);
            }
        }
    }

    private async Task RecordAsync(int processId, long seconds, CancellationToken cancellationToken)
    {
        string name;
        try
        {
            using var process = Process.GetProcessById(processId);
            name = process.ProcessName;
        }
        catch (ArgumentException)
        {
            return;
        }

        var settings = await store.LoadAsync(JsonSettingsStore.SettingsPath, cancellationToken);
        var limited = settings.LimitedApplications.FirstOrDefault(app => app.WindowsProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase));
        usage.Add(limited?.PackageName ?? WindowsAppCatalog.GetAndroidPackageName(name), seconds);
    }

    private void LaunchAgent()
    {
        var sessionId = SessionLauncher.GetActiveSessions().FirstOrDefault();
        if (sessionId > 0 && SessionLauncher.LaunchProcessInSession(sessionId, Environment.ProcessPath!, "--session-agent") == 0)
        {
            logger.LogWarning("前台代理拉起失败：session={SessionId}", sessionId);
        }
    }
}
