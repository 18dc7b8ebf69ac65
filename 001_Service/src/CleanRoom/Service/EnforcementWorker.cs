using System.ComponentModel;
using System.Diagnostics;
using CleanRoom.Core.Models;
using CleanRoom.Core.Services;
using Microsoft.Extensions.Hosting;

namespace CleanRoom.Service;

/// <summary>策略执行：拦截应用、浏览器与 hosts 策略、锁屏。</summary>
public sealed class EnforcementWorker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;

    /// <summary>Every process name a package runs under: the catalog's, the installed exe's, and those the settings map to it.</summary>
    internal static IEnumerable<string> ProcessNamesOf(AppSettings settings, string packageName, IEnumerable<WindowsAppCatalog.InstalledApp> installedApps)
    {
        bool Same(string other) => string.Equals(other, packageName, StringComparison.OrdinalIgnoreCase);
        return WindowsAppCatalog.GetWindowsProcessNames(packageName)
            .Concat(installedApps.Where(app => Same(app.PackageName) && app.ExecutablePath.Length > 0).Select(app => Path.GetFileNameWithoutExtension(app.ExecutablePath)))
            .Concat(settings.ProcessMappings.Where(mapping => Same(mapping.AndroidPackageName)).SelectMany(mapping => mapping.WindowsProcessNames))
            .Concat(settings.LimitedApplications.Where(app => Same(app.PackageName)).SelectMany(app => app.WindowsProcessNames))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    public static async Task<int> StopProcessesByName(IEnumerable<string> processNames, string reason, AppBlockNoticeService notices, AuditLogger audit)
    {
        var stopped = 0;
        foreach (var name in processNames.Select(name => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(name) || WindowsAppCatalog.IsExemptFromEnforcement(name))
            {
                continue;
            }

            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    if (process.Id == Environment.ProcessId)
                    {
                        continue;
                    }

                    try
                    {
                        // Captured first: once killed, the process can no longer tell its session or description.
                        var (sessionId, appName) = AppBlockNoticeService.Capture(process);
                        process.Kill();
                        stopped++;
                        notices.Notify(sessionId, appName, reason);
                        await audit.WriteAsync(new AuditEntry(DateTimeOffset.Now, "service", "stop_process", name, reason));
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                    {
                        // The process exited meanwhile or may not be stopped by this account.
                    }
                }
            }
        }

        return stopped;
    }
}
