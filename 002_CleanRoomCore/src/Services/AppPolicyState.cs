/*
 * Three string values naming an app's policy state: allowed, limited and blocked.
 */
namespace CleanRoom.Core.Services;

public static class AppPolicyState
{
    public const string Allowed = "allowed";
    public const string Limited = "limited";
    public const string Blocked = "blocked";
}
