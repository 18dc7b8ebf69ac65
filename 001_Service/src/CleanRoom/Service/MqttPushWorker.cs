/*
 * Keeps a single MQTT 5 client connected using settings reloaded from a JSON file, and hands each
 * received push to the dispatcher. Each loop pass builds a key from host, port, device ID and
 * school ID. When that key differs from the one the live connection was made with, the client
 * disconnects and reconnects, so settings changes take effect within about ten seconds. Incoming
 * messages arrive through the client's event, are parsed and dispatched, and failures are only
 * logged.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using CleanRoom.Core.Models;
using CleanRoom.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MQTTnet;

namespace CleanRoom.Service;

/// <summary>
/// 用 MQTT 订阅 control:{deviceId}（含 QoS 1 离线保留会话）接收管理端推送，
/// control:{deviceId} 用于设备定向推送，并订阅学校主题 schoolId:{schoolId} 接收同校广播。
/// 服务会断线自动重连，切换设备 ID 后重新订阅。
/// </summary>
public sealed class MqttPushWorker : BackgroundService
{
  private readonly ILogger<MqttPushWorker> _logger;
  private readonly JsonSettingsStore _settingsStore;
  private readonly PushActionDispatcher _dispatcher;
  private readonly string _settingsPath;
  private readonly JsonSerializerOptions _jsonOptions;

  public MqttPushWorker(
    ILogger<MqttPushWorker> logger,
    JsonSettingsStore settingsStore,
    PushActionDispatcher dispatcher)
  {
    _logger = logger;
    _settingsStore = settingsStore;
    _dispatcher = dispatcher;
    // The path is fixed, so the worker always reads the machine-wide settings file rather than a
    // per-user one.
    _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CleanRoom", "settings.json");
    // Web defaults match property names case-insensitively, so a payload field "action" fills
    // Action.
    _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
  }

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    MqttClientFactory factory = new();
    IMqttClient client = factory.CreateMqttClient();
    try
    {
      // The handler is attached once, before the loop; reconnects reuse the same client, so it is
      // never added twice.
      client.ApplicationMessageReceivedAsync += HandleMessageAsync;
      // An empty key means no connection has been made under the current settings.
      string connectedKey = string.Empty;

      while (!stoppingToken.IsCancellationRequested)
      {
        try
        {
          AppSettings settings = await _settingsStore.LoadAsync(_settingsPath, stoppingToken);
          // A device ID of 0 or less leaves nothing to subscribe to, so the client is dropped and
          // the key is cleared; a later valid ID then forces a fresh connect.
          if (settings.ServerDeviceId <= 0)
          {
            connectedKey = string.Empty;
            if (client.IsConnected)
            {
              await client.DisconnectAsync(new MqttClientDisconnectOptionsBuilder()
                .WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection)
                .Build(), stoppingToken);
            }

            await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);
            continue;
          }

          // For example, host "mq", port 1883, device 42 and school 7 give "mq:1883:42:7"; a
          // change to any part triggers a reconnect.
          string desiredKey = $"{settings.MqttHost}:{settings.MqttPort}:{settings.ServerDeviceId}:{settings.SchoolId}";
          if (client.IsConnected && !string.Equals(connectedKey, desiredKey, StringComparison.Ordinal))
          {
            await client.DisconnectAsync(new MqttClientDisconnectOptionsBuilder()
              .WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection)
              .Build(), stoppingToken);
            connectedKey = string.Empty;
          }

          // This also covers a broker-side drop: IsConnected turns false and the client reconnects
          // with the same key.
          if (!client.IsConnected)
          {
            await ConnectAndSubscribeAsync(factory, client, settings, stoppingToken);
            // The key is set only after connect and subscribe both succeed; if either throws, the
            // next pass retries.
            connectedKey = desiredKey;
          }

          await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
          // 服务停止，退出重连循环
          return;
        }
        catch (Exception ex)
        {
          _logger.LogWarning(ex, "MQTT 连接维护失败，10 秒后重试");
          try
          {
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
          }
          catch (OperationCanceledException)
          {
            return;
          }
        }
      }
    }
    finally
    {
      client?.Dispose();
    }
  }

  private async Task ConnectAndSubscribeAsync(MqttClientFactory factory, IMqttClient client, AppSettings settings, CancellationToken cancellationToken)
  {
    // A fixed client ID per device, with CleanStart false and a 3600-second session expiry, lets
    // the broker keep subscriptions and queued QoS 1 messages for up to an hour while the device
    // is offline.
    MqttClientOptions options = factory.CreateClientOptionsBuilder()
      .WithTcpServer(settings.MqttHost, settings.MqttPort)
      .WithClientId($"control:{settings.ServerDeviceId}")
      .WithKeepAlivePeriod(TimeSpan.FromSeconds(60))
      .WithCleanStart(false)
      .WithSessionExpiryInterval(3600)
      .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V500)
      .Build();

    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    // A single 15-second budget covers both connect and subscribe, because they share this token.
    timeout.CancelAfter(TimeSpan.FromSeconds(15));
    await client.ConnectAsync(options, timeout.Token);

    MqttClientSubscribeOptionsBuilder subscribeOptionsBuilder = factory.CreateSubscribeOptionsBuilder()
      .WithTopicFilter(filter => filter.WithTopic($"control:{settings.ServerDeviceId}").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce));
    if (settings.SchoolId > 0)
    {
      subscribeOptionsBuilder.WithTopicFilter(filter => filter.WithTopic($"schoolId:{settings.SchoolId}").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce));
    }
    await client.SubscribeAsync(subscribeOptionsBuilder.Build(), timeout.Token);
    _logger.LogInformation("MQTT 已连接 {Host}:{Port}，订阅 control:{DeviceId}（学校 {SchoolId}）", settings.MqttHost, settings.MqttPort, settings.ServerDeviceId, settings.SchoolId == 0 ? "未归属" : settings.SchoolId.ToString());
  }

  private async Task HandleMessageAsync(MqttApplicationMessageReceivedEventArgs message)
  {
    try
    {
      // The payload sequence is copied to an array and decoded as UTF-8.
      string json = Encoding.UTF8.GetString(message.ApplicationMessage.Payload.ToArray());
      FormalPush? push = JsonSerializer.Deserialize<FormalPush>(json, _jsonOptions);
      // A message without an action is dropped silently.
      if (push == null || string.IsNullOrWhiteSpace(push.Action))
      {
        return;
      }

      // CancellationToken.None means a service stop never cancels a dispatch that is already
      // running.
      await _dispatcher.HandleAsync(push, "mqtt", CancellationToken.None);
    }
    catch (JsonException ex)
    {
      _logger.LogWarning(ex, "MQTT 消息解析失败，已丢弃");
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "MQTT 消息处理失败");
    }
  }
}
