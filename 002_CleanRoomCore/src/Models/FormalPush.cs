using System.Text.Json.Serialization;

namespace CleanRoom.Core.Models;

/// <summary>管理端经 MQTT 下发的推送消息体。</summary>
public sealed class FormalPush
{
    [JsonPropertyName("action")] public string Action { get; set; } = string.Empty;

    [JsonPropertyName("packageName")] public string PackageName { get; set; } = string.Empty;

    [JsonPropertyName("tip")] public string Tip { get; set; } = string.Empty;

    [JsonPropertyName("enable")] public bool Enable { get; set; }
}
