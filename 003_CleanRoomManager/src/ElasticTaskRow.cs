/*
 * Builds the display values for one elastic task row from an ElasticTaskItem: title, reward text,
 * state badge and button labels. All of them are fixed at construction, so a changed task needs a
 * new row.
 */
using System.Windows;
using System.Windows.Media;
using CleanRoom.Core.Models;

namespace CleanRoom.Manager;

/// <summary>孩子弹性任务行的展示模型：根据解锁状态与类型生成原生按钮文案和样式。</summary>
public sealed class ElasticTaskRow
{
	private static readonly SolidColorBrush UnlockedBadge = Create(0x1B, 0xAD, 0x53);
	private static readonly SolidColorBrush LockedBadge = Create(0xF8, 0x48, 0x13);
	private static readonly SolidColorBrush BadgeText = Create(0xFF, 0xFF, 0xFF);

	public ElasticTaskRow(ElasticTaskItem task)
	{
		TaskType = task.Type;
		// A blank name falls back to a label built from the task type number.
		Title = string.IsNullOrWhiteSpace(task.Name)
			? $"任务类型 {task.Type}"
			: task.Name;
		// A RewardDuration of 0 or less gives empty reward text, which also collapses the reward
		// element.
		RewardText = task.RewardDuration > 0
			? "兑换" + DurationText.Describe(task.RewardDuration)
			: string.Empty;
		RewardVisibility = RewardText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

		// IsFinish values 0 and 1 show a badge. Any other value keeps the locked brush but
		// collapses the badge and leaves the label empty.
		switch (task.IsFinish)
		{
			case 0:
				StateLabel = "未解锁";
				BadgeBackground = LockedBadge;
				BadgeVisibility = Visibility.Visible;
				break;
			case 1:
				StateLabel = "已解锁";
				BadgeBackground = UnlockedBadge;
				BadgeVisibility = Visibility.Visible;
				break;
			default:
				StateLabel = string.Empty;
				BadgeBackground = LockedBadge;
				BadgeVisibility = Visibility.Collapsed;
				break;
		}

		BadgeForeground = BadgeText;
		// Only IsFinish 1 counts as unlocked, and that choice selects the action label. Both
		// buttons stay visible in every state.
		IsUnlocked = task.IsFinish == 1;
		ActionLabel = IsUnlocked ? "继续学习" : "去完成任务";
		ClaimLabel = "领取奖励";
		ActionVisibility = Visibility.Visible;
		ClaimVisibility = Visibility.Visible;
	}

	public int TaskType { get; }
	public string Title { get; }
	public string RewardText { get; }
	public Visibility RewardVisibility { get; }
	public string StateLabel { get; }
	public Visibility BadgeVisibility { get; }
	public bool IsUnlocked { get; }
	public string ActionLabel { get; }
	public string ClaimLabel { get; }
	public Visibility ActionVisibility { get; }
	public Visibility ClaimVisibility { get; }
	public Brush BadgeBackground { get; }
	public Brush BadgeForeground { get; }

	private static SolidColorBrush Create(byte red, byte green, byte blue)
	{
		var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
		brush.Freeze();
		return brush;
	}
}
