/*
 * Carries the child ID, member ID and URL used to open the built-in study page.
 */
namespace CleanRoom.Manager;

/// <summary>内置学科网调用学习页所需的鉴权信息。</summary>
public sealed class StudyWebInfo
{
	/// <summary>绑定孩子的客户端 ID。</summary>
	public long KidId { get; set; }

	/// <summary>绑定家长的客户端 ID。</summary>
	public long MemberId { get; set; }

	public string Url { get; set; } = string.Empty;
}
