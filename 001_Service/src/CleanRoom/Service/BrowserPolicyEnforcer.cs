using CleanRoom.Core.Models;
using Microsoft.Win32;

namespace CleanRoom.Service;

/// <summary>
/// Chrome/Edge 企业策略联动的域名拦截层。
///
/// <para>
/// 将上网范围的域名规则写入 Chrome/Edge 的 <c>URLBlocklist</c> / <c>URLAllowlist</c> 企业策略：
/// - 信任清单模式（<c>IsTrust=true</c>）：<c>URLBlocklist=*</c> + <c>URLAllowlist=信任域名</c>；
///   Edge 额外放行微软系统域名；
/// - 非信任模式（<c>IsTrust=false</c>）：<c>URLBlocklist</c> 为非信任域名列表。
/// 浏览器启动时读取策略，因此效果为"下次启动浏览器生效"。
/// </para>
///
/// <para>
/// 关键边界：
/// - 只处理域名规则（<c>IsDomain=true</c>），IP/网段规则无对应浏览器策略。
/// - 非 Windows 平台空操作。
/// </para>
/// </summary>
public sealed class BrowserPolicyEnforcer
{
    // 企业策略写在 HKLM\SOFTWARE\Policies\Google|Microsoft\<浏览器>。
    private const string ChromePolicyPath = @"SOFTWARE\Policies\Google\Chrome";
    private const string EdgePolicyPath = @"SOFTWARE\Policies\Microsoft\Edge";

    // 信任清单模式下，Edge 的 URLAllowlist 额外放行的微软系统域名。
    private static readonly string[] EdgeSystemDomains =
    [
        "microsoft.com",
        "live.com",
        "windows.com",
        "office.com",
        "bing.com",
        "msn.com",
    ];

    private string? _lastChromeState;
    private string? _lastEdgeState;

    /// <summary>
    /// 将上网范围规则同步为 Chrome/Edge 企业策略。无域名规则时清除策略。
    /// </summary>
    public void Apply(IReadOnlyList<NetworkRule> rules)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Non-domain rules and values NormalizeDomain rejects are dropped; duplicates are compared
        // case-insensitively.
        var trustDomains = rules
            .Where(rule => rule.IsTrust && rule.IsDomain)
            .Select(rule => NormalizeDomain(rule.Url))
            .Where(domain => domain is not null)
            .Select(domain => domain!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var blockDomains = rules
            .Where(rule => !rule.IsTrust && rule.IsDomain)
            .Select(rule => NormalizeDomain(rule.Url))
            .Where(domain => domain is not null)
            .Select(domain => domain!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Any trust domain selects allowlist mode, and non-trust rules are then ignored entirely.
        if (trustDomains.Count > 0)
        {
            var block = ToPatterns(trustDomains);
            var allow = ToPatterns(trustDomains.Concat(EdgeSystemDomains)
                .Distinct(StringComparer.OrdinalIgnoreCase));
            // Chrome gets URLBlocklist "*" with the trust patterns as its allowlist; Edge's
            // allowlist also carries EdgeSystemDomains.
            WriteBrowser(ChromePolicyPath, ref _lastChromeState, "*", block);
            WriteBrowser(EdgePolicyPath, ref _lastEdgeState, "*", allow);
        }
        else if (blockDomains.Count > 0)
        {
            var block = ToPatterns(blockDomains);
            WriteBrowser(ChromePolicyPath, ref _lastChromeState, block, null);
            WriteBrowser(EdgePolicyPath, ref _lastEdgeState, block, null);
        }
        else
        {
            // No usable domain rules means both policy values are removed for both browsers.
            Clear();
        }
    }

    /// <summary>删除策略值。</summary>
    public void Clear()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Clearing the cached states makes the next Apply write even if the rules are unchanged.
        _lastChromeState = null;
        _lastEdgeState = null;
        WritePolicy(ChromePolicyPath, null, null);
        WritePolicy(EdgePolicyPath, null, null);
    }

    private static void WriteBrowser(string policyPath, ref string? lastState, string block, string? allow)
    {
        var state = $"block={block}\u0001allow={allow}";
        if (string.Equals(state, lastState, StringComparison.Ordinal))
        {
            return;
        }

        WritePolicy(policyPath, block, allow);
        lastState = state;
    }

    // 每个域名写成两条模式：裸域名与 *. 子域通配，逗号分隔。
    private static string ToPatterns(IEnumerable<string> domains)
    {
        var patterns = new List<string>();
        foreach (var domain in domains)
        {
            patterns.Add(domain);
            // Example: "example.com" yields "example.com,*.example.com".
            patterns.Add($"*.{domain}");
        }

        return string.Join(",", patterns);
    }

    // 写入策略值；block / allow 为 null 时删除对应的值。权限不足或 IO 失败时静默忽略。
    private static void WritePolicy(string policyPath, string? block, string? allow)
    {
        try
        {
            // Opens the existing policy key for writing or creates it.
            using var key = Registry.LocalMachine.OpenSubKey(policyPath, writable: true)
                ?? Registry.LocalMachine.CreateSubKey(policyPath);
            if (block is null)
            {
                key.DeleteValue("URLBlocklist", throwOnMissingValue: false);
            }
            else
            {
                key.SetValue("URLBlocklist", block, RegistryValueKind.String);
            }

            if (allow is null)
            {
                key.DeleteValue("URLAllowlist", throwOnMissingValue: false);
            }
            else
            {
                key.SetValue("URLAllowlist", allow, RegistryValueKind.String);
            }
        }
        catch (System.Security.SecurityException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.IO.IOException)
        {
        }
    }

    internal static string? NormalizeDomain(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length == 0 || normalized.Contains(' '))
        {
            return null;
        }

        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            normalized = uri.Host;
        }

        // Leading and trailing dots are dropped, so ".example.com." matches "example.com".
        normalized = normalized.Trim('.').ToLowerInvariant();
        // 剥掉 www. 前缀，保证带与不带 www 的输入归一为同一域名
        if (normalized.StartsWith("www.", StringComparison.Ordinal))
        {
            normalized = normalized[4..];
        }

        // 253 is the DNS name length limit; dotless names such as "localhost" are rejected.
        if (normalized.Length == 0 || normalized.Length > 253 || !normalized.Contains('.'))
        {
            return null;
        }

        // char.IsLetterOrDigit also accepts non-ASCII letters, so such names pass unchanged.
        return normalized.All(character => char.IsLetterOrDigit(character) || character is '-' or '.')
            ? normalized
            : null;
    }
}
