/*
 * One app rule: a match pattern, its mode (deny list by default), and an on switch.
 */
namespace CleanRoom.Core.Models;

public sealed class AppRule
{
    public string Pattern { get; set; } = string.Empty;
    public RuleMode Mode { get; set; } = RuleMode.DenyList;
    public bool Enabled { get; set; } = true;
}
