/*
 * Runs as an always-on-top overlay covering the virtual screen, driven by show and hide commands
 * from a local named-pipe server. On load it shows itself locked with the default tip and starts a
 * two-second timer. While locked, the timer keeps the window visible, restored and topmost. A
 * background loop connects as a pipe client, sends a ready event, reads one message per line and
 * hands each command to the UI thread. Closing is cancelled unless _allowClose is set. After
 * repeated failed cycles while unlocked, the loop shuts the app down.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CleanRoom.Core.Protocols;

namespace CleanRoom.Manager;

public partial class LockScreenWindow : Window
{
	private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);
	/// <summary>
	/// Consecutive failed connect cycles tolerated while unlocked; each cycle waits up to 3 s to
	/// connect and then 2 s before retrying.
	/// </summary>
	private const int MaxIdleReconnectFailures = 15;

	/// <summary>
	/// Cancelled on close to end the pipe loop and any pending connect, read or delay.
	/// </summary>
	private readonly CancellationTokenSource _cts = new();
	private readonly DispatcherTimer _topmostTimer;
	private NamedPipeClientStream? _pipe;
	private StreamReader? _reader;
	private StreamWriter? _writer;
	/// <summary>
	/// True while the overlay should stay up. The timer, OnStateChanged and the exit check in the
	/// pipe loop all read it.
	/// </summary>
	private bool _locked;
	private bool _allowClose;
	private int _connectFailures;
	/// <summary>
	/// End time from the last show message. It is described again on every tick so the text stays
	/// current, and is reset to 0 on hide.
	/// </summary>
	private long _endTime;

	public LockScreenWindow()
	{
		InitializeComponent();
		Loaded += OnLoaded;
		Closing += OnClosing;
		Closed += OnClosed;

		_topmostTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
		{
			Interval = TimeSpan.FromSeconds(2)
		};
		_topmostTimer.Tick += OnTopmostTick;
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		ApplyVirtualScreenBounds();
		// Shows the window locked at once, before any message from the server arrives.
		ApplyState(new LockScreenMessage
		{
			Command = LockScreenProtocol.CommandShow,
			Tip = LockScreenProtocol.DefaultTip,
			Locked = true
		});
		_topmostTimer.Start();
		// The pipe loop runs on the thread pool and is not awaited; it handles its own exceptions.
		_ = Task.Run(() => RunPipeLoopAsync(_cts.Token));
	}

	private void ApplyVirtualScreenBounds()
	{
		WindowState = WindowState.Normal;
		Left = SystemParameters.VirtualScreenLeft;
		Top = SystemParameters.VirtualScreenTop;
		// Width and height are at least the primary screen size.
		Width = Math.Max(SystemParameters.VirtualScreenWidth, SystemParameters.PrimaryScreenWidth);
		Height = Math.Max(SystemParameters.VirtualScreenHeight, SystemParameters.PrimaryScreenHeight);
	}

	private void ApplyState(LockScreenMessage message)
	{
		// Any show message locks the overlay; the message's Locked field is not read here.
		_locked = true;
		tvLockTip.Text = string.IsNullOrWhiteSpace(message.Tip)
			? LockScreenProtocol.DefaultTip
			: message.Tip;
		_endTime = message.EndTime;
		ApplyEndTime();
		ApplyBackground(message.Background);

		if (!IsVisible)
		{
			Show();
		}

		if (WindowState == WindowState.Minimized)
		{
			WindowState = WindowState.Normal;
		}

		Topmost = true;
		// The timer stops itself on a tick once the overlay is unlocked, so a new show command
		// must restart it.
		if (!_topmostTimer.IsEnabled)
		{
			_topmostTimer.Start();
		}
	}

	private void ApplyEndTime()
	{
		var text = LockScreenProtocol.DescribeEndTime(_endTime, DateTimeOffset.Now);
		if (string.IsNullOrEmpty(text))
		{
			tvLockEnd.Text = string.Empty;
			bdLockEnd.Visibility = Visibility.Collapsed;
			return;
		}

		tvLockEnd.Text = text;
		bdLockEnd.Visibility = Visibility.Visible;
	}

	private void HideOverlay()
	{
		_locked = false;
		_endTime = 0;
		// Hiding keeps the process and the pipe alive for a later show command; the timer stops
		// itself on its next tick.
		Hide();
		if (WindowState == WindowState.Minimized)
		{
			WindowState = WindowState.Normal;
		}
	}

	private void ApplyBackground(string? path)
	{
		// A blank or missing path clears the background instead of failing.
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
		{
			BackgroundImage.Source = null;
			BackgroundImage.Visibility = Visibility.Collapsed;
			return;
		}

		try
		{
			var bitmap = new BitmapImage();
			bitmap.BeginInit();
			// OnLoad reads the whole file during EndInit, so the file is not held open. Freezing
			// makes the image read-only.
			bitmap.CacheOption = BitmapCacheOption.OnLoad;
			bitmap.UriSource = new Uri(path, UriKind.Absolute);
			bitmap.EndInit();
			bitmap.Freeze();
			BackgroundImage.Source = bitmap;
			BackgroundImage.Visibility = Visibility.Visible;
		}
		catch
		{
			BackgroundImage.Source = null;
			BackgroundImage.Visibility = Visibility.Collapsed;
		}
	}

	private void OnTopmostTick(object? sender, EventArgs e)
	{
		if (!_locked)
		{
			_topmostTimer.Stop();
			return;
		}

		if (!IsVisible)
		{
			Show();
		}

		if (WindowState == WindowState.Minimized)
		{
			WindowState = WindowState.Normal;
		}

		ApplyEndTime();
		// 轻推顶层，压制迟到的弹出层。
		Topmost = false;
		Topmost = true;
	}

	/// <summary>锁屏期间禁止最小化：有人点了最小化也会被 OnStateChanged 还原。</summary>
	protected override void OnStateChanged(EventArgs e)
	{
		base.OnStateChanged(e);
		if (_locked && WindowState == WindowState.Minimized)
		{
			WindowState = WindowState.Normal;
		}
	}

	private void OnClosing(object? sender, CancelEventArgs e)
	{
		if (_allowClose)
		{
			return;
		}

		// Every close attempt is refused unless _allowClose is set, and the window is put back on
		// top.
		e.Cancel = true;
		Topmost = true;
	}

	private void OnClosed(object? sender, EventArgs e)
	{
		_allowClose = true;
		_topmostTimer.Stop();
		// Cancellation ends the loop's pending waits, and DisposePipe closes the current
		// connection.
		_cts.Cancel();
		DisposePipe();
	}

	private async Task RunPipeLoopAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				await ConnectAndPumpAsync(cancellationToken);
				// A session that ends normally, when the server closes the pipe, resets the
				// failure count.
				_connectFailures = 0;
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				break;
			}
			catch
			{
				// 管道断开或用户会话切换：记录失败次数并等待重连。
				_connectFailures++;
			}
			finally
			{
				DisposePipe();
			}

			// 未锁屏且托盘侧长时间没有监听管道时自退，避免离线孤儿进程。
			if (!_locked && _connectFailures >= MaxIdleReconnectFailures)
			{
				// Shutdown has to run on the UI thread, so it is invoked through the dispatcher.
				await Dispatcher.InvokeAsync(RequestExit);
				return;
			}

			try
			{
				// The delay takes the token so that closing does not wait out the reconnect pause.
				await Task.Delay(ReconnectDelay, cancellationToken);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}

	private async Task ConnectAndPumpAsync(CancellationToken cancellationToken)
	{
		// The dot means the local machine; asynchronous options allow cancellable reads.
		var pipe = new NamedPipeClientStream(".", LockScreenProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
		_pipe = pipe;

		await pipe.ConnectAsync(3000, cancellationToken);
		// A successful connect resets the counter even if the session later fails.
		_connectFailures = 0;
		// UTF-8 without a BOM on both sides. leaveOpen lets DisposePipe dispose the reader, writer
		// and pipe separately.
		_reader = new StreamReader(pipe, new UTF8Encoding(false), false, bufferSize: 8192, leaveOpen: true);
		_writer = new StreamWriter(pipe, new UTF8Encoding(false), 8192, leaveOpen: true)
		{
			AutoFlush = true,
			NewLine = "\n"
		};

		// Announces readiness before reading any command; the result of the send is not checked.
		await SendAsync(new LockScreenMessage { Event = LockScreenProtocol.EventReady }, cancellationToken);

		while (!cancellationToken.IsCancellationRequested)
		{
			var line = await _reader.ReadLineAsync(cancellationToken);
			// A null line means the server closed the pipe. The method returns normally, and the
			// loop reconnects after the delay.
			if (line == null)
			{
				break;
			}

			var message = LockScreenProtocol.Deserialize(line);
			// Lines that fail to parse are skipped.
			if (message == null)
			{
				continue;
			}

			// Awaiting each dispatch applies commands in the order they arrived.
			await DispatchAsync(message, cancellationToken);
		}
	}

	private Task DispatchAsync(LockScreenMessage message, CancellationToken cancellationToken)
	{
		if (string.Equals(message.Command, LockScreenProtocol.CommandShow, StringComparison.OrdinalIgnoreCase))
		{
			return Dispatcher.InvokeAsync(() => ApplyState(message)).Task;
		}

		if (string.Equals(message.Command, LockScreenProtocol.CommandHide, StringComparison.OrdinalIgnoreCase))
		{
			return Dispatcher.InvokeAsync(HideOverlay).Task;
		}

		// Commands are matched ignoring case; anything other than show or hide is ignored.
		return Task.CompletedTask;
	}

	private async Task<bool> SendAsync(LockScreenMessage message, CancellationToken cancellationToken)
	{
		var writer = _writer;
		if (writer == null)
		{
			return false;
		}

		try
		{
			// Write and flush failures of the listed exception types return false instead of
			// throwing.
			await writer.WriteLineAsync(LockScreenProtocol.Serialize(message));
			await writer.FlushAsync(cancellationToken);
			return true;
		}
		catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or NotSupportedException)
		{
			return false;
		}
	}

	private void RequestExit()
	{
		_allowClose = true;
		Application.Current?.Shutdown();
	}

	private void DisposePipe()
	{
		// Each part is disposed in its own try, so one failure does not skip the rest; the fields
		// are cleared afterwards.
		try
		{
			_writer?.Dispose();
		}
		catch (IOException)
		{
		}
		catch (ObjectDisposedException)
		{
		}

		try
		{
			_reader?.Dispose();
		}
		catch (IOException)
		{
		}
		catch (ObjectDisposedException)
		{
		}

		try
		{
			_pipe?.Dispose();
		}
		catch (IOException)
		{
		}
		catch (ObjectDisposedException)
		{
		}

		_writer = null;
		_reader = null;
		_pipe = null;
	}
}
