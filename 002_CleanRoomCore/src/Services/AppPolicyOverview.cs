/*
 * Builds a per-app policy snapshot from settings and the active time plan, for display. Build
 * merges installed apps with every package named by the plan or the limited list into one
 * case-insensitive catalog, then sends each app through Evaluate. Evaluate applies a fixed
 * precedence: exemption, enforcement off, the disallow list, the allowlist, enabled app rules,
 * then the daily quota. The results are sorted and tallied into an AppPolicyOverview;
 * AppPolicySemantics supplies the list parsing and the time-type test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CleanRoom.Core.Models;

namespace CleanRoom.Core.Services;

public sealed record AppPolicyItem(
    string PackageName,
    string AppName,
    string State,
    string StateLabel,
    long LimitTimeSeconds,
    long UsedTimeSeconds,
    long RemainingSeconds,
    string Reason);

public sealed record AppPolicyOverview(
    bool Enforcing,
    string ModeName,
    string ModeTimeType,
    int PolicyType,
    long ModeStartTime,
    long ModeEndTime,
    string ModeWeekend,
    long GeneratedUnixSeconds,
    int AllowedCount,
    int LimitedCount,
    int BlockedCount,
    List<AppPolicyItem> Apps);

public static class AppPolicyOverviewBuilder
{
    /// <summary>
    /// A single static evaluator is shared by every Build call; Evaluate uses it only when at least
    /// one rule is enabled.
    /// </summary>
    private static readonly AppRuleEvaluator RuleEvaluator = new();

    public static AppPolicyOverview Build(
        AppSettings settings,
        TimePlan? active,
        IReadOnlyList<WindowsAppCatalog.InstalledApp> installedApps,
        Func<string, long>? localUsageSeconds = null)
    {
        // Unless protection is on and the device is bound, every app comes out Allowed, after the
        // exemption check.
        var enforcing = settings.ProtectionEnabled && settings.BindingState == BindingState.Bound;
        var limitedApps = settings.LimitedApplications ?? [];
        var rules = settings.AppRules ?? [];
        var activeRuleCount = rules.Count(rule => rule.Enabled);
        var allow = AppPolicySemantics.SplitList(active?.AllowApps);
        var hidden = AppPolicySemantics.SplitList(active?.HiddenApps);
        var disallow = AppPolicySemantics.SplitList(active?.DisallowApps);
        // Allowlist fallback applies to the school, system and family time types unless flexible
        // play is open; with no active plan it stays off.
        var whitelistMode = AppPolicySemantics.UsesAllowlistFallback(active?.TimeType) && !settings.FlexiblePlayOpened;
        var hasWhitelist = allow.Count > 0 || whitelistMode;
        // Missing usage callback counts as zero extra local usage for every package.
        var usage = localUsageSeconds ?? (_ => 0L);

        var catalog = new Dictionary<string, WindowsAppCatalog.InstalledApp>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in installedApps)
        {
            if (!string.IsNullOrWhiteSpace(app.PackageName))
            {
                // Packages differing only in case collapse into one entry, and the later app wins.
                catalog[app.PackageName] = app;
            }
        }

        // Packages named by the plan or the limited list but not installed still get a row, so
        // blocked or limited items show up. Their executable path is empty, so the app-rule check
        // in Evaluate skips them.
        foreach (var package in allow.Concat(disallow).Concat(limitedApps.Select(app => app.PackageName)))
        {
            if (string.IsNullOrWhiteSpace(package) || catalog.ContainsKey(package))
            {
                continue;
            }

            catalog[package] = new WindowsAppCatalog.InstalledApp(
                package,
                DescribeAppName(package),
                string.Empty);
        }

        var items = new List<AppPolicyItem>(catalog.Count);
        foreach (var app in catalog.Values)
        {
            // Package lookup ignores case; if several limited entries match, the first one is
            // used.
            var limited = limitedApps.FirstOrDefault(item => string.Equals(item.PackageName, app.PackageName, StringComparison.OrdinalIgnoreCase));
            var hasQuota = limited is not null && limited.LimitTimeSeconds > 0;
            // Negative local usage is ignored and the total is capped at the limit. Example: limit
            // 3600, recorded 3000, local 900 gives min(3900, 3600) = 3600, which Evaluate reports
            // as used up.
            var used = hasQuota ? Math.Min(limited!.UsedTimeSeconds + Math.Max(0L, usage(app.PackageName)), limited.LimitTimeSeconds) : 0L;
            items.Add(Evaluate(
                app,
                enforcing,
                allow,
                hidden,
                disallow,
                hasWhitelist,
                rules,
                activeRuleCount,
                limited,
                hasQuota,
                used));
        }

        // Allowed rows (rank 0) come first, then Limited, then Blocked; ties are ordered by
        // display name in the current culture.
        items.Sort((left, right) =>
        {
            var rank = StateRank(left.State).CompareTo(StateRank(right.State));
            return rank == 0
                ? string.Compare(left.AppName, right.AppName, StringComparison.CurrentCulture)
                : rank;
        });

        // Mode fields fall back to empty strings or zero when there is no active plan.
        return new AppPolicyOverview(
            enforcing,
            active?.Name ?? string.Empty,
            active?.TimeType ?? string.Empty,
            active?.PolicyType ?? 0,
            active?.StartTime ?? 0,
            active?.EndTime ?? 0,
            active?.Weekend ?? string.Empty,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            items.Count(item => item.State == AppPolicyState.Allowed),
            items.Count(item => item.State == AppPolicyState.Limited),
            items.Count(item => item.State == AppPolicyState.Blocked),
            items);
    }

    /// <summary>
    /// The first matching check returns, so an app on the disallow list is Blocked even if it also
    /// has quota left. The whitelistMode flag is true here whenever the allow list has entries or
    /// allowlist fallback is on.
    /// </summary>
    private static AppPolicyItem Evaluate(
        WindowsAppCatalog.InstalledApp app,
        bool enforcing,
        IReadOnlyList<string> allow,
        IReadOnlyList<string> hidden,
        IReadOnlyList<string> disallow,
        bool whitelistMode,
        List<AppRule> rules,
        int activeRuleCount,
        LimitedApplication? limited,
        bool hasQuota,
        long used)
    {
        var appName = string.IsNullOrWhiteSpace(app.AppName) ? app.PackageName : app.AppName;
        // Only the first process name mapped to the package is tested for exemption.
        var primaryExecutable = WindowsAppCatalog.GetWindowsProcessNames(app.PackageName).FirstOrDefault();
        if (primaryExecutable is not null && WindowsAppCatalog.IsExemptFromEnforcement(primaryExecutable))
        {
            return new AppPolicyItem(
                app.PackageName,
                appName,
                AppPolicyState.Allowed,
                "允许使用",
                0,
                0,
                0,
                "内置白名单应用，不受管控");
        }

        if (!enforcing)
        {
            return new AppPolicyItem(app.PackageName, appName, AppPolicyState.Allowed, "允许使用", 0, 0, 0, "当前未启用管控");
        }

        if (disallow.Contains(app.PackageName, StringComparer.OrdinalIgnoreCase))
        {
            return new AppPolicyItem(app.PackageName, appName, AppPolicyState.Blocked, "已禁用", 0, 0, 0, "当前时段被禁止使用");
        }

        // Under the allowlist, an app passes only if it is listed in allow or hidden, compared
        // without regard to case.
        if (whitelistMode && !allow.Contains(app.PackageName, StringComparer.OrdinalIgnoreCase)
            && !hidden.Contains(app.PackageName, StringComparer.OrdinalIgnoreCase))
        {
            return new AppPolicyItem(app.PackageName, appName, AppPolicyState.Blocked, "已禁用", 0, 0, 0, "不在当前允许使用的应用列表内");
        }

        if (activeRuleCount > 0 && !string.IsNullOrWhiteSpace(app.ExecutablePath)
            && !RuleEvaluator.IsAllowed(app.ExecutablePath, rules))
        {
            return new AppPolicyItem(app.PackageName, appName, AppPolicyState.Blocked, "已禁用", 0, 0, 0, "已被应用控制规则禁用");
        }

        if (!hasQuota)
        {
            return new AppPolicyItem(app.PackageName, appName, AppPolicyState.Allowed, "允许使用", 0, 0, 0, "当前策略允许使用");
        }

        // A quota here means a limited entry with a positive limit, so limit is above zero.
        var limit = limited!.LimitTimeSeconds;
        // Used is already capped at the limit, so this test catches exactly the used-up case.
        if (used >= limit)
        {
            return new AppPolicyItem(
                app.PackageName,
                appName,
                AppPolicyState.Blocked,
                "已禁用",
                limit,
                used,
                0,
                $"今日限时（{DescribeDuration(limit)}）已用完");
        }

        var remaining = limit - used;
        return new AppPolicyItem(
            app.PackageName,
            appName,
            AppPolicyState.Limited,
            "限时使用",
            limit,
            used,
            remaining,
            $"今日剩余 {DescribeDuration(remaining)}");
    }

    /// <summary>
    /// Higher rank sorts later; unknown states count as Allowed.
    /// </summary>
    private static int StateRank(string state)
    {
        return state switch
        {
            AppPolicyState.Blocked => 2,
            AppPolicyState.Limited => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Hours drop leftover seconds: 3725 gives 1 hour 2 minutes, while 90 gives 1 minute 30
    /// seconds. Zero or negative input gives zero minutes.
    /// </summary>
    public static string DescribeDuration(long seconds)
    {
        if (seconds <= 0)
        {
            return "0 分钟";
        }

        if (seconds >= 3600)
        {
            var hours = seconds / 3600;
            var minutes = (seconds % 3600) / 60;
            return minutes <= 0 ? $"{hours} 小时" : $"{hours} 小时 {minutes} 分钟";
        }

        if (seconds >= 60)
        {
            var minutes = seconds / 60;
            var secondsPart = seconds % 60;
            return secondsPart <= 0 ? $"{minutes} 分钟" : $"{minutes} 分 {secondsPart} 秒";
        }

        return $"{seconds} 秒";
    }

    /// <summary>
    /// Uninstalled packages are labelled with their first mapped process name, or with the package
    /// name if none is mapped.
    /// </summary>
    private static string DescribeAppName(string packageName)
    {
        var processName = WindowsAppCatalog.GetWindowsProcessNames(packageName).FirstOrDefault();
        return string.IsNullOrWhiteSpace(processName)
            ? packageName
            : processName;
    }
}

public static class AppPolicySemantics
{
    public static bool UsesAllowlistFallback(string? timeType)
    {
        // Null time types never match; the three names match without regard to case.
        return timeType is not null
            && (timeType.Equals("school", StringComparison.OrdinalIgnoreCase)
                || timeType.Equals("system", StringComparison.OrdinalIgnoreCase)
                || timeType.Equals("family", StringComparison.OrdinalIgnoreCase));
    }

    public static List<string> SplitList(string? value)
    {
        // Entries are trimmed and blank ones dropped, so "a, ,b" yields ["a", "b"]; duplicates are
        // kept.
        return string.IsNullOrWhiteSpace(value)
            ? []
            : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}
