using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CleanRoom.Service;

/// <summary>安装、卸载服务与看门狗，并收紧程序目录和数据目录的权限。</summary>
public static class ServiceInstaller
{
    public enum ProtectionTarget { ProgramDirectory, DataDirectory }

    private const string ServiceName = "CleanRoom.Service";
    private const string WatchdogName = "CleanRoom.Watchdog";

    public static int Install(string servicePath, string watchdogPath)
    {
        var code = InstallService(ServiceName, servicePath);
        return code != 0 || !File.Exists(watchdogPath) ? code : InstallService(WatchdogName, watchdogPath);
    }

    public static int Uninstall()
    {
        // The watchdog goes first, or it would start the service again.
        RunSc($"stop {WatchdogName}");
        RunSc($"delete {WatchdogName}");
        RunSc($"stop {ServiceName}");
        return RunSc($"delete {ServiceName}");
    }

    public static void ProtectDirectory(string path, ProtectionTarget target)
    {
        var directory = Directory.CreateDirectory(path);
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var users = target == ProtectionTarget.ProgramDirectory ? FileSystemRights.ReadAndExecute : FileSystemRights.Read;
        foreach (var (sid, rights) in new[]
                 {
                     (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl),
                     (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl),
                     (WellKnownSidType.BuiltinUsersSid, users)
                 })
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }

        directory.SetAccessControl(security);
    }

    private static int InstallService(string name, string path)
    {
        foreach (var arguments in new[]
                 {
                     $"create {name} binPath= \"{path}\" start= auto",
                     $"failure {name} reset= 86400 actions= restart/5000/restart/5000/restart/5000",
                     $"start {name}"
                 })
        {
            var code = RunSc(arguments);
            if (code != 0)
            {
                return code;
            }
        }

        return 0;
    }

    private static int RunSc(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true })!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
