/*
 * Decides whether an executable may run from the enabled rules, matching each rule's pattern as a
 * case-insensitive substring of the path; an empty rule set allows everything.
 */
using CleanRoom.Core.Models;

namespace CleanRoom.Core.Services;

public sealed class AppRuleEvaluator
{
    public bool IsAllowed(string executablePath, IReadOnlyCollection<AppRule> rules)
    {
        var active = rules.Where(rule => rule.Enabled).ToArray();
        var matches = active.Where(rule => executablePath.Contains(rule.Pattern, StringComparison.OrdinalIgnoreCase)).ToArray();

        // Any enabled allow rule makes the list exclusive: the path must match an allow rule, and
        // deny rules are then ignored.
        if (active.Any(rule => rule.Mode == RuleMode.AllowList))
        {
            return matches.Any(rule => rule.Mode == RuleMode.AllowList);
        }

        return !matches.Any(rule => rule.Mode == RuleMode.DenyList);
    }
}
