using CleanRoom.Core.Models;
using CleanRoom.Core.Protocols;

namespace CleanRoom.Service;

public sealed class PushActionDispatcher
{
    public Task HandleAsync(FormalPush push, string source, CancellationToken cancellationToken) => throw new NotImplementedException();
}
public sealed class ScreenCaptureService
{
    public static int RunHelper() => throw new NotImplementedException();
}
public sealed class HostsRuleEnforcer { }
public static class SessionAgent { public static int Run() => throw new NotImplementedException(); }
public static class SessionLauncher
{
    public static IReadOnlyList<int> GetActiveSessions() => throw new NotImplementedException();
    public static int LaunchProcessInSession(int sessionId, string executablePath, string arguments) => throw new NotImplementedException();
}
public static class ServiceInstaller
{
    public enum ProtectionTarget { ProgramDirectory, DataDirectory }
    public static int Install(string servicePath, string watchdogPath) => throw new NotImplementedException();
    public static int Uninstall() => throw new NotImplementedException();
    public static void ProtectDirectory(string path, ProtectionTarget target) => throw new NotImplementedException();
}
