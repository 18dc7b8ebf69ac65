using CleanRoom.Core.Models;
using CleanRoom.Core.Protocols;

namespace CleanRoom.Service;

public static class ServiceInstaller
{
    public enum ProtectionTarget { ProgramDirectory, DataDirectory }
    public static int Install(string servicePath, string watchdogPath) => throw new NotImplementedException();
    public static int Uninstall() => throw new NotImplementedException();
    public static void ProtectDirectory(string path, ProtectionTarget target) => throw new NotImplementedException();
}
