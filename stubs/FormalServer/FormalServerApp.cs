// Stand-in for the management server ("formal server"): not the real server, which commands many
// devices. It keeps devices, accounts and policies in memory, answers the device API from that
// state, and lets a run or a test act as the parent through the admin/ routes.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FormalServer;

public static class FormalServerApp
{
    private sealed class Device
    {
        public required string DeviceId { get; init; }
        public required long ServerDeviceId { get; init; }
        public string Secret { get; set; } = string.Empty;
        public JsonObject Status { get; set; } = new();
        public Dictionary<string, JsonNode> Policies { get; } = new()
        {
            ["time"] = new JsonArray(),
            ["limited-apps"] = new JsonArray(),
            ["sys-configure"] = new JsonObject { ["appSysConfig"] = new JsonArray(), ["kidPowerSet"] = new JsonArray() },
            ["sys-settings"] = new JsonObject(),
            ["controlled-access"] = new JsonArray(),
            ["kid-datas"] = new JsonObject(),
        };
        public int? Battery { get; set; }
        public long LastHeartbeat { get; set; }
        public JsonArray UsageReports { get; } = new();
        public int ScreenshotCount { get; set; }
        public long ScreenshotBytes { get; set; }
        public JsonArray FlexibleSwitches { get; } = new();
        public JsonArray FinishedTasks { get; } = new();
    }

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var gate = new object();
        var devices = new Dictionary<string, Device>();
        var tokens = new Dictionary<string, Device>();
        var bindings = new Dictionary<string, Device>();
        var accounts = new Dictionary<string, (string Password, long MemberId)>();
        var api = app.MapGroup("/kid/v27");

        Device Register(JsonObject body)
        {
            var deviceId = (string?)body["deviceId"] ?? string.Empty;
            if (!devices.TryGetValue(deviceId, out var device))
            {
                device = new Device { DeviceId = deviceId, ServerDeviceId = 1000 + devices.Count + 1 };
                device.Status = new JsonObject { ["deviceId"] = device.ServerDeviceId, ["familyStatus"] = 0, ["schoolStatus"] = 0, ["activationStatus"] = 1 };
                devices[deviceId] = device;
            }

            device.Secret = (string?)body["deviceSecret"] ?? device.Secret;
            return device;
        }

        void Bind(Device device, long memberId)
        {
            device.Status["familyStatus"] = 1;
            device.Status["memberId"] = memberId;
            device.Status["kidId"] = device.ServerDeviceId + 5000;
        }

        Device? Authenticated(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var device) ? device : null;
        }

        // Every device route runs under the one lock; handlers get the device and the JSON body.
        void Device(string method, string path, Func<Device, JsonNode?, IResult> handle) =>
            api.MapMethods(path, [method], async (HttpRequest request) =>
            {
                var body = request.ContentType?.Contains("json") == true ? await JsonNode.ParseAsync(request.Body) : null;
                lock (gate)
                {
                    var device = Authenticated(request);
                    return device is null ? Results.Text("未登录或令牌已失效", statusCode: 401) : handle(device, body);
                }
            });

        api.MapPost("device/binding-code", (JsonObject body) =>
        {
            lock (gate)
            {
                var code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
                bindings[code] = Register(body);
                return Results.Json(new { code, expireSeconds = 300 });
            }
        });
        api.MapPost("device/binding-qrcode", (JsonObject body) =>
        {
            lock (gate)
            {
                var ticket = Guid.NewGuid().ToString("N");
                bindings[ticket] = Register(body);
                return Results.Json(new { content = "cleanroom-bind:" + ticket });
            }
        });
        api.MapPost("device/bind-family", (JsonObject body) =>
        {
            lock (gate)
            {
                if (!accounts.TryGetValue((string?)body["account"] ?? string.Empty, out var account) || account.Password != (string?)body["password"])
                {
                    return Results.Text("账号或密码错误", statusCode: 401);
                }

                var device = Register(body);
                Bind(device, account.MemberId);
                return Results.Json(device.Status);
            }
        });
        api.MapPost("device/login", (JsonObject body) =>
        {
            lock (gate)
            {
                if (!devices.TryGetValue((string?)body["deviceId"] ?? string.Empty, out var device) || device.Secret.Length == 0 || device.Secret != (string?)body["secret"])
                {
                    return Results.Text("设备未注册或密钥错误", statusCode: 401);
                }

                var token = Guid.NewGuid().ToString("N");
                tokens[token] = device;
                return Results.Json(new { token });
            }
        });
        Device("GET", "device/status", (device, _) => Results.Json(device.Status));
        Device("POST", "device/heartbeat", (device, body) =>
        {
            device.Battery = (int?)body?["battery"];
            device.LastHeartbeat = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Results.Ok();
        });
        api.MapPost("device/screenshot", async (HttpRequest request) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            lock (gate)
            {
                var device = Authenticated(request);
                if (device is null)
                {
                    return Results.Text("未登录或令牌已失效", statusCode: 401);
                }

                device.ScreenshotCount++;
                device.ScreenshotBytes = buffer.Length;
                return Results.Ok();
            }
        });
        foreach (var policy in new[] { "time", "limited-apps", "sys-configure", "sys-settings", "controlled-access" })
        {
            Device("GET", "policy/" + policy, (device, _) => Results.Json(device.Policies[policy]));
        }

        Device("POST", "policy/limited-apps/usage", (device, body) =>
        {
            foreach (var report in body!.AsArray())
            {
                device.UsageReports.Add(report!.DeepClone());
                foreach (var app in device.Policies["limited-apps"].AsArray().Where(app => (string?)app!["packageName"] == (string?)report["packageName"]))
                {
                    app!["useTime"] = report["useTime"]!.DeepClone();
                }
            }

            return Results.Ok();
        });
        Device("GET", "kid/datas", (device, _) => Results.Json(device.Policies["kid-datas"]));
        Device("POST", "kid/flexible-mode", (device, body) =>
        {
            device.FlexibleSwitches.Add(body!.DeepClone());
            if (device.Policies["kid-datas"]["policyEntityInfo"] is JsonObject info)
            {
                info["currIsOpenPlay"] = (bool)body["enable"]! ? 1 : 0;
            }

            return Results.Json(device.Policies["kid-datas"]);
        });
        Device("POST", "kid/elastic-task/finish", (device, body) =>
        {
            var info = device.Policies["kid-datas"]["policyEntityInfo"] as JsonObject;
            var task = (info?["elasticTaskConfRespVos"] as JsonArray)?.FirstOrDefault(task => (int?)task!["taskType"] == (int?)body!["taskType"]);
            if (info is null || task is null)
            {
                return Results.Text("任务不存在", statusCode: 404);
            }

            info["rewardDuration"] = ((int?)info["rewardDuration"] ?? 0) + ((int?)task["rewardDuration"] ?? 0);
            device.FinishedTasks.Add((int)body!["taskType"]!);
            return Results.Ok();
        });

        api.MapPost("admin/accounts", (JsonObject body) =>
        {
            lock (gate)
            {
                accounts[(string)body["account"]!] = ((string)body["password"]!, 9000 + accounts.Count + 1);
                return Results.Ok();
            }
        });
        api.MapPost("admin/bind", (JsonObject body) =>
        {
            lock (gate)
            {
                var code = ((string?)body["code"] ?? string.Empty).Replace("cleanroom-bind:", string.Empty);
                if (!bindings.Remove(code, out var device))
                {
                    return Results.Text("绑定码无效", statusCode: 404);
                }

                Bind(device, accounts.TryGetValue((string?)body["account"] ?? string.Empty, out var account) ? account.MemberId : 9000);
                return Results.Json(new { serverDeviceId = device.ServerDeviceId });
            }
        });
        api.MapPut("admin/devices/{serverDeviceId:long}/{part}", (long serverDeviceId, string part, JsonNode body) =>
        {
            lock (gate)
            {
                var device = devices.Values.FirstOrDefault(item => item.ServerDeviceId == serverDeviceId);
                if (device is null || (part != "status" && !device.Policies.ContainsKey(part)))
                {
                    return Results.NotFound();
                }

                if (part == "status")
                {
                    foreach (var (name, value) in body.AsObject())
                    {
                        device.Status[name] = value?.DeepClone();
                    }
                }
                else
                {
                    device.Policies[part] = body.DeepClone();
                }

                return Results.Ok();
            }
        });
        api.MapGet("admin/devices/{serverDeviceId:long}", (long serverDeviceId) =>
        {
            lock (gate)
            {
                var device = devices.Values.FirstOrDefault(item => item.ServerDeviceId == serverDeviceId);
                return device is null ? Results.NotFound() : Results.Json(new
                {
                    battery = device.Battery,
                    lastHeartbeat = device.LastHeartbeat,
                    usageReports = device.UsageReports,
                    screenshotCount = device.ScreenshotCount,
                    screenshotBytes = device.ScreenshotBytes,
                    flexibleSwitches = device.FlexibleSwitches,
                    finishedTasks = device.FinishedTasks,
                });
            }
        });
        return app;
    }
}
