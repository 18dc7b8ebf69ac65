using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using CleanRoom.Core.Models;
using CleanRoom.Core.Protocols;
using CleanRoom.Core.Services;
using CleanRoom.Manager.ViewModels;
using QRCoder;

namespace CleanRoom.Manager;

/// <summary>
/// 主窗口：应用、弹性任务、绑定、设置四个页签，全部经控制管道向服务取数和下令。
/// </summary>
public partial class MainWindow : Window
{
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	private readonly PipeClient _client = new();
	private readonly MainViewModel _viewModel = new();
	private string _deviceId = string.Empty;
	private StudyWebWindow? _studyWindow;

	public MainWindow()
	{
		InitializeComponent();
		DataContext = _viewModel;
		Loaded += async (_, _) =>
		{
			await RefreshStatusAsync();
			await RefreshAppsAsync();
			await RefreshTasksAsync();
			await RefreshQrAsync(null);
			await RefreshSettingsAsync();
		};
	}

	private sealed record ServiceStatus(string Version, BindingState BindingState, bool Enforcing, string KidName);

	private sealed record LoginInfo(string DeviceId, long ServerDeviceId, string ServerUrl, bool HasManualSecret, bool LoggedIn);

	private sealed record BindingCode(string Code, int ExpireSeconds);

	private sealed record QrContent(string Content);

	private sealed record ClaimResult(List<int> ClaimedTypes, long RewardSeconds);

	/// <summary>
	/// Runs one pipe call; a refused or failed call shows its error in the message line and gives null.
	/// </summary>
	private async Task<PipeResponse?> CallAsync(Func<Task<PipeResponse>> call)
	{
		try
		{
			var response = await call();
			MessageText.Text = response.Success ? string.Empty : response.Error ?? "操作失败";
			return response.Success ? response : null;
		}
		catch (Exception ex) when (ex is IOException or TimeoutException or JsonException or InvalidDataException or OperationCanceledException)
		{
			MessageText.Text = ex.Message;
			return null;
		}
	}

	private async Task<T?> QueryAsync<T>(Func<Task<PipeResponse>> call) where T : class
	{
		var response = await CallAsync(call);
		return response?.Payload is null ? null : JsonSerializer.Deserialize<T>(response.Payload, Json);
	}

	private async Task RefreshStatusAsync()
	{
		var status = await QueryAsync<ServiceStatus>(() => _client.GetStatusAsync());
		_viewModel.Status = status is null
			? "未连接服务"
			: $"已连接服务 · 版本 {status.Version} · {(status.BindingState == BindingState.Bound ? "已绑定" : "未绑定")} {status.KidName} · {(status.Enforcing ? "管控中" : "未管控")}";
	}

	private async Task RefreshAppsAsync()
	{
		var overview = await QueryAsync<AppPolicyOverview>(() => _client.GetAppPolicyOverviewAsync());
		if (overview is null)
		{
			return;
		}

		var mode = string.IsNullOrEmpty(overview.ModeName) ? "当前无生效时段" : overview.ModeName;
		AppSummary.Text = $"{mode} · 允许 {overview.AllowedCount} · 限时 {overview.LimitedCount} · 禁用 {overview.BlockedCount}";
		AppList.ItemsSource = overview.Apps.Select(item => new AppListRow(item)).ToList();
	}

	private async Task RefreshTasksAsync()
	{
		var overview = await QueryAsync<FlexibleOverview>(() => _client.GetElasticTasksAsync());
		if (overview is null)
		{
			return;
		}

		FlexibleState.Text = overview.StateSummary;
		FlexibleTime.Text = overview.TimeSummary;
		FlexibleTime.Visibility = overview.TimeSummaryVisibility;
		TasksError.Text = overview.TasksError ?? string.Empty;
		TaskList.ItemsSource = overview.Tasks.Select(task => new ElasticTaskRow(task)).ToList();
	}

	private async Task RefreshQrAsync(string? serverUrl)
	{
		var qr = await QueryAsync<QrContent>(() => _client.GetBindingQrCodeAsync(serverUrl));
		if (qr is null)
		{
			return;
		}

		var image = new BitmapImage();
		image.BeginInit();
		image.CacheOption = BitmapCacheOption.OnLoad;
		image.StreamSource = new MemoryStream(PngByteQRCodeHelper.GetQRCode(qr.Content, QRCodeGenerator.ECCLevel.M, 8));
		image.EndInit();
		QrImage.Source = image;
	}

	private async Task RefreshSettingsAsync()
	{
		var login = await QueryAsync<LoginInfo>(() => _client.GetLoginInfoAsync());
		if (login is not null)
		{
			_deviceId = login.DeviceId;
			ServerUrlBox.Text = login.ServerUrl;
			LoginInfoText.Text = $"设备编号：{login.DeviceId}\n服务器设备号：{login.ServerDeviceId}\n服务器：{login.ServerUrl}\n"
				+ $"手动登录密钥：{(login.HasManualSecret ? "已设置" : "未设置")} · {(login.LoggedIn ? "已登录" : "未登录")}";
		}

		var settings = await QueryAsync<AppSettings>(() => _client.GetSettingsAsync());
		if (settings is not null)
		{
			ProtectionCheck.IsChecked = settings.ProtectionEnabled;
		}
	}

	private async void RefreshApps_Click(object sender, RoutedEventArgs e) => await RefreshAppsAsync();

	private async void RefreshTasks_Click(object sender, RoutedEventArgs e) => await RefreshTasksAsync();

	private async void StudyMode_Click(object sender, RoutedEventArgs e) => await SwitchModeAsync(true, true);

	private async void LeisureMode_Click(object sender, RoutedEventArgs e) => await SwitchModeAsync(true, false);

	private async void CloseMode_Click(object sender, RoutedEventArgs e) => await SwitchModeAsync(false, false);

	private async Task SwitchModeAsync(bool enable, bool isStudy)
	{
		if (await CallAsync(() => _client.SwitchFlexibleModeAsync(enable, isStudy)) is not null)
		{
			await RefreshTasksAsync();
		}
	}

	private async void TaskAction_Click(object sender, RoutedEventArgs e)
	{
		var info = await QueryAsync<StudyWebInfo>(() => _client.GetStudyWebUrlAsync());
		if (info is null)
		{
			return;
		}

		if (_studyWindow is null)
		{
			_studyWindow = new StudyWebWindow { Owner = this };
			_studyWindow.Closed += (_, _) => _studyWindow = null;
		}

		_studyWindow.Show();
		_studyWindow.Activate();
		_studyWindow.Navigate(info.Url);
	}

	private async void Claim_Click(object sender, RoutedEventArgs e)
	{
		var claim = await QueryAsync<ClaimResult>(() => _client.FinishElasticTaskAsync());
		if (claim is not null)
		{
			await RefreshTasksAsync();
			MessageText.Text = $"已领取奖励：{DurationText.Describe(claim.RewardSeconds)}";
		}
	}

	private async void RefreshQr_Click(object sender, RoutedEventArgs e) =>
		await RefreshQrAsync(string.IsNullOrWhiteSpace(ServerUrlBox.Text) ? null : ServerUrlBox.Text.Trim());

	private async void CreateCode_Click(object sender, RoutedEventArgs e)
	{
		var code = await QueryAsync<BindingCode>(() => _client.CreateBindingCodeAsync(BindingPasswordBox.Password, _deviceId, ServerUrlBox.Text.Trim()));
		if (code is not null)
		{
			BindingCodeText.Text = $"绑定码 {code.Code}（{DurationText.Describe(code.ExpireSeconds)}内有效）";
		}
	}

	private async void BindAccount_Click(object sender, RoutedEventArgs e)
	{
		if (await CallAsync(() => _client.BindFamilyAccountAsync(AccountBox.Text.Trim(), AccountPasswordBox.Password)) is not null)
		{
			await RefreshStatusAsync();
		}
	}

	private async void TestLogin_Click(object sender, RoutedEventArgs e)
	{
		if (await CallAsync(() => _client.TestDeviceLoginAsync(SecretBox.Text.Trim())) is not null)
		{
			await RefreshSettingsAsync();
		}
	}

	private async void ClearSecret_Click(object sender, RoutedEventArgs e)
	{
		if (await CallAsync(() => _client.ClearLoginSecretAsync()) is not null)
		{
			await RefreshSettingsAsync();
		}
	}

	private async void Activate_Click(object sender, RoutedEventArgs e)
	{
		if (await CallAsync(() => _client.ActivateProtectionAsync()) is not null)
		{
			await RefreshStatusAsync();
			await RefreshSettingsAsync();
		}
	}

	private async void SaveSettings_Click(object sender, RoutedEventArgs e)
	{
		var settings = await QueryAsync<AppSettings>(() => _client.GetSettingsAsync());
		if (settings is null)
		{
			return;
		}

		settings.ProtectionEnabled = ProtectionCheck.IsChecked == true;
		if (await CallAsync(() => _client.SaveSettingsAsync(SettingsPasswordBox.Password, settings)) is not null)
		{
			await RefreshStatusAsync();
		}
	}
}
