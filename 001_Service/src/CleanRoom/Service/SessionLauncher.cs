using System.Runtime.InteropServices;
using System.Text;

namespace CleanRoom.Service;

/// <summary>在活跃用户会话中以该用户身份启动进程（服务以 SYSTEM 运行于会话 0）。</summary>
public static class SessionLauncher
{
    private const int WtsActive = 0;
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    public static IReadOnlyList<int> GetActiveSessions()
    {
        if (!OperatingSystem.IsWindows() || !WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count))
        {
            return [];
        }

        try
        {
            var size = Marshal.SizeOf<WtsSessionInfo>();
            return Enumerable.Range(0, count)
                .Select(index => Marshal.PtrToStructure<WtsSessionInfo>(buffer + index * size))
                .Where(session => session.State == WtsActive)
                .Select(session => session.SessionId)
                .ToList();
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    public static int LaunchProcessInSession(int sessionId, string executablePath, string arguments)
    {
        if (!OperatingSystem.IsWindows() || !WTSQueryUserToken(sessionId, out var userToken))
        {
            return 0;
        }

        var primaryToken = IntPtr.Zero;
        var environment = IntPtr.Zero;
        try
        {
            if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken)
                || !CreateEnvironmentBlock(out environment, primaryToken, false))
            {
                return 0;
            }

            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            var commandLine = new StringBuilder($"\"{executablePath}\" {arguments}");
            if (!CreateProcessAsUser(primaryToken, executablePath, commandLine, IntPtr.Zero, IntPtr.Zero, false, CreateUnicodeEnvironment,
                    environment, Path.GetDirectoryName(executablePath), ref startup, out var process))
            {
                return 0;
            }

            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            return process.dwProcessId;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
            CloseHandle(userToken);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
