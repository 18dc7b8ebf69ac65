using CleanRoom.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// The watchdog service restarts CleanRoom.Service, as the service's own keeper restarts the watchdog.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "CleanRoom.Watchdog");
builder.Services.AddHostedService(serviceProvider =>
    new WatchdogKeeper(serviceProvider.GetRequiredService<ILogger<WatchdogKeeper>>(), "CleanRoom.Service"));
await builder.Build().RunAsync();
