/*
 * Holds one time-based policy plan: its identity, its time window, integer flags and app lists
 * kept as plain strings.
 */
namespace CleanRoom.Core.Models;

public sealed class TimePlan
{
    public const long AbsoluteTimeThreshold = 1000000;

    public string ExtendPolicyId { get; set; } = string.Empty;
    public int ModeId { get; set; } = -1;
    public string Name { get; set; } = string.Empty;

    public string TimeType { get; set; } = "other";
    public int PolicyType { get; set; }
    public long StartTime { get; set; }
    public long EndTime { get; set; }
    /// <summary>
    /// These flags are ints, not bools, so values other than 0 and 1 are kept unchanged.
    /// </summary>
    public int LockScreen { get; set; }
    public int IsLauncher { get; set; }
    public int IsDisable { get; set; }
    public string Weekend { get; set; } = string.Empty;
    /// <summary>
    /// Each app list is a single string, and nothing in this class parses it.
    /// </summary>
    public string AllowApps { get; set; } = string.Empty;
    public string HiddenApps { get; set; } = string.Empty;
    public string DisallowApps { get; set; } = string.Empty;
}
