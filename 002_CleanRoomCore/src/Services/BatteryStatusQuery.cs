using System.Runtime.InteropServices;

namespace CleanRoom.Core.Services;

/// <summary>
/// Reads Windows power status.
/// </summary>
public static class BatteryStatusQuery
{
    private const byte BatteryFlagNoBattery = 0x80;
    private const byte PercentUnknown = 0xFF;

    /// <summary>
    /// Field order and sizes must match the native structure exactly for the out parameter to
    /// marshal correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte Reserved1;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    /// <summary>
    /// Current charge percent (0-100), 100 when there is no battery, or <c>null</c> when
    /// the query fails or the charge is unknown.
    /// </summary>
    public static int? GetBatteryPercent()
    {
        if (!GetSystemPowerStatus(out var status)) return null;
        // A machine with no battery reports as fully charged so battery checks never block it.
        if ((status.BatteryFlag & BatteryFlagNoBattery) != 0) return 100;
        var percent = status.BatteryLifePercent;
        // Values above 100 mean the charge is unknown.
        if (percent > 100) return null; // 255 == unknown
        return percent;
    }
}
