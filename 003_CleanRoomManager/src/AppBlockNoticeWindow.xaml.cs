/*
 * Shows a small notice near the bottom-right corner of the work area, saying an app was blocked
 * and why. The app name and reason come from the two command-line words after the notice argument.
 * Setup runs once, on whichever of Loaded or ContentRendered fires first, with _initialized
 * guarding it. It fills in the text, positions the window, fades it in and starts the auto-close
 * timer. A timer tick or a left click starts BeginClose, which fades the window out and closes it
 * only when the fade ends; App then shuts the process down.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CleanRoom.Core.Protocols;

namespace CleanRoom.Manager;

public partial class AppBlockNoticeWindow : Window
{
	private const double ScreenMargin = 18;

	private readonly DispatcherTimer _autoCloseTimer;
	private bool _initialized;
	private bool _closing;

	public AppBlockNoticeWindow()
	{
		InitializeComponent();
		_autoCloseTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
		{
			Interval = TimeSpan.FromSeconds(AppBlockNoticeProtocol.AutoCloseSeconds)
		};
		_autoCloseTimer.Tick += (_, _) => BeginClose();
		MouseLeftButtonDown += (_, _) => BeginClose();
		Loaded += (_, _) => InitializeNotice();
		ContentRendered += (_, _) => InitializeNotice();
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		ShowActivated = false;
	}

	private void InitializeNotice()
	{
		if (_initialized)
		{
			return;
		}

		_initialized = true;
		ApplyNoticeContent();
		MoveToBottomRight();
		FadeIn();
		_autoCloseTimer.Start();
	}

	private void ApplyNoticeContent()
	{
		var (appName, reason) = ReadArguments();
		tvTitle.Text = AppBlockNoticeProtocol.Title;
		tvAppName.Text = string.IsNullOrWhiteSpace(appName) ? "该应用" : appName;
		tvReason.Text = AppBlockNoticeProtocol.DescribeReason(reason);
		tvSubTip.Text = AppBlockNoticeProtocol.SubTip;
	}

	private static (string? AppName, string? Reason) ReadArguments()
	{
		try
		{
			var args = Environment.GetCommandLineArgs();
			for (var i = 0; i < args.Length; i++)
			{
				if (!string.Equals(args[i], AppBlockNoticeProtocol.NoticeArgument, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				// The first word after the notice argument is the app name and the second is the
				// reason. Either one is null when the command line ends early: args [exe, notice,
				// Chat] give (Chat, null).
				var appName = i + 1 < args.Length ? args[i + 1] : null;
				var reason = i + 2 < args.Length ? args[i + 2] : null;
				return (Normalize(appName), Normalize(reason));
			}
		}
		catch
		{
			// 读取通知参数失败时回退默认文案。
		}

		return (null, null);
	}

	private static string? Normalize(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		var trimmed = value.Trim();
		return trimmed.Length == 0 ? null : trimmed;
	}

	private void MoveToBottomRight()
	{
		var area = SystemParameters.WorkArea;
		// ActualHeight is 0 before layout, so a fallback height is used for placement.
		var actualHeight = ActualHeight > 0 ? ActualHeight : 160;
		// The window is aligned to the right and bottom with the margin. Math.Max keeps it at
		// least one margin away from the left and top edges when it is too large for the area.
		Left = Math.Max(area.Left + ScreenMargin, area.Right - Width - ScreenMargin);
		Top = Math.Max(area.Top + ScreenMargin, area.Bottom - actualHeight - ScreenMargin);
	}

	private void FadeIn()
	{
		BeginAnimation(OpacityProperty, new DoubleAnimation
		{
			From = 0,
			To = 1,
			Duration = TimeSpan.FromMilliseconds(180),
			EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
		});
	}

	private void BeginClose()
	{
		if (_closing)
		{
			return;
		}

		// The flag stops a second click or tick from restarting the fade. The timer is stopped so
		// it cannot fire during the fade.
		_closing = true;
		_autoCloseTimer.Stop();
		var fadeOut = new DoubleAnimation
		{
			From = Opacity,
			To = 0,
			Duration = TimeSpan.FromMilliseconds(220),
			EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
		};
		fadeOut.Completed += (_, _) => Close();
		BeginAnimation(OpacityProperty, fadeOut);
	}

	protected override void OnClosed(EventArgs e)
	{
		_autoCloseTimer.Stop();
		base.OnClosed(e);
	}
}
