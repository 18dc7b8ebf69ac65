/*
 * Maps between Android package names and Windows process names, so a package can be resolved to
 * desktop processes and back. It also classifies process names as the program's own, built-in
 * whitelisted or system components, which enforcement must skip. A process with no mapping becomes
 * "win." plus its lower-cased name, and GetWindowsProcessNames strips that prefix off again.
 * CollectInstalledApps walks the Start menu shortcuts of the common menu, the current user and
 * each account folder under Users. It resolves each shortcut through the WScript.Shell COM object
 * and drops uninstallers, this program's own entries and system executables. Results are keyed by
 * package name, so each package appears once.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace CleanRoom.Core.Services;

/// <summary>Windows 端应用目录与「Android 包名 ⇄ Windows 进程名」映射。</summary>
public static partial class WindowsAppCatalog
{
    /// <summary>Android 包名 ⇄ Windows 进程名映射。</summary>
    private static readonly Dictionary<string, string[]> Mappings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["com.tencent.mm"] = ["Weixin", "WeChat"],
        ["com.tencent.mobileqq"] = ["QQ"],
        ["com.tencent.qqlive"] = ["QQLive"],
        ["com.tencent.qqmusic"] = ["QQMusic"],
        ["tv.danmaku.bili"] = ["bilibili"],
        ["com.douyin.dv"] = ["douyin"],
        ["com.ss.android.ugc.aweme"] = ["douyin"],
        ["com.smile.gifmaker"] = ["kwplayer"],
        ["com.kuaishou.nebula"] = ["kwplayer"],
        ["com.zhihu.android"] = ["zhihu"],
        ["com.taobao.taobao"] = ["AliIM", "Taobao"],
        ["com.jd.jrapp"] = ["jd"],
        ["com.netease.cloudmusic"] = ["cloudmusic"],
        ["com.kugou.android"] = ["kugou"],
        ["cn.wps.moffice_eng"] = ["wps", "et", "wpp"],
        ["com.baidu.BaiduMap"] = ["BaiduMap"],
        ["com.UCMobile"] = ["ucbrowser"],
        ["com.tencent.qqpimsecure"] = ["QQPCTray"],
    };

    /// <summary>本程序自身的进程名，收集已安装应用时排除。</summary>
    private static readonly string[] SelfProcessNames =
    [
        "CleanRoom.Service", "CleanRoom.Manager", "CleanRoom.Watchdog", "数育帮学生守护"
    ];

    /// <summary>内置使用白名单：这里的应用一律不受限制（按进程名匹配，不区分大小写）。</summary>
    private static readonly string[] BuiltInWhitelistProcessNames =
    [
        // Trae 编辑器/IDE 及其会话进程
        "Trae", "TRAE SOLO CN", "Trae CN", "Trae Solo"
    ];

    /// <summary>内置白名单的规范化名称，用于快速查询。</summary>
    private static readonly HashSet<string> BuiltInWhitelistNormalized = new(
        BuiltInWhitelistProcessNames.Select(NormalizeProcessName), StringComparer.OrdinalIgnoreCase);

    /// <summary>系统/输入法组件进程名白名单（按进程名精确匹配，不区分大小写）。
    /// 这些常驻进程来自硬件驱动、输入法或 Windows 壳子，完全不属于学生主动启动的应用，
    /// 无论何种原因（限制名单 / 黑名单 / 应用白名单 / 浏览器白名单允许列表）均绝不能被终止，
    /// 否则会导致设备无法操作。</summary>
    private static readonly HashSet<string> SystemComponentProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // 触摸板 / 指针设备驱动（Synaptics、ELAN、Alps）
        "SynTPEnh", "SynTPHelper", "SynTPEnhService", "SynTPCtrl",
        "ETDCtrl", "ETDCtrlHelper", "ETDService", "ETDControlCenter",
        "Apoint", "AlpsPointingDevice",
        // IME 框架 / 微软拼音
        "ctfmon", "TextInputHost", "ChsIME", "ChsImeBroker",
        // 微信输入法 / 搜狗输入法
        "WeType", "wetype_renderer", "wetype_update", "wetype_server", "wetype_cef",
        "SogouPinyin", "SogouCloud", "SGTool",
        // QQ 拼音 / 百度输入法
        "PinyinUp", "QQPinyinTSF", "QQPinyin", "QMDL", "BaiduPinyin", "BaiduSd",
        // Windows 壳子 / 用户界面框架（来自 WindowsApps 或 System32，属于系统本身）
        "explorer", "dwm", "sihost", "ShellExperienceHost", "StartMenuExperienceHost",
        "SearchHost", "SearchApp", "LockApp", "ApplicationFrameHost",
        "RuntimeBroker", "taskhostw", "dllhost", "conhost",
        "Widgets", "WidgetService", "SecurityHealthSystray", "SecurityHealthService",
        "backgroundTaskHost", "PhoneExperienceHost", "MoUsoCoreWorker"
    };

    /// <summary>
    /// Explicit mappings are checked first. Otherwise a "win." package yields the text after the
    /// prefix, as in "win.notepad" → ["notepad"]. "win." alone or any other unmapped name yields an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<string> GetWindowsProcessNames(string androidPackageName)
    {
        if (Mappings.TryGetValue(androidPackageName, out var names)) return names;
        if (androidPackageName.StartsWith("win.", StringComparison.OrdinalIgnoreCase) && androidPackageName.Length > 4)
        {
            return [androidPackageName[4..]];
        }

        return [];
    }

    /// <summary>
    /// Returns the first map entry whose list contains the process, ignoring case. For a process
    /// shared by two packages, such as "douyin" or "kwplayer", only one of them comes back. An
    /// unmapped name becomes "win." plus its lower-cased form, for example "Notepad" →
    /// "win.notepad".
    /// </summary>
    public static string GetAndroidPackageName(string windowsProcessName)
    {
        foreach (var (android, windows) in Mappings)
        {
            if (windows.Any(name => string.Equals(name, windowsProcessName, StringComparison.OrdinalIgnoreCase)))
            {
                return android;
            }
        }

        return "win." + windowsProcessName.ToLowerInvariant();
    }

    /// <summary>
    /// Matching is by prefix, so any name that starts with "CleanRoom." or "melroto" counts as the
    /// program's own.
    /// </summary>
    public static bool IsOwnProcessName(string processName)
    {
        return processName.StartsWith("CleanRoom.", StringComparison.OrdinalIgnoreCase)
            || processName.StartsWith("melroto", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>是否为内置使用白名单应用：这类应用一律不受限制（联网限制/软件限制/浏览器白名单）。</summary>
    public static bool IsBuiltInWhitelisted(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return false;

        // Normalizing lets "trae-cn.exe", "Trae CN" and "TraeCN" all compare as "traecn".
        var normalized = NormalizeProcessName(processName);
        // A name made only of spaces or punctuation normalizes to empty and is not whitelisted.
        // Any name that normalizes to something starting with "traesolo" passes through the prefix
        // check below.
        if (normalized.Length == 0)
            return false;

        // Trae 编辑器及其会话进程（如 "Trae CN"）一律内置放行。
        return normalized == "trae"
            || normalized.StartsWith("traesolo", StringComparison.OrdinalIgnoreCase)
            || BuiltInWhitelistNormalized.Contains(normalized);
    }

    /// <summary>进程名是否为系统/输入法组件，绝不能被终止（按进程名精确匹配，不区分大小写）。</summary>
    public static bool IsSystemComponent(string processName)
    {
        // Matching is exact apart from case, so "explorer.exe" with its extension does not count,
        // unlike the normalized whitelist check.
        return !string.IsNullOrWhiteSpace(processName) && SystemComponentProcessNames.Contains(processName);
    }

    /// <summary>进程是否完全不受任何限制（自身 / 内置白名单 / 系统组件），用于浏览器白名单大范围强制阻断。</summary>
    public static bool IsExemptFromEnforcement(string processName)
    {
        // Passing any one of the three checks exempts the process.
        return IsOwnProcessName(processName)
            || IsBuiltInWhitelisted(processName)
            || IsSystemComponent(processName);
    }

    /// <summary>
    /// 应用包名是否对应系统/输入法组件。学生端状态上报会把系统组件誊录为 "win.&lt;进程名&gt;"，
    /// 家长端用此判断把它们从限制名单中剔除，绝不展示。
    /// </summary>
    public static bool IsSystemComponentPackage(string packageName)
    {
        // Example: "win.ctfmon" gives "ctfmon", a system component. The length check rejects
        // "win." alone before slicing.
        return !string.IsNullOrWhiteSpace(packageName)
            && packageName.StartsWith("win.", StringComparison.OrdinalIgnoreCase)
            && packageName.Length > 4
            && IsSystemComponent(packageName[4..]);
    }

    /// <summary>目标可执行文件是否为 Windows 系统组件（位于 Windows 目录或内置程序目录下）。</summary>
    private static bool IsSystemExecutable(string target)
    {
        // Appending the separator stops a sibling folder whose name merely begins with the same
        // text from matching the prefix.
        return target.StartsWith(WindowsDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || SystemDirectories.Any(directory => target.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    // 系统/组件可执行文件目录：相对这些目录排除，避免把截图 Widget、锁屏、系统托盘等内置程序当成「已安装的应用」。
    private static readonly string WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    /// <summary>
    /// Program Files here is the folder as this process sees it, so a 32-bit process on 64-bit
    /// Windows checks the x86 folder.
    /// </summary>
    private static readonly string[] SystemDirectories =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows NT"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Internet Explorer"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Media Player")
    ];

    /// <summary>集合当前账户（及其他账户的“开始”菜单）的快捷方式，筛出真实应用。</summary>
    public static List<InstalledApp> CollectInstalledApps()
    {
        // Entries are keyed by package and ignore case. The first shortcut found for a package
        // wins, so roots listed earlier take precedence.
        var apps = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
        var currentHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // OwnerHome is null for the common Start menu because no single account owns it. For that
        // root, RemapExpandedProfileTarget searches all candidate homes instead.
        var startMenuRoots = new List<(string Root, string? OwnerHome)>
        {
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"), null),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"), currentHome)
        };

        // Users is taken from the root of the System folder's drive, with C: used if no root comes
        // back.
        var usersRoot = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? @"C:\", "Users");
        try
        {
            // The current account's folder can also turn up here, which repeats its Start menu.
            // The package-keyed dictionary keeps repeated shortcuts from adding entries twice.
            foreach (var directory in Directory.EnumerateDirectories(usersRoot))
            {
                var candidateStartMenu = Path.Combine(directory, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs");
                if (Directory.Exists(candidateStartMenu))
                    startMenuRoots.Add((candidateStartMenu, directory));
            }
        }
        catch
        {
            // 无法访问其他用户目录时使用当前账户与公共开始菜单继续收集
        }

        // The distinct account homes from all roots. They serve as fallbacks when a shortcut's
        // target must be remapped and its root has no owner.
        var candidateHomes = startMenuRoots
            .Select(root => root.OwnerHome)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var (startMenu, ownerHome) in startMenuRoots)
        {
            IEnumerable<string> shortcuts;
            // The list is taken inside the try, so an unreadable subfolder skips only that root.
            try { shortcuts = Directory.EnumerateFiles(startMenu, "*.lnk", SearchOption.AllDirectories).ToList(); }
            catch { continue; }

            foreach (var shortcut in shortcuts)
            {
                var appName = Path.GetFileNameWithoutExtension(shortcut);
                if (appName.Length == 0) continue;
                // Drops this program's shortcuts by display name. The same check runs again on the
                // target's file name further down.
                if (SelfProcessNames.Any(name => appName.Contains(name, StringComparison.OrdinalIgnoreCase))) continue;
                // Uninstaller shortcuts are skipped by English or Chinese name.
                if (appName.Contains("uninstall", StringComparison.OrdinalIgnoreCase)
                    || appName.Contains("卸载", StringComparison.Ordinal)) continue;

                // A failed resolution gives null. Targets that are not .exe files, such as
                // documents or folders, are skipped too.
                var target = ResolveShortcutTarget(shortcut);
                if (string.IsNullOrWhiteSpace(target) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                // Remapping runs before the system check, so the check sees the path that actually
                // exists.
                target = RemapExpandedProfileTarget(target, currentHome, ownerHome, candidateHomes);
                if (IsSystemExecutable(target)) continue;

                // The process name is the executable's file name without extension, for example a
                // target ending in QQMusic.exe gives "QQMusic", which maps to
                // "com.tencent.qqmusic".
                var processName = Path.GetFileNameWithoutExtension(target);
                if (SelfProcessNames.Any(name => processName.Contains(name, StringComparison.OrdinalIgnoreCase))) continue;

                var package = GetAndroidPackageName(processName);
                // Several executables can share one package: wps, et and wpp all map to
                // "cn.wps.moffice_eng", so only the first of those shortcuts is kept.
                if (!apps.ContainsKey(package))
                    apps.Add(package, new InstalledApp(package, appName, target));
            }
        }

        return [.. apps.Values];
    }

    /// <summary>
    /// 快捷方式目标被展开到当前账户目录下时，
    /// 映射回快捷方式所属账户（或其他账户）中实际存在的等价路径。
    /// </summary>
    private static string RemapExpandedProfileTarget(string target, string currentHome, string? ownerHome, IReadOnlyList<string> candidateHomes)
    {
        // Only targets inside the current account's folder are remapped. Anything else is returned
        // unchanged.
        if (!target.StartsWith(currentHome + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return target;
        // A shortcut owned by the current account already points to the right place.
        if (string.Equals(ownerHome, currentHome, StringComparison.OrdinalIgnoreCase))
            return target;

        // Example: a current home ending in "Users\a" and a target under
        // "Users\a\AppData\Local\X\x.exe" give the suffix "AppData\Local\X\x.exe".
        var suffix = target[currentHome.Length..].TrimStart(Path.DirectorySeparatorChar);
        if (suffix.Length == 0) return target;

        // When the owner is known, only the owner's path is tried. If that file is missing, the
        // original target is kept rather than other homes being searched.
        if (!string.IsNullOrEmpty(ownerHome))
        {
            var byOwner = Path.Combine(ownerHome, suffix);
            return File.Exists(byOwner) ? byOwner : target;
        }

        // An ownerless shortcut takes the first other account home where the same relative file
        // exists.
        foreach (var home in candidateHomes)
        {
            if (string.Equals(home, currentHome, StringComparison.OrdinalIgnoreCase)) continue;
            var remapped = Path.Combine(home, suffix);
            if (File.Exists(remapped)) return remapped;
        }

        return target;
    }

    /// <summary>使用 WScript.Shell 解析快捷方式目标。</summary>
    private static string? ResolveShortcutTarget(string shortcutPath)
    {
        try
        {
            // Returns null when the ProgID is not registered, so the shortcut is skipped.
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return null;
            var shell = Activator.CreateInstance(type);
            if (shell is null) return null;
            // Late-bound COM calls: CreateShortcut loads the existing .lnk file and TargetPath
            // reads its target.
            var link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [shortcutPath]);
            return link is not null
                ? type.InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null) as string
                : null;
        }
        catch
        {
            // Any COM or file failure is swallowed here. The caller then treats the shortcut as
            // having no usable target.
            return null;
        }
    }

    /// <summary>进程名规范化：去掉末尾 .exe，只留字母和数字并转小写，如 "Trae CN" → "traecn"。</summary>
    private static string NormalizeProcessName(string processName)
    {
        var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName[..^4] : processName;
        return NonAlphanumeric().Replace(name, string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Matches every character that is not a Unicode letter or decimal digit, so Chinese characters
    /// survive normalization.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{Nd}]")]
    private static partial Regex NonAlphanumeric();

    /// <summary>
    /// One collected app: its package key, the shortcut's display name, and the resolved executable
    /// path.
    /// </summary>
    public sealed record InstalledApp(string PackageName, string AppName, string ExecutablePath);
}
