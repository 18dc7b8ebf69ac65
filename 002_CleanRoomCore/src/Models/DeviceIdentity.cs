namespace CleanRoom.Core.Models;

/// <summary>本机设备身份：设备编号、密钥与硬件信息。</summary>
public sealed class DeviceIdentity
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceSecret { get; set; } = string.Empty;
    public string HardwareFingerprint { get; set; } = string.Empty;
    public string MachineModel { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
}
