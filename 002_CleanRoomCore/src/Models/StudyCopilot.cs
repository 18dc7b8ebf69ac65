/*
 * Holds the study tool's base addresses and builds the web address of its task list from them.
 */
namespace CleanRoom.Core.Models;

/// <summary>
/// 学习工具（Study-Copilot）对接的公开常量和地址构造器。
/// </summary>
public static class StudyCopilot
{
    public const string WebBaseUrl = "https://study-copilot.example";
    public const string ApiBaseUrl = "https://ai-assistant.example";
    public const string TasksPath = "/student/tasks";

    /// <summary>
    /// 拼网页入口 URL，带 taskId=0 进入任务列表；有成员编号和 token 时一并附上。
    /// </summary>
    public static string BuildTasksUrl(long memberId, string token)
    {
        var url = $"{WebBaseUrl}{TasksPath}?taskId=0&type=1&isAi=0&studyType=-1&reportWordType=0&source=null";
        // The member id is added only when it is positive; zero or negative ids are left out.
        if (memberId > 0) { url += $"&memberId={memberId}"; }
        // The token is escaped so characters such as & cannot break the query; blank tokens are
        // skipped.
        if (!string.IsNullOrWhiteSpace(token)) { url += $"&token={Uri.EscapeDataString(token)}"; }

        return url;
    }
}
