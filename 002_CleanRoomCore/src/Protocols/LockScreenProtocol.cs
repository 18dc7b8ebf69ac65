/*
 * Defines the JSON message and shared constants for the lock screen page, which is reached over a
 * named pipe. Each message carries a command or event name plus tip text, background path, plan
 * key, end time and lock state. DescribeEndTime turns a plan's end time into the subtitle shown
 * under the main tip. Serialize and Deserialize convert messages with web-style JSON options, and
 * Deserialize returns null instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CleanRoom.Core.Protocols;

/// <summary>
/// One shape serves both commands and events. Fields that a message does not use stay null, 0 or
/// false.
/// </summary>
public sealed class LockScreenMessage
{
    [JsonPropertyName("command")] public string? Command { get; set; }     // show / hide / ping
    [JsonPropertyName("event")] public string? Event { get; set; }         // ready / closed
    [JsonPropertyName("tip")] public string? Tip { get; set; }             // 提示文本
    [JsonPropertyName("background")] public string? Background { get; set; } // 背景图路径
    [JsonPropertyName("planKey")] public string? PlanKey { get; set; }     // 计划标识
    [JsonPropertyName("endTime")] public long EndTime { get; set; }        // 锁屏结束时间（Unix 时间戳）
    [JsonPropertyName("locked")] public bool Locked { get; set; }          // 当前是否锁定
}

public static class LockScreenProtocol
{
    public const string PipeName = "CleanRoom.LockScreen";
    public const string PageArgument = "--lock-screen";

    public const string CommandShow = "show";
    public const string CommandHide = "hide";
    public const string CommandPing = "ping";
    public const string EventReady = "ready";
    public const string EventClosed = "closed";

    public const string DefaultTip = "此设备已被家长锁屏\n如需继续使用，请联系家长解锁";
    public const string DisabledTip = "此设备已被家长锁屏\n如需继续使用，请联系家长解锁";
    public const string AlwaysLockedTip = "一直锁屏";
    public const string OfflineTip = "设备已长时间未连接到家长端\n请连接网络后重试";

    /// <summary>
    /// 根据锁屏计划结束时间生成主提示行下方的副标题文字。
    /// 超过24小时视为「一直锁屏」，不显示具体解锁时间。
    /// </summary>
    public static string? DescribeEndTime(long endTime, DateTimeOffset now)
    {
        // Zero or a negative value means there is no end time, so no subtitle is shown.
        if (endTime <= 0) return null;

        DateTimeOffset end;
        // Values above the threshold are read as absolute Unix seconds and shown in the machine's
        // local time. Smaller values count seconds from midnight of now's date, using now's
        // offset.
        if (endTime > Models.TimePlan.AbsoluteTimeThreshold)
        {
            // Unix 时间戳（秒）
            end = DateTimeOffset.FromUnixTimeSeconds(endTime).ToLocalTime();
        }
        else
        {
            // 从午夜起的秒数
            end = new DateTimeOffset(now.Date.AddSeconds(endTime), now.Offset);
            // An end time that has already passed today moves to tomorrow. Example: endTime 3600
            // at 22:00 gives 01:00 today, which is past, so it becomes 01:00 tomorrow, three hours
            // ahead.
            if (end <= now) end = end.AddDays(1);
        }

        // An end time more than a day away shows the always-locked text instead of a clock time.
        if (end - now > TimeSpan.FromHours(24)) return AlwaysLockedTip;

        // The year is printed only when the end time falls in a different calendar year from now,
        // for example just past New Year.
        var layout = end.Year == now.Year ? "MM-dd HH:mm" : "yyyy-MM-dd HH:mm";
        return $"预计 {end.ToString(layout, System.Globalization.CultureInfo.InvariantCulture)} 自动解除";
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The JsonPropertyName
    /// attributes fix the wire names either way.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize(LockScreenMessage message) => JsonSerializer.Serialize(message, Options);

    public static LockScreenMessage? Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Both malformed JSON and the literal null give null, the same result as blank input, so
        // callers need only one null check.
        try { return JsonSerializer.Deserialize<LockScreenMessage>(json, Options); }
        catch (JsonException) { return null; }
    }
}
