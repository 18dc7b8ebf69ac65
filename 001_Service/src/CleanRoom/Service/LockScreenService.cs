using System.Text;
using CleanRoom.Core.Protocols;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CleanRoom.Service;

/// <summary>锁屏遮罩的管道服务端：下发 show / hide，锁定且无遮罩连接时拉起遮罩程序。</summary>
public sealed class LockScreenService(ILogger<LockScreenService> logger) : BackgroundService
{
    private const string OverlayExecutableName = "数育帮学生守护.exe";
    private static readonly TimeSpan LaunchInterval = TimeSpan.FromSeconds(15);
    private readonly object _gate = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private LockScreenMessage? _state;
    private StreamWriter? _overlay;
    private DateTimeOffset _lastLaunch = DateTimeOffset.MinValue;

    public void Apply(LockScreenMessage? state)
    {
        bool changed;
        lock (_gate)
        {
            changed = Describe(_state) != Describe(state);
            _state = state;
        }

        if (changed && _overlay is not null)
        {
            _ = SendAsync(Current(), CancellationToken.None);
        }

        if (state is not null && _overlay is null && DateTimeOffset.UtcNow - _lastLaunch >= LaunchInterval)
        {
            _lastLaunch = DateTimeOffset.UtcNow;
            LaunchOverlay();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await using var pipe = NamedPipeServer.CreatePipe(LockScreenProtocol.PipeName);
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
                using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
                var hello = LockScreenProtocol.Deserialize(await reader.ReadLineAsync(stoppingToken) ?? string.Empty);
                if (hello?.Event != LockScreenProtocol.EventReady)
                {
                    continue;
                }

                _overlay = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
                var alive = await SendAsync(Current(), stoppingToken);
                while (alive)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                    alive = await SendAsync(new LockScreenMessage { Command = LockScreenProtocol.CommandPing }, stoppingToken);
                }
            }
            catch (IOException ex)
            {
                logger.LogDebug(ex, "锁屏遮罩连接中断");
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                _overlay = null;
            }
        }
    }

    private LockScreenMessage Current()
    {
        lock (_gate)
        {
            return _state ?? new LockScreenMessage { Command = LockScreenProtocol.CommandHide };
        }
    }

    private async Task<bool> SendAsync(LockScreenMessage message, CancellationToken cancellationToken)
    {
        await _sendGate.WaitAsync(cancellationToken);
        try
        {
            if (_overlay is null)
            {
                return false;
            }

            await _overlay.WriteLineAsync(LockScreenProtocol.Serialize(message).AsMemory(), cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _overlay = null;
            return false;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private void LaunchOverlay()
    {
        var path = Path.Combine(AppContext.BaseDirectory, OverlayExecutableName);
        var sessionId = SessionLauncher.GetActiveSessions().FirstOrDefault();
        if (!File.Exists(path) || sessionId <= 0)
        {
            return;
        }

        if (SessionLauncher.LaunchProcessInSession(sessionId, path, LockScreenProtocol.PageArgument) == 0)
        {
            logger.LogWarning("锁屏遮罩拉起失败：session={SessionId}", sessionId);
        }
    }

    private static string? Describe(LockScreenMessage? state) => state is null ? null : LockScreenProtocol.Serialize(state);
}
