namespace CleanRoom.Core.Protocols;

/// <summary>客户端可通过管道发送的命令。</summary>
public enum PipeCommand
{
    /// <summary>获取设备设置。</summary>
    GetSettings,
    /// <summary>保存设备设置。</summary>
    SaveSettings,
    /// <summary>创建绑定验证码。</summary>
    CreateBindingCode,
    /// <summary>获取绑定二维码。</summary>
    GetBindingQrCode,
    /// <summary>绑定家庭账号。</summary>
    BindFamilyAccount,
    /// <summary>获取审计记录。</summary>
    GetAuditEntries,
    /// <summary>获取后台服务状态。</summary>
    GetServiceStatus,
    /// <summary>验证设备登录。</summary>
    TestDeviceLogin,
    /// <summary>清除登录密钥。</summary>
    ClearLoginSecret,
    /// <summary>获取登录信息。</summary>
    GetLoginInfo,
    /// <summary>激活保护。</summary>
    ActivateProtection,
    /// <summary>获取应用策略概览。</summary>
    GetAppPolicyOverview,
    /// <summary>获取临时任务列表。</summary>
    GetElasticTasks,
    /// <summary>完成一个临时任务。</summary>
    FinishElasticTask,
    /// <summary>切换弹性模式。</summary>
    SwitchFlexibleMode,
    /// <summary>获取学习工具的网页地址。</summary>
    GetStudyWebUrl
}
