using System.ComponentModel;
using System.Diagnostics;
using System.IO.Enumeration;
using CleanRoom.Core.Models;
using CleanRoom.Core.Protocols;
using CleanRoom.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CleanRoom.Service;

/// <summary>策略执行：拦截应用、浏览器与 hosts 策略、锁屏。</summary>
public sealed class EnforcementWorker(
    ILogger<EnforcementWorker> logger,
    JsonSettingsStore store,
    AuditLogger audit,
    AppBlockNoticeService notices,
    BrowserPolicyEnforcer browserPolicy,
    HostsRuleEnforcer hostsRules,
    LockScreenService lockScreen,
    TimePlanEvaluator planEvaluator,
    LimitedUsageStore usage) : BackgroundService
{
    private static readonly string[] UnmanagedBrowsers =
        ["firefox", "opera", "brave", "vivaldi", "360se", "360chrome", "QQBrowser", "SogouExplorer", "2345Explorer", "iexplore", "ucbrowser"];
    private static readonly TimeSpan InstalledAppsLifetime = TimeSpan.FromMinutes(5);
    private List<WindowsAppCatalog.InstalledApp> _installedApps = [];
    private DateTimeOffset _installedAppsCollected = DateTimeOffset.MinValue;
    private bool _policiesCleared;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await EnforceOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "策略执行失败");
            }

            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }

    internal async Task EnforceOnceAsync(CancellationToken cancellationToken)
    {
        var settings = await store.LoadAsync(JsonSettingsStore.SettingsPath, cancellationToken);
        var now = DateTimeOffset.Now;
        var active = planEvaluator.GetActivePlan(settings.TimePlans, now);
        var enforcing = settings.ProtectionEnabled && settings.BindingState == BindingState.Bound;
        if (enforcing)
        {
            _policiesCleared = false;
            browserPolicy.Apply(settings.NetworkRules);
            hostsRules.Apply(settings.NetworkRules);
            await StopBlockedProcessesAsync(settings, active, now);
        }
        else if (!_policiesCleared)
        {
            browserPolicy.Clear();
            hostsRules.Clear();
            _policiesCleared = true;
        }

        lockScreen.Apply(ResolveLock(settings, active, enforcing, now));
    }

    private async Task StopBlockedProcessesAsync(AppSettings settings, TimePlan? active, DateTimeOffset now)
    {
        if (now - _installedAppsCollected > InstalledAppsLifetime)
        {
            _installedApps = WindowsAppCatalog.CollectInstalledApps();
            _installedAppsCollected = now;
        }

        var overview = AppPolicyOverviewBuilder.Build(settings, active, _installedApps, usage.GetSeconds);
        foreach (var item in overview.Apps.Where(item => item.State == AppPolicyState.Blocked))
        {
            await StopProcessesByName(ProcessNamesOf(settings, item.PackageName, _installedApps), BlockReason(settings, active, item), notices, audit);
        }

        if (settings.RestrictedProcessPatterns.Count > 0)
        {
            var running = Process.GetProcesses().Select(process =>
            {
                using (process)
                {
                    return process.ProcessName;
                }
            });
            var restricted = running.Where(name => settings.RestrictedProcessPatterns.Any(pattern =>
                FileSystemName.MatchesSimpleExpression(pattern, name) || FileSystemName.MatchesSimpleExpression(pattern, name + ".exe")));
            await StopProcessesByName(restricted.ToList(), "policy_disallow_app", notices, audit);
        }

        if (settings.NetworkRules.Any(rule => rule.IsTrust && rule.IsDomain && BrowserPolicyEnforcer.NormalizeDomain(rule.Url) is not null))
        {
            await StopProcessesByName(UnmanagedBrowsers, "unmanaged_browser_blocked", notices, audit);
        }
    }

    /// <summary>The reason code follows the order in which the overview blocks an app.</summary>
    internal static string BlockReason(AppSettings settings, TimePlan? active, AppPolicyItem item)
    {
        bool Listed(string? list) => AppPolicySemantics.SplitList(list).Contains(item.PackageName, StringComparer.OrdinalIgnoreCase);
        if (Listed(active?.DisallowApps))
        {
            return "policy_disallow_app";
        }

        var allowlist = AppPolicySemantics.SplitList(active?.AllowApps).Count > 0
            || (AppPolicySemantics.UsesAllowlistFallback(active?.TimeType) && !settings.FlexiblePlayOpened);
        if (allowlist && !Listed(active?.AllowApps) && !Listed(active?.HiddenApps))
        {
            return "policy_not_in_allowlist";
        }

        return item.LimitTimeSeconds > 0 ? "limited_app_quota_exceeded" : "application_rule_denied";
    }

    /// <summary>The first lock that holds wins; without enforcement only a disabled device is locked.</summary>
    internal static LockScreenMessage? ResolveLock(AppSettings settings, TimePlan? active, bool enforcing, DateTimeOffset now)
    {
        string? tip = null;
        TimePlan? plan = null;
        if (settings.BindingState == BindingState.Disabled)
        {
            tip = LockScreenProtocol.DisabledTip;
        }
        else if (!enforcing)
        {
            return null;
        }
        else if (settings.LockScreenStatus)
        {
            tip = string.IsNullOrWhiteSpace(settings.LockScreenTip) ? LockScreenProtocol.DefaultTip : settings.LockScreenTip;
        }
        else if (settings.SysConfigures.Any(item => item.ConfigureName == "offline_lock" && item.Status == 1
                     && now.ToUnixTimeSeconds() - settings.LastOnlineUnixSeconds >= item.OfflineTime))
        {
            tip = LockScreenProtocol.OfflineTip;
        }
        else if (active is not null && (active.IsDisable == 1 || active.LockScreen == 1))
        {
            plan = active;
            tip = active.IsDisable == 1 ? LockScreenProtocol.DisabledTip : LockScreenProtocol.DefaultTip;
        }

        return tip is null ? null : new LockScreenMessage
        {
            Command = LockScreenProtocol.CommandShow,
            Tip = tip,
            Background = settings.LockScreenBackgroundPath,
            PlanKey = plan?.ExtendPolicyId,
            EndTime = plan?.EndTime ?? 0,
            Locked = true
        };
    }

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
