/*
 * Holds the elastic-mode snapshot and derives the strings the UI binds to. The total is the base
 * limit plus the reward, added as long so that two large ints cannot overflow. The remaining time
 * never goes below zero. StateSummary picks a single line by priority: no policy data, then
 * exhausted, then the daily time window, then the totals, worded differently for controlled and
 * open mode.
 */
using System.Windows;
using CleanRoom.Core.Models;

namespace CleanRoom.Manager;

/// <summary>
/// 家长端下发的弹性模式总览：当前开放/管控状态 + 玩耍总时长剩余。
/// UI 直接绑定字符串属性，避免 XAML 内部拼接导致总时长丢失。
/// </summary>
public sealed class FlexibleOverview
{
	public int PolicyType { get; set; }
	public string ModeName { get; set; } = string.Empty;
	public bool PlayOpened { get; set; }
	public bool PlayOpenedFromServer { get; set; }
	public long PlayUpdatedUnixSeconds { get; set; }
	public int PlaytimeLimit { get; set; }
	public int RewardDuration { get; set; }
	public int UseTime { get; set; }
	public long TotalSeconds => PlaytimeLimit + (long)RewardDuration;
	/// <summary>
	/// Example: limit 3600 plus reward 600 gives a total of 4200. With 4500 used, 4200 - 4500 =
	/// -300, which is clamped to 0.
	/// </summary>
	public long RemainingSeconds => Math.Max(0, TotalSeconds - UseTime);
	public List<int> SupportedTypes { get; set; } = [];
	public int FamilyPlaytimePolicyType { get; set; }

	// 家长端保存的策略配置，离线时仍可展示。
	public bool HasPolicyData { get; set; }
	public bool HasTaskConf { get; set; }
	public string BeginTime { get; set; } = string.Empty;
	public string EndTime { get; set; } = string.Empty;

	public string TimeSummary => HasTaskConf
		? $"基础时长：{DurationText.Describe(PlaytimeLimit)},奖励时长：{DurationText.Describe(RewardDuration)}"
		: string.Empty;

	public Visibility TimeSummaryVisibility => TimeSummary.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>开放总用时已约满（达到/超过 PlaytimeLimit+RewardDuration）。</summary>
	public bool Exhausted => HasPolicyData && TotalSeconds <= UseTime;

	/// <summary>只读优先级：开放状态 → 时长计划（日间时段 / 开放总时长剩余）。</summary>
	public string StateSummary
	{
		get
		{
			var stateLabel = PlayOpened ? "开放模式" : "管控模式";
			if (!HasPolicyData)
			{
				return stateLabel;
			}

			// Exhausted takes precedence over the time window and the totals.
			if (Exhausted)
			{
				return stateLabel + " · 开放时长已用完";
			}

			if (FamilyPlaytimePolicyType == 1)
			{
				// The ordinal comparison orders times correctly only for equal-width strings such
				// as HH:mm. 08:00 and 20:00 give a same-day range; 22:00 and 06:00 mark the end as
				// next day.
				var range = string.CompareOrdinal(BeginTime, EndTime) < 0
					? BeginTime + "-" + EndTime
					: BeginTime + "-次日" + EndTime;
				return stateLabel + " · " + range;
			}

			// Controlled mode shows the total and remaining time. Open mode shows the remaining
			// time as a clock plus the total.
			if (!PlayOpened)
			{
				return $"{stateLabel} · 开放总时长：{DurationText.DescribeAlways(TotalSeconds)},剩余：{DurationText.DescribeAlways(RemainingSeconds)}";
			}

			return $"{stateLabel} · 剩余 {DurationText.DescribeClock(RemainingSeconds)}，共{DurationText.DescribeAlways(TotalSeconds)}";
		}
	}

	public string? TasksError { get; set; }
	public List<ElasticTaskItem> Tasks { get; set; } = [];
}

/// <summary>家长下发的弹性任务条目（孩子可选择做的任务及其解锁状态）。</summary>
public sealed class ElasticTaskItem
{
	// 任务类型编号
	public int Type { get; set; }
	// 任务名称
	public string Name { get; set; } = string.Empty;
	// 完成状态描述
	public string IsFinishLabel { get; set; } = string.Empty;
	// 0 未解锁，1 已解锁，其他值不显示状态
	public int IsFinish { get; set; }
	// 完成奖励的时长（秒），0 表示无额外奖励
	public int RewardDuration { get; set; }
}
