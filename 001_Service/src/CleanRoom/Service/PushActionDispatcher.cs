using CleanRoom.Core.Models;
using CleanRoom.Core.Protocols;
using CleanRoom.Core.Services;
using Microsoft.Extensions.Logging;

namespace CleanRoom.Service;

/// <summary>执行管理端推送的动作：同步、锁屏、结束应用、截屏、弹性模式、解绑。</summary>
public sealed class PushActionDispatcher(
    ILogger<PushActionDispatcher> logger,
    JsonSettingsStore store,
    AuditLogger audit,
    AppBlockNoticeService notices,
    ScreenCaptureService screenCapture,
    FormalServerClient server)
{
    public async Task HandleAsync(FormalPush push, string source, CancellationToken cancellationToken)
    {
        await audit.WriteAsync(new AuditEntry(DateTimeOffset.Now, "parent", "push:" + push.Action, push.PackageName, source), cancellationToken);
        var path = JsonSettingsStore.SettingsPath;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        switch (push.Action)
        {
            case "sync_policy":
                await store.UpdateAsync(path, settings => settings.ForceFullInit = true, cancellationToken);
                break;
            case "lock_screen":
            case "unlock_screen":
                var locked = push.Action == "lock_screen";
                await store.UpdateAsync(path, settings =>
                {
                    settings.LockScreenStatus = locked;
                    settings.LockScreenSource = locked ? source : string.Empty;
                    settings.LockScreenTip = locked ? push.Tip : string.Empty;
                    settings.LockScreenUpdatedUnixSeconds = now;
                }, cancellationToken);
                break;
            case "kill_app":
                var current = await store.LoadAsync(path, cancellationToken);
                var names = EnforcementWorker.ProcessNamesOf(current, push.PackageName, WindowsAppCatalog.CollectInstalledApps());
                await EnforcementWorker.StopProcessesByName(names, AppBlockNoticeProtocol.ParentKillReason, notices, audit);
                break;
            case "screenshot":
                var png = await screenCapture.CaptureAsync(cancellationToken);
                if (png is not null)
                {
                    await server.UploadScreenshotAsync(await store.LoadAsync(path, cancellationToken), png, cancellationToken);
                }

                break;
            case "flexible_play":
                await store.UpdateAsync(path, settings => settings.FlexiblePlayOpened = push.Enable, cancellationToken);
                break;
            case "unbind":
                await store.UpdateAsync(path, settings =>
                {
                    settings.BindingState = BindingState.Unbound;
                    settings.ServerDeviceId = settings.KidId = settings.MemberId = settings.SchoolId = 0;
                    settings.ServerToken = string.Empty;
                }, cancellationToken);
                break;
            default:
                logger.LogInformation("忽略未知推送动作 {Action}（来源 {Source}）", push.Action, source);
                break;
        }
    }
}
