/*
 * Turns one AppPolicyItem into the display strings and shared, frozen badge brushes for a row of
 * the app policy list. Every value is computed once in the constructor.
 */
using System.Windows;
using System.Windows.Media;
using CleanRoom.Core.Services;

namespace CleanRoom.Manager;

public sealed class AppListRow
{
	private static readonly SolidColorBrush AllowedBadge = Create(0xE7, 0xF6, 0xEC);
	private static readonly SolidColorBrush AllowedText = Create(0x15, 0x80, 0x3D);
	private static readonly SolidColorBrush LimitedBadge = Create(0xFE, 0xF3, 0xE2);
	private static readonly SolidColorBrush LimitedText = Create(0xB4, 0x53, 0x09);
	private static readonly SolidColorBrush BlockedBadge = Create(0xFD, 0xEC, 0xEC);
	private static readonly SolidColorBrush BlockedText = Create(0xB9, 0x1C, 0x1C);

	public AppListRow(AppPolicyItem item)
	{
		// A blank app name falls back to the package name. Meta repeats the package name only when
		// it differs from the app name, ignoring case, so a row whose app and package names are
		// equal shows that name once.
		Title = string.IsNullOrWhiteSpace(item.AppName) ? item.PackageName : item.AppName;
		Meta = string.Equals(item.AppName, item.PackageName, StringComparison.OrdinalIgnoreCase)
			? string.Empty
			: item.PackageName;
		StateLabel = item.StateLabel;
		// Any state other than Limited or Blocked gets the allowed brushes.
		BadgeBackground = item.State switch
		{
			AppPolicyState.Limited => LimitedBadge,
			AppPolicyState.Blocked => BlockedBadge,
			_ => AllowedBadge
		};
		BadgeForeground = item.State switch
		{
			AppPolicyState.Limited => LimitedText,
			AppPolicyState.Blocked => BlockedText,
			_ => AllowedText
		};
		// Only limited apps add the used and limit durations after the reason.
		Detail = item.State == AppPolicyState.Limited
			? $"{item.Reason} · 已用 {AppPolicyOverviewBuilder.DescribeDuration(item.UsedTimeSeconds)} / 限时 {AppPolicyOverviewBuilder.DescribeDuration(item.LimitTimeSeconds)}"
			: item.Reason;
	}

	public string Title { get; }

	public string Meta { get; }

	public string StateLabel { get; }

	public string Detail { get; }

	public Brush BadgeBackground { get; }

	public Brush BadgeForeground { get; }

	private static SolidColorBrush Create(byte red, byte green, byte blue)
	{
		var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
		// Frozen brushes are read-only, so the static instances can be shared by every row.
		brush.Freeze();
		return brush;
	}
}
