/*
 * Chooses between allow-list and deny-list rule handling; zero, the default, is AllowList.
 */
namespace CleanRoom.Core.Models;

public enum RuleMode
{
    AllowList = 0,
    DenyList = 1
}
