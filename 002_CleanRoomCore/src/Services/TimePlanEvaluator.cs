using CleanRoom.Core.Models;

namespace CleanRoom.Core.Services;

/// <summary>按星期与时段找出当前生效的时间计划。</summary>
public sealed class TimePlanEvaluator
{
    public TimePlan? GetActivePlan(IEnumerable<TimePlan> plans, DateTimeOffset now)
    {
        return plans.FirstOrDefault(plan => Covers(plan, now));
    }

    private static bool Covers(TimePlan plan, DateTimeOffset now)
    {
        if (plan.StartTime > TimePlan.AbsoluteTimeThreshold || plan.EndTime > TimePlan.AbsoluteTimeThreshold)
        {
            var unixNow = now.ToUnixTimeSeconds();
            return unixNow >= plan.StartTime && unixNow < plan.EndTime;
        }

        var seconds = (long)now.TimeOfDay.TotalSeconds;
        var today = now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)now.DayOfWeek;
        if (plan.StartTime <= plan.EndTime)
        {
            return OnDay(plan, today) && seconds >= plan.StartTime && seconds < plan.EndTime;
        }

        // Past midnight the window belongs to the day it started on.
        var yesterday = today == 1 ? 7 : today - 1;
        return (OnDay(plan, today) && seconds >= plan.StartTime) || (OnDay(plan, yesterday) && seconds < plan.EndTime);
    }

    private static bool OnDay(TimePlan plan, int isoDay)
    {
        var days = AppPolicySemantics.SplitList(plan.Weekend);
        return days.Count == 0 || days.Contains(isoDay.ToString());
    }
}
