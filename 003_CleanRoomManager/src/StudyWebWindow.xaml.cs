/*
 * Shows a study page in an embedded WebView2 browser, and switches to a fallback panel with an
 * error text when the runtime is missing or start-up fails. Navigate stores the latest address
 * and, if the window is not loaded yet, puts off loading until the Loaded event. NavigateCoreAsync
 * starts the browser once through EnsureBrowserAsync and then sets its Source. _currentUrl is
 * shared by navigation, the reload button and the button that opens the page in the default
 * browser. The browser is disposed when the window closes.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace CleanRoom.Manager;

/// <summary>
/// 内嵌学习页。
/// </summary>
public partial class StudyWebWindow : Window
{
    /// <summary>
    /// True only while EnsureBrowserAsync is running; _ready becomes true after the first
    /// successful start and is never reset.
    /// </summary>
    private bool _initializing;
    private bool _ready;
    private string? _currentUrl;
    /// <summary>
    /// Holds the single Loaded handler, so that calls made before the window loads subscribe only
    /// once.
    /// </summary>
    private RoutedEventHandler? _pendingNavigate;

    public StudyWebWindow()
    {
        InitializeComponent();
        Closed += (_, _) =>
        {
            // Frees the browser's resources when the window closes.
            Browser.Dispose();
        };
    }

    /// <summary>加载学习页地址。</summary>
    public void Navigate(string url)
    {
        _currentUrl = url;
        if (!IsLoaded)
        {
            // For example, Navigate("a") then Navigate("b") before loading leaves one handler,
            // which loads "b" because it reads _currentUrl when it fires.
            if (_pendingNavigate is not null) return;
            _pendingNavigate = (_, _) =>
            {
                // The handler removes itself, so a later Loaded event does not navigate again.
                Loaded -= _pendingNavigate;
                _pendingNavigate = null;
                _ = NavigateCoreAsync(_currentUrl);
            };
            Loaded += _pendingNavigate;
            return;
        }

        _ = NavigateCoreAsync(url);
    }

    private async Task NavigateCoreAsync(string url)
    {
        // False means start-up failed and the fallback panel is already shown, or another call is
        // still starting the browser.
        if (!await EnsureBrowserAsync()) return;
        try
        {
            StatusText.Text = "正在加载…";
            FallbackPanel.Visibility = Visibility.Collapsed;
            Browser.Visibility = Visibility.Visible;
            // The latest address wins: a call dropped while the browser was initializing set it.
            Browser.Source = new Uri(_currentUrl ?? url);
        }
        catch (Exception ex)
        {
            // An address that is not a valid absolute URI makes the Uri constructor throw, and the
            // error text then appears in the fallback panel.
            ShowFallback("学习页打开失败", ex.Message);
        }
    }

    private async Task<bool> EnsureBrowserAsync()
    {
        if (_ready) return true;
        // A call made while initialization is still in progress returns false; the first call then
        // navigates to the latest address.
        if (_initializing) return false;
        _initializing = true;
        try
        {
            // Browser profile data lives under LocalApplicationData\CleanRoom\WebView2;
            // CreateDirectory does nothing if the folder already exists.
            var dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CleanRoom",
                "WebView2");
            Directory.CreateDirectory(dataFolder);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: dataFolder);
            await Browser.EnsureCoreWebView2Async(environment);
            // The handlers are attached only here, and the _ready check stops this code from
            // running a second time.
            Browser.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                // 禁止弹出新窗口，一律在当前窗口导航。
                e.Handled = true;
                Browser.CoreWebView2.Navigate(e.Uri);
            };
            Browser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            _ready = true;
            return true;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowFallback("本机缺少内嵌浏览器内核", "请安装 Microsoft Edge WebView2 运行时后重试，也可以先在默认浏览器中打开学习页。");
            return false;
        }
        catch (Exception ex)
        {
            ShowFallback("内嵌浏览器初始化失败", ex.Message);
            return false;
        }
        finally
        {
            // Clearing the flag even after a failure lets a later Navigate or Reload try to start
            // the browser again.
            _initializing = false;
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // 这里只反映页面加载状态。
        StatusText.Text = e.IsSuccess
            ? "任务完成后请回到「lanleto」点击「领取奖励」"
            : $"页面加载失败：{e.WebErrorStatus}";
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        ReloadButton.IsEnabled = false;
        try
        {
            // A running browser reloads its current page; otherwise a stored address triggers a
            // fresh start-up and navigation.
            if (_ready) Browser.Reload();
            else if (_currentUrl is not null) _ = NavigateCoreAsync(_currentUrl);
        }
        finally
        {
            ReloadButton.IsEnabled = true;
        }
    }

    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentUrl)) return;
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with the default browser.
            Process.Start(new ProcessStartInfo(_currentUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开默认浏览器失败：" + ex.Message, "学科助手", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ShowFallback(string title, string detail)
    {
        // The detail text appears both in the status line and in the fallback panel.
        StatusText.Text = detail;
        FallbackTitle.Text = title;
        FallbackDetail.Text = detail;
        Browser.Visibility = Visibility.Collapsed;
        FallbackPanel.Visibility = Visibility.Visible;
    }
}
