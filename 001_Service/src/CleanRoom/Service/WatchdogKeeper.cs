using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CleanRoom.Service;

/// <summary>互相守护：每 15 秒检查对方服务，已安装但停止时重新启动（服务守看门狗，看门狗守服务）。</summary>
public sealed class WatchdogKeeper : BackgroundService
{
    private readonly ILogger<WatchdogKeeper> _logger;
    private readonly string _target;

    public WatchdogKeeper(ILogger<WatchdogKeeper> logger) : this(logger, "CleanRoom.Watchdog")
    {
    }

    internal WatchdogKeeper(ILogger<WatchdogKeeper> logger, string target)
    {
        _logger = logger;
        _target = target;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var services = ServiceController.GetServices();
                var service = services.FirstOrDefault(item => item.ServiceName == _target);
                if (service?.Status == ServiceControllerStatus.Stopped)
                {
                    _logger.LogWarning("{Service} 已停止，正在重新启动", _target);
                    service.Start();
                }

                Array.ForEach(services, item => item.Dispose());
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                _logger.LogWarning(ex, "检查 {Service} 失败", _target);
            }

            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
        }
    }
}
