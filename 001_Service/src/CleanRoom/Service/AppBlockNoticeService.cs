using System.Collections.Concurrent;
using System.Diagnostics;
using CleanRoom.Core.Protocols;
using Microsoft.Extensions.Logging;

namespace CleanRoom.Service;

/// <summary>
/// 应用拦截提示通知服务。
///
/// <para>
/// 拦截发生后，由服务通过 <c>SessionLauncher.LaunchProcessInSession</c> 向用户会话
/// 拉起 <c>数育帮学生守护.exe --app-block-notice</c>，在右下角弹出提示气泡。
/// </para>
///
/// <para>
/// 设计边界：
/// - 进程可能已消亡，取不到 MainModule，故在检测瞬间预先采集展示名与会话 Id。
/// - 冷却节流（<c>GlobalCooldown</c> / <c>PerAppCooldown</c>）防止同一目标被反复拦截时弹窗刷屏。
/// - 磁盘上找不到 <c>数育帮学生守护.exe</c> 时不弹提示，不抛异常
///   （详见 <see cref="ResolveNoticeExecutable"/>）。
/// </para>
/// </summary>
public sealed class AppBlockNoticeService
{
    private const string NoticeExecutableName = "数育帮学生守护.exe";
    private const string NoticeArgument = AppBlockNoticeProtocol.NoticeArgument;
    private readonly ILogger<AppBlockNoticeService> _logger;

    /// <summary>全局最小间隔：无论是哪个应用，2 秒内最多弹一次。</summary>
    private static readonly TimeSpan GlobalCooldown = TimeSpan.FromSeconds(2);

    /// <summary>同一应用的最小重复间隔：20 秒内不重复弹。</summary>
    private static readonly TimeSpan PerAppCooldown = TimeSpan.FromSeconds(20);

    /// <summary>冷却表条目保留上限，防止无界增长。</summary>
    private static readonly TimeSpan EntryLifetime = TimeSpan.FromMinutes(10);

    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastNoticeAt =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private DateTimeOffset _lastGlobalAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastSweepAt = DateTimeOffset.MinValue;

    public AppBlockNoticeService(ILogger<AppBlockNoticeService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 拦截发生后调用：向目标进程所在会话拉起提示气泡。异常只记录，不向外抛出。
    /// </summary>
    /// <param name="sessionId">目标进程所在会话 Id；不大于 0 时取第一个活跃会话。</param>
    /// <param name="appName">展示的应用名（进程描述/文件名），允许为空。</param>
    /// <param name="reason">拦截原因说明。</param>
    public void Notify(int sessionId, string appName, string reason)
    {
        try
        {
            var displayName = string.IsNullOrWhiteSpace(appName) ? "该应用" : appName.Trim();
            // The slot is reserved before the session and executable checks, so a skipped notice
            // still starts both cooldowns. Keys are display names compared case-insensitively, so
            // every unnamed app shares the "该应用" key.
            if (!TryReserveSlot(displayName, DateTimeOffset.UtcNow))
            {
                return;
            }

            // With no active session FirstOrDefault yields 0, which the next check skips.
            var target = sessionId > 0 ? sessionId : SessionLauncher.GetActiveSessions().FirstOrDefault();
            if (target <= 0)
            {
                _logger.LogDebug("应用限制提示跳过：无活跃用户会话");
                return;
            }

            var executablePath = ResolveNoticeExecutable();
            if (executablePath is null)
            {
                _logger.LogDebug("应用限制提示跳过：未在 {Directory} 找到 {Name}", AppContext.BaseDirectory, NoticeExecutableName);
                return;
            }

            // Each value is sanitized and wrapped in quotes so it stays one argument; e.g. an app
            // name a"b\ becomes "ab".
            var arguments = $"{NoticeArgument} \"{Sanitize(displayName)}\" \"{Sanitize(reason)}\"";
            var pid = SessionLauncher.LaunchProcessInSession(target, executablePath, arguments);
            // pid 0 is only logged: there is no retry, and the cooldown already taken stays in
            // place.
            if (pid == 0)
            {
                _logger.LogWarning("应用限制提示拉起失败：session={SessionId} app={AppName} reason={Reason}", target, displayName, reason);
            }
        }
        catch (Exception ex)
        {
            // Logged at Debug and swallowed so a failed notice never disturbs the blocking caller.
            _logger.LogDebug(ex, "应用限制提示下发异常");
        }
    }

    /// <summary>
    /// 在检测到受管进程的瞬间采集展示信息（进程可能已消亡，故必须预先采集）。
    /// </summary>
    public static (int SessionId, string AppName) Capture(Process process, string resolvedPath = null)
    {
        var sessionId = 0;
        // If reading SessionId throws, it stays 0 and Notify falls back to the first active
        // session.
        try { sessionId = process.SessionId; } catch (Exception) { }

        return (sessionId, ResolveDisplayName(process, resolvedPath));
    }

    private static string ResolveDisplayName(Process process, string resolvedPath)
    {
        try
        {
            // Name order: file description, then resolvedPath's file name, then process name, then
            // the fixed fallback.
            var description = process.MainModule?.FileVersionInfo?.FileDescription;
            if (!string.IsNullOrWhiteSpace(description))
            {
                return description.Trim();
            }
        }
        catch (Exception)
        {
        }

        if (!string.IsNullOrWhiteSpace(resolvedPath))
        {
            var fileName = Path.GetFileNameWithoutExtension(resolvedPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }

        try
        {
            return process.ProcessName;
        }
        catch (Exception)
        {
            return "该应用";
        }
    }

    /// <summary>
    /// 冷却判定并预占位：返回 false 时不弹。
    /// </summary>
    private bool TryReserveSlot(string appName, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Example: a notice at 10:00:00 suppresses every app until 10:00:02 and the same app
            // until 10:00:20.
            if (now - _lastGlobalAt < GlobalCooldown)
            {
                return false;
            }

            if (_lastNoticeAt.TryGetValue(appName, out var last) && now - last < PerAppCooldown)
            {
                return false;
            }

            _lastGlobalAt = now;
            _lastNoticeAt[appName] = now;

            // The sweep runs at most once per 10 minutes and only on a granted slot. Removed
            // entries are older than PerAppCooldown, so dropping them changes no decision.
            if (now - _lastSweepAt > EntryLifetime)
            {
                _lastSweepAt = now;
                // ConcurrentDictionary allows TryRemove while it is being enumerated.
                foreach (var pair in _lastNoticeAt)
                {
                    if (now - pair.Value > EntryLifetime)
                    {
                        _lastNoticeAt.TryRemove(pair.Key, out _);
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// 定位提示程序：与服务同目录的 <c>数育帮学生守护.exe</c>。
    /// 磁盘上不存在时返回 null，由调用方跳过提示。
    /// </summary>
    private static string? ResolveNoticeExecutable()
    {
        var path = Path.Combine(AppContext.BaseDirectory, NoticeExecutableName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>预防命令行注入：移除引号与末尾反斜杠，换行替换为空格。</summary>
    private static string Sanitize(string value) =>
        value.Replace("\"", string.Empty, StringComparison.Ordinal)
             .Replace("\r", " ", StringComparison.Ordinal)
             .Replace("\n", " ", StringComparison.Ordinal)
             .Trim()
             .TrimEnd('\\');
}
