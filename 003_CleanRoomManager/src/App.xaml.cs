/*
 * Opens one of three windows depending on the command-line arguments. The lock-screen argument is
 * checked first, so it wins when both special arguments are present. The block-notice argument
 * comes next, and MainWindow opens otherwise. Both special modes switch to explicit shutdown, so
 * the process ends only when Shutdown is called; the notice window calls it when it closes.
 */
using System.Linq;
using System.Windows;
using CleanRoom.Core.Protocols;

namespace CleanRoom.Manager
{
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			if (IsLockScreenMode(e.Args))
			{
				// The lock screen can hide itself and wait for a later show command, so having no
				// visible window must not end the process; it calls Shutdown itself through
				// RequestExit.
				ShutdownMode = ShutdownMode.OnExplicitShutdown;
				var window = new LockScreenWindow();
				MainWindow = window;
				window.Show();
				return;
			}

			if (IsAppBlockNoticeMode(e.Args))
			{
				ShutdownMode = ShutdownMode.OnExplicitShutdown;
				var window = new AppBlockNoticeWindow();
				MainWindow = window;
				window.Closed += (_, _) => Shutdown();
				window.Show();
				return;
			}

			var main = new MainWindow();
			MainWindow = main;
			main.Show();
		}

		private static bool IsLockScreenMode(string[] args)
		{
			// Both the startup args and the full process command line are searched, ignoring case,
			// so the argument is found in either.
			return args.Any(arg => string.Equals(arg, LockScreenProtocol.PageArgument, StringComparison.OrdinalIgnoreCase))
				|| Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, LockScreenProtocol.PageArgument, StringComparison.OrdinalIgnoreCase));
		}

		private static bool IsAppBlockNoticeMode(string[] args)
		{
			return args.Any(arg => string.Equals(arg, AppBlockNoticeProtocol.NoticeArgument, StringComparison.OrdinalIgnoreCase))
				|| Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, AppBlockNoticeProtocol.NoticeArgument, StringComparison.OrdinalIgnoreCase));
		}
	}
}
