using System.Security.Principal;
using CleanRoom.Core.Services;
using CleanRoom.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // Switches are matched case-insensitively anywhere in args, in this order, and the first
        // match wins. An argument list with none of them starts the hosted service.
        if (args.Any(argument => string.Equals(argument, "--version", StringComparison.OrdinalIgnoreCase)))
        {
            // 纯只读元数据输出：不依赖服务常规启动链路
            Console.WriteLine(typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown");
            return 0;
        }

        if (args.Any(argument => string.Equals(argument, "--install", StringComparison.OrdinalIgnoreCase)))
        {
            // The install, uninstall and protect-directory modes all throw
            // UnauthorizedAccessException unless elevated, before anything on disk or in the
            // service manager changes.
            EnsureAdministrator();
            var servicePath = Environment.ProcessPath ?? throw new InvalidOperationException("无法确定服务程序路径");
            var watchdogPath = Path.Combine(AppContext.BaseDirectory, "CleanRoom.Watchdog.exe");
            return ServiceInstaller.Install(servicePath, watchdogPath);
        }

        if (args.Any(argument => string.Equals(argument, "--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            EnsureAdministrator();
            // 绑定态卸载防护：绑定态下必须先由管理端解绑
            if (IsDeviceBound())
            {
                throw new InvalidOperationException(
                    "设备当前处于绑定状态，禁止直接卸载。请先通过家长/学校管理端解除绑定后再卸载。");
            }
            // Reached only when settings read as unbound. A read failure counts as bound, so
            // uninstall is refused.
            return ServiceInstaller.Uninstall();
        }

        if (args.Any(argument => string.Equals(argument, "--protect-directory", StringComparison.OrdinalIgnoreCase)))
        {
            EnsureAdministrator();
            ServiceInstaller.ProtectDirectory(AppContext.BaseDirectory, ServiceInstaller.ProtectionTarget.ProgramDirectory);
            // This CommonApplicationData\CleanRoom folder is the same one used for audit.log and
            // settings.json.
            ServiceInstaller.ProtectDirectory(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CleanRoom"),
                ServiceInstaller.ProtectionTarget.DataDirectory);
            return 0;
        }

        if (args.Any(argument => string.Equals(argument, "--session-agent", StringComparison.OrdinalIgnoreCase)))
        {
            // The helper modes return before the host is built, so no hosted services or
            // registered singletons exist in those processes.
            return SessionAgent.Run();
        }

        if (args.Any(argument => string.Equals(argument, "--screen-capture", StringComparison.OrdinalIgnoreCase)))
        {
            return ScreenCaptureService.RunHelper();
        }

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "CleanRoom.Service");
        builder.Services.AddHostedService<Worker>();
        builder.Services.AddSingleton(_ => new AuditLogger(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CleanRoom", "audit.log")));
        builder.Services.AddSingleton<PasswordHasher>();
        builder.Services.AddSingleton<DeviceIdentityService>();
        builder.Services.AddSingleton(serviceProvider =>
        {
            var store = new JsonSettingsStore();
            // 注册恢复审计回调：JsonSettingsStore 执行设置恢复时由 AuditLogger 记录审计。
            store.RegisterRecoveryAudit(serviceProvider.GetRequiredService<AuditLogger>());
            return store;
        });
        builder.Services.AddHostedService<NamedPipeServer>();
        builder.Services.AddHostedService<EnforcementWorker>();
        builder.Services.AddHostedService<PolicySyncWorker>();
        // PushActionDispatcher 为单例，供推送 worker 执行动作。
        builder.Services.AddSingleton<PushActionDispatcher>();
        builder.Services.AddHostedService<MqttPushWorker>();
        builder.Services.AddHostedService<WatchdogKeeper>();
        builder.Services.AddSingleton<ForegroundMonitor>();
        // Registered as a singleton and then as a hosted service resolving that same instance. The
        // running monitor is then the one injected elsewhere;
        // AddHostedService<ForegroundMonitor>() alone would create a separate instance.
        builder.Services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<ForegroundMonitor>());
        builder.Services.AddSingleton<ScreenCaptureService>();
        builder.Services.AddSingleton<LockScreenService>();
        builder.Services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<LockScreenService>());
        // Named client "formal" with a 15-second timeout, handed to FormalServerClient through the
        // factory.
        builder.Services.AddHttpClient("formal", client => client.Timeout = TimeSpan.FromSeconds(15));
        builder.Services.AddSingleton(serviceProvider => new FormalServerClient(
            serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient("formal")));
        builder.Services.AddSingleton<TimePlanEvaluator>();
        builder.Services.AddSingleton<AppRuleEvaluator>();
        builder.Services.AddSingleton<LimitedUsageStore>();
        builder.Services.AddSingleton<HostsRuleEnforcer>();
        builder.Services.AddSingleton<BrowserPolicyEnforcer>();
        // 拦截应用提示（右下角气泡）。
        builder.Services.AddSingleton<AppBlockNoticeService>();
        var host = builder.Build();
        await host.RunAsync();
        return 0;
    }

    internal static void EnsureAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UnauthorizedAccessException("此操作需要管理员权限");
        }
    }

    /// <summary>
    /// 本地判定设备是否处于绑定状态（读 settings.json）。
    /// 任何读取异常均保守视为绑定态，防止异常绕过卸载防护。
    /// </summary>
    internal static bool IsDeviceBound()
    {
        var settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CleanRoom",
            "settings.json");
        try
        {
            var store = new JsonSettingsStore();
            // Blocks synchronously; this only runs on the uninstall command-line path, where no
            // host is running.
            var settings = store.LoadAsync(settingsPath).GetAwaiter().GetResult();
            return settings.BindingState == CleanRoom.Core.Models.BindingState.Bound;
        }
        catch
        {
            // Any exception here counts as bound, so uninstall stays blocked.
            return true;
        }
    }
}
