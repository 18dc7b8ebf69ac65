/*
 * Holds the shared strings and timing for the notice shown when an app is blocked, including the
 * command-line switch passed to the child process that shows the notice page. DescribeReason turns
 * a stop reason code into readable text. Blank or unrecognised codes fall back to DefaultReason.
 */
namespace CleanRoom.Core.Protocols;

/// <summary>
/// 应用限制时通知学生的淡红翻牌提示约定。
/// </summary>
public static class AppBlockNoticeProtocol
{
    /// <summary>翻牌提示页的命令行参数（启动子进程时传入）。</summary>
    public const string NoticeArgument = "--app-block-notice";

    /// <summary>提示大标题。</summary>
    public const string Title = "应用已被限制使用";

    /// <summary>提示副标题。</summary>
    public const string SubTip = "如需使用，请联系家长";

    /// <summary>未知原因时的默认说明。</summary>
    public const string DefaultReason = "该应用当前已被家长限制使用";

    /// <summary>提示窗本体的自动关闭秒数。</summary>
    public const int AutoCloseSeconds = 6;

    /// <summary>家长主动关闭应用时的原因码。</summary>
    public const string ParentKillReason = "parent_kill_app";

    /// <summary>把 StopProcessesByName 的原因码转换为孩子可读的详细原因。</summary>
    public static string DescribeReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return DefaultReason;

        // The quota code is matched by prefix and ignores case, so a code with extra text after it
        // still gets the quota message. The switch below needs an exact, case-sensitive match.
        if (reason.StartsWith("limited_app_quota_exceeded", StringComparison.OrdinalIgnoreCase))
            return "今日可用时长已用完，明天可继续使用";

        return reason switch
        {
            "policy_disallow_app" => "当前时段不允许使用该应用",
            "policy_not_in_allowlist" => "该应用不在当前允许使用的范围内",
            "application_rule_denied" => "该应用已被家长设置为禁止使用",
            "unmanaged_browser_blocked" => "该浏览器不在允许使用的范围内",
            ParentKillReason => "家长已暂停该应用的使用",
            _ => DefaultReason
        };
    }
}
