/*
 * Holds the persisted service settings and the shapes of server JSON payloads, plus helpers that
 * format durations and map elastic task types. AppSettings keeps device identity, binding and
 * connection values, cached policy lists, and lock-screen and flexible-play state in one mutable
 * object. ResolveLoginSecret chooses which stored secret to use. The Formal* and report classes
 * bind to camelCase JSON through JsonPropertyName attributes, and their initializers supply the
 * values used when a property is absent. DurationText renders second counts as day, hour and
 * minute text in three styles, and ElasticTaskTypes converts between numeric task types and
 * plan-type strings.
 */
using System.Text.Json.Serialization;

namespace CleanRoom.Core.Models;

/// <summary>
/// Mutable settings object. Every string starts empty rather than null and every list starts empty,
/// so a freshly constructed instance can be read and enumerated without null checks.
/// </summary>
public sealed class AppSettings
{
  /// <summary>
  /// Defaults to a CleanRoom folder under the machine-wide common application data directory, not
  /// under a per-user profile folder.
  /// </summary>
  public string DataDirectory { get; set; } =
    System.IO.Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      "CleanRoom");

  public string PipeName { get; set; } = "CleanRoom.Control";

  public string PasswordHash { get; set; } = string.Empty;

  public string PasswordSalt { get; set; } = string.Empty;

  public string SettingsIntegrity { get; set; } = string.Empty;

  /// <summary>
  /// Starts as true, so a new settings object has protection enabled until something turns it off.
  /// </summary>
  public bool ProtectionEnabled { get; set; } = true;

  public string DeviceId { get; set; } = string.Empty;

  public string ServerUrl { get; set; } = "https://api.policyhub.example:10443/kid/v27";

  public string MqttHost { get; set; } = "mq.policyhub.example";

  public int MqttPort { get; set; } = 42000;

  public string DeviceSecret { get; set; } = string.Empty;

  public BindingState BindingState { get; set; }

  public string ManualLoginSecret { get; set; } = string.Empty;

  public string ServerToken { get; set; } = string.Empty;

  public string KidName { get; set; } = string.Empty;

  public string SchoolName { get; set; } = string.Empty;

  public string GradeName { get; set; } = string.Empty;

  public string ClassName { get; set; } = string.Empty;

  public long SchoolId { get; set; }

  public long ServerDeviceId { get; set; }

  public long KidId { get; set; }

  public long MemberId { get; set; }

  public int FamilyStatus { get; set; }

  public int SchoolStatus { get; set; }

  public int ActivationStatus { get; set; }

  public long LastPolicyFetchTime { get; set; }

  public long PolicyVersion { get; set; }

  public bool ForceFullInit { get; set; }

  public long LastOnlineUnixSeconds { get; set; }

  public bool LockScreenStatus { get; set; }

  public long LockScreenUpdatedUnixSeconds { get; set; }

  public bool FlexiblePlayOpened { get; set; }

  public long FlexiblePlayUpdatedUnixSeconds { get; set; }

  public List<string> RestrictedProcessPatterns { get; set; } = [];

  public List<ProcessMapping> ProcessMappings { get; set; } = [];

  public List<NetworkRule> NetworkRules { get; set; } = [];

  public List<LimitedApplication> LimitedApplications { get; set; } = [];

  public List<TimePlan> TimePlans { get; set; } = [];

  public List<AppRule> AppRules { get; set; } = [];

  public List<FormalSysConfigureItem> SysConfigures { get; set; } = [];

  public List<FormalControlledAccessPolicy> ControlledAccessPolicies { get; set; } = [];

  public string LockScreenSource { get; set; } = string.Empty;

  public string LockScreenPlanKey { get; set; } = string.Empty;

  public string LockScreenTip { get; set; } = string.Empty;

  public string LockScreenBackgroundPath { get; set; } = string.Empty;

  public string ElasticRewardClaimedDate { get; set; } = string.Empty;

  public List<int> ElasticRewardClaimedTypes { get; set; } = [];

  /// <summary>
  /// A manual secret overrides the device secret only when it has non-whitespace content. For
  /// example, a ManualLoginSecret of two spaces falls back to DeviceSecret, which may itself still
  /// be empty.
  /// </summary>
  public string ResolveLoginSecret()
  {
    return string.IsNullOrWhiteSpace(ManualLoginSecret) ? DeviceSecret : ManualLoginSecret;
  }
}

/// <summary>
/// Positional record, so two entries with the same five values compare equal. Timestamp keeps its
/// UTC offset.
/// </summary>
public sealed record AuditEntry(
  DateTimeOffset Timestamp,
  string Actor,
  string Action,
  string Target,
  string Detail);

/// <summary>
/// Status payload bound by JSON names. SchoolId is nullable here while AppSettings.SchoolId is not,
/// so code copying it across must pick a value for a missing school.
/// </summary>
public sealed class DeviceStatusResponse
{
  [JsonPropertyName("schoolStatus")] public int SchoolStatus { get; set; }

  [JsonPropertyName("familyStatus")] public int FamilyStatus { get; set; }

  [JsonPropertyName("activationStatus")] public int ActivationStatus { get; set; }

  [JsonPropertyName("familyActivate")] public int FamilyActivate { get; set; }

  [JsonPropertyName("deviceId")] public long DeviceId { get; set; }

  [JsonPropertyName("kidId")] public long KidId { get; set; }

  [JsonPropertyName("memberId")] public long MemberId { get; set; }

  [JsonPropertyName("schoolId")] public long? SchoolId { get; set; }

  [JsonPropertyName("userName")] public string UserName { get; set; } = string.Empty;

  [JsonPropertyName("schoolName")] public string SchoolName { get; set; } = string.Empty;

  [JsonPropertyName("gradeName")] public string GradeName { get; set; } = string.Empty;

  [JsonPropertyName("className")] public string ClassName { get; set; } = string.Empty;
}

/// <summary>
/// Time policy from the server. A payload that omits modeId or timeType leaves them at -1 and
/// "other" rather than at 0 and empty.
/// </summary>
public sealed class FormalTimePolicy
{
  [JsonPropertyName("timeId")] public long TimeId { get; set; }

  [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

  [JsonPropertyName("policyType")] public int PolicyType { get; set; }

  [JsonPropertyName("lockScreen")] public int LockScreen { get; set; }

  [JsonPropertyName("isLauncher")] public int IsLauncher { get; set; }

  [JsonPropertyName("isDisable")] public int IsDisable { get; set; }

  [JsonPropertyName("modeId")] public int ModeId { get; set; } = -1;

  [JsonPropertyName("extendPolicyId")] public string ExtendPolicyId { get; set; } = string.Empty;

  [JsonPropertyName("timeType")] public string TimeType { get; set; } = "other";

  [JsonPropertyName("allowApps")] public string AllowApps { get; set; } = string.Empty;

  [JsonPropertyName("hiddenApps")] public string HiddenApps { get; set; } = string.Empty;

  [JsonPropertyName("disallowApps")] public string DisallowApps { get; set; } = string.Empty;

  /// <summary>
  /// The C# name differs from the JSON key timeSegmentV3VoList. Renaming the property keeps binding
  /// intact, but editing the attribute breaks it.
  /// </summary>
  [JsonPropertyName("timeSegmentV3VoList")] public List<FormalTimeSegment> Segments { get; set; } = [];
}

public sealed class FormalTimeSegment
{
  [JsonPropertyName("startTime")] public long StartTime { get; set; }

  [JsonPropertyName("endTime")] public long EndTime { get; set; }

  [JsonPropertyName("weekend")] public string Weekend { get; set; } = string.Empty;

  [JsonPropertyName("isCall")] public int IsCall { get; set; }

  [JsonPropertyName("limitTime")] public long LimitTime { get; set; }
}

public sealed class FormalSysSettings
{
  [JsonPropertyName("isDebug")] public string IsDebug { get; set; } = string.Empty;

  [JsonPropertyName("welcomeBg")] public string WelcomeBg { get; set; } = string.Empty;

  [JsonPropertyName("launcherBg")] public string LauncherBg { get; set; } = string.Empty;

  [JsonPropertyName("lockBg")] public string LockBg { get; set; } = string.Empty;
}

public sealed class FormalLimitedApplication
{
  [JsonPropertyName("packageName")] public string PackageName { get; set; } = string.Empty;

  [JsonPropertyName("limitTime")] public long LimitTime { get; set; }

  [JsonPropertyName("useTime")] public long UseTime { get; set; }

  [JsonPropertyName("effectTime")] public long EffectTime { get; set; }
}

public sealed class LimitAppUseReport
{
  [JsonPropertyName("packageName")] public string PackageName { get; set; } = string.Empty;

  [JsonPropertyName("useTime")] public long UseTime { get; set; }

  [JsonPropertyName("effectTime")] public long EffectTime { get; set; }

  [JsonPropertyName("limitTime")] public long LimitTime { get; set; }
}

/// <summary>
/// Both lists start empty, so a payload missing either key yields an empty list instead of null.
/// </summary>
public sealed class FormalSysConfigure
{
  [JsonPropertyName("appSysConfig")] public List<FormalSysConfigureItem> AppSysConfig { get; set; } = [];

  [JsonPropertyName("kidPowerSet")] public List<FormalKidPowerSet> KidPowerSet { get; set; } = [];
}

public sealed class FormalSysConfigureItem
{
  [JsonPropertyName("configureName")] public string ConfigureName { get; set; } = string.Empty;

  [JsonPropertyName("status")] public int Status { get; set; }

  [JsonPropertyName("timeThreshold")] public int TimeThreshold { get; set; }

  [JsonPropertyName("offlineTime")] public long OfflineTime { get; set; }
}

public sealed class FormalKidPowerSet
{
  [JsonPropertyName("powerName")] public string PowerName { get; set; } = string.Empty;

  [JsonPropertyName("kidId")] public long KidId { get; set; }

  /// <summary>
  /// isAllow arrives as a string, unlike the integer flags in the neighbouring payloads, so any
  /// check on it must compare text.
  /// </summary>
  [JsonPropertyName("isAllow")] public string IsAllow { get; set; } = string.Empty;

  [JsonPropertyName("offlineTime")] public int OfflineTime { get; set; }

  [JsonPropertyName("userTime")] public int UserTime { get; set; }
}

public sealed class FormalControlledAccessPolicy
{
  [JsonPropertyName("policy")] public string Policy { get; set; } = string.Empty;

  [JsonPropertyName("controlledPeriod")] public string ControlledPeriod { get; set; } = string.Empty;
}

/// <summary>
/// PolicyEntityInfo is nullable and has no initializer, so it stays null when the payload omits
/// policyEntityInfo.
/// </summary>
public sealed class FormalKidDatas
{
  [JsonPropertyName("policyEntityInfo")] public FormalPolicyEntityInfo? PolicyEntityInfo { get; set; }
}

public sealed class FormalPolicyEntityInfo
{
  [JsonPropertyName("policyType")] public int PolicyType { get; set; }

  [JsonPropertyName("currIsOpenPlay")] public int CurrIsOpenPlay { get; set; }

  [JsonPropertyName("familyPlaytimePolicyType")] public int FamilyPlaytimePolicyType { get; set; }

  [JsonPropertyName("playtimeLimit")] public int PlaytimeLimit { get; set; }

  [JsonPropertyName("rewardDuration")] public int RewardDuration { get; set; }

  [JsonPropertyName("useTime")] public int UseTime { get; set; }

  /// <summary>
  /// Nullable with no initializer, so an absent key gives null, which is distinct from an empty
  /// list.
  /// </summary>
  [JsonPropertyName("elasticTaskConfRespVos")] public List<FormalElasticTaskConf>? ElasticTaskConfRespVos { get; set; }

  [JsonPropertyName("beginTime")] public string BeginTime { get; set; } = string.Empty;

  [JsonPropertyName("endTime")] public string EndTime { get; set; } = string.Empty;

  /// <summary>
  /// Casts to long before adding so that two large int values cannot overflow. For example, a limit
  /// of 3600 plus a reward of 600 gives 4200.
  /// </summary>
  public long TotalSeconds => (long)PlaytimeLimit + RewardDuration;

  /// <summary>
  /// Clamps at zero when usage exceeds the total. With a total of 4200, UseTime 5000 gives 0 and
  /// UseTime 1000 gives 3200.
  /// </summary>
  public long RemainingSeconds => Math.Max(0, TotalSeconds - UseTime);

  /// <summary>
  /// Any non-zero value counts as open, not just 1.
  /// </summary>
  public bool PlayOpened => CurrIsOpenPlay != 0;
}

public sealed class FormalElasticTaskConf
{
  [JsonPropertyName("taskType")] public int TaskType { get; set; }

  [JsonPropertyName("rewardDuration")] public int RewardDuration { get; set; }

  [JsonPropertyName("sumRewardDuration")] public int? SumRewardDuration { get; set; }

  [JsonPropertyName("isFinish")] public int IsFinish { get; set; }
}

public static class DurationText
{
  /// <summary>
  /// Negative input is treated as zero. The result shows the largest non-zero units only, as days
  /// with hours, hours with optional minutes, or minutes.
  /// </summary>
  public static string Describe(long seconds)
  {
    if (seconds < 0)
    {
      seconds = 0;
    }

    // Integer division throughout, with each smaller unit subtracting the larger units already
    // counted. For 90061 seconds this gives days 1, hours 1 and minutes 1.
    var days = seconds / 86_400;
    var hours = seconds / 3_600 - days * 24;
    var minutes = seconds / 60 - days * 1_440 - hours * 60;
    if (days > 0)
    {
      // Minutes are dropped once days are shown. Exactly 86400 prints as 24小时 instead of 1天0小时,
      // while 90061 prints 1天1小时.
      return days == 1 && hours == 0 ? "24小时" : $"{days}天{hours}小时";
    }

    if (hours > 0)
    {
      // 3600 gives 1小时 and 3660 gives 1小时1分钟. Anything under a minute falls through and prints
      // 0分钟.
      return minutes == 0 ? $"{hours}小时" : $"{hours}小时{minutes}分钟";
    }

    return $"{minutes}分钟";
  }

  /// <summary>
  /// Differs from Describe in three ways. Zero or negative input returns a fixed zero-minutes
  /// string, a whole day prints as 1天0小时, and the hour form always includes minutes, so 3600 gives
  /// 1小时0分钟.
  /// </summary>
  public static string DescribeAlways(long seconds)
  {
    if (seconds <= 0)
    {
      return "0分钟";
    }

    var days = seconds / 86_400;
    var hours = seconds / 3_600 - days * 24;
    var minutes = seconds / 60 - days * 1_440 - hours * 60;
    if (days > 0)
    {
      return $"{days}天{hours}小时";
    }

    return hours > 0 ? $"{hours}小时{minutes}分钟" : $"{minutes}分钟";
  }

  /// <summary>
  /// Clock-style variant. Spans of an hour or more print as zero-padded hh:mm and shorter spans as
  /// 00:mm, so 3725 gives 01:02 and 125 gives 00:02. Only below one minute are seconds shown, as
  /// 45s.
  /// </summary>
  public static string DescribeClock(long seconds)
  {
    if (seconds < 0)
    {
      seconds = 0;
    }

    var days = seconds / 86_400;
    var hours = seconds / 3_600 - days * 24;
    var minutes = seconds / 60 - days * 1_440 - hours * 60;
    // Days are not subtracted here. It is read only on the final branch, where days, hours and
    // minutes are all zero and it equals seconds.
    var remainderSeconds = seconds - hours * 3_600 - minutes * 60;
    if (days > 0)
    {
      return $"{days}天{hours}小时";
    }

    if (hours > 0)
    {
      return $"{hours:00}:{minutes:00}";
    }

    return minutes > 0 ? $"00:{minutes:00}" : $"{remainderSeconds}s";
  }
}

/// <summary>
/// Maps the numeric elastic task types 5, 6 and 7 to plan-type strings and back. ToPlanType and
/// FromPlanType are inverses for these three values.
/// </summary>
public static class ElasticTaskTypes
{
  /// <summary>
  /// It is declared before the constants it lists, which works because const values are fixed at
  /// compile time rather than by static initialization order.
  /// </summary>
  public static readonly int[] Supported = [StudyPlan, ReadingCheck, SportsCheck];

  public const int StudyPlan = 5;

  public const int ReadingCheck = 6;

  public const int SportsCheck = 7;

  public const string WrongbookPlanType = "wrongbook";

  public const string KnowledgePlanType = "knowledge";

  public const string PreviewPlanType = "preview";

  public static bool IsSupported(int type)
  {
    // Linear scan over the three supported values.
    return Array.IndexOf(Supported, type) >= 0;
  }

  public static string ToPlanType(int type)
  {
    // Unsupported types map to an empty string, not null.
    return type switch
    {
      StudyPlan => WrongbookPlanType,
      ReadingCheck => KnowledgePlanType,
      SportsCheck => PreviewPlanType,
      _ => string.Empty
    };
  }

  public static int? FromPlanType(string? planType)
  {
    // Input is trimmed and lower-cased invariantly before matching, so " Wrongbook " yields 5.
    // Null input passes through ?. and hits the discard arm, returning null.
    return planType?.Trim().ToLowerInvariant() switch
    {
      WrongbookPlanType => StudyPlan,
      KnowledgePlanType => ReadingCheck,
      PreviewPlanType => SportsCheck,
      _ => null
    };
  }

  public static string Describe(int type)
  {
    // All three supported types share one label, and any other type gets an empty string.
    return IsSupported(type) ? "学科助手" : string.Empty;
  }

  public static string DescribeFinish(int isFinish)
  {
    // Only exactly 1 counts as finished; 0, 2 and negative values all get the unfinished label.
    return isFinish == 1 ? "已完成" : "未完成";
  }
}

/// <summary>
/// IsDomain starts as true, so a rule created without setting it is marked as a domain entry.
/// </summary>
public sealed class NetworkRule
{
  public string Url { get; set; } = string.Empty;

  public bool IsTrust { get; set; }

  public bool IsDomain { get; set; } = true;
}

/// <summary>
/// Local record of a limited application. Its property names give limit and used time in seconds
/// and effect time in milliseconds, whereas the JSON shape's fields carry no unit in their names.
/// </summary>
public sealed class LimitedApplication
{
  public string PackageName { get; set; } = string.Empty;

  public List<string> WindowsProcessNames { get; set; } = [];

  public List<string> WindowsExecutablePaths { get; set; } = [];

  public long LimitTimeSeconds { get; set; }

  public long UsedTimeSeconds { get; set; }

  public long EffectTimeMs { get; set; }
}
