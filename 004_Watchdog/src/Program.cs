using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "CleanRoom.Watchdog");
builder.Services.AddHostedService<ServiceKeeper>();
await builder.Build().RunAsync();

/// <summary>看门狗：每 15 秒检查 CleanRoom.Service，已安装但停止时重新启动。</summary>
internal sealed class ServiceKeeper(ILogger<ServiceKeeper> logger) : BackgroundService
{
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
                using var service = ServiceController.GetServices().FirstOrDefault(item => item.ServiceName == "CleanRoom.Service");
                if (service is not null && service.Status == ServiceControllerStatus.Stopped)
                {
                    logger.LogWarning("CleanRoom.Service 已停止，正在重新启动");
                    service.Start();
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "检查 CleanRoom.Service 失败");
            }

            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
        }
    }
}
