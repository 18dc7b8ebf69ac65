/*
 * Tests that drive the background service through its pipe client and settings store. Each test
 * builds a ServiceHarness, seeds stored settings with UpdateAsync before starting the pipe or
 * worker, then checks both the pipe replies and what LoadAsync reads back from disk. The tests
 * cover password-guarded saves, login and protection commands, app policy merging, backup recovery
 * of a damaged settings file, worker start-up, and time-plan windows.
 */
using System.Text.Json;
using CleanRoom.Core.Models;
using CleanRoom.Core.Services;
using CleanRoom.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace CleanRoom.Tests;

public class SettingsAndPipeTests
{
    [Fact]
    public async Task SaveSettingsSetsTheFirstPasswordThenRefusesAWrongOne()
    {
        await using var harness = new ServiceHarness();
        // The device secret is seeded before the pipe starts so the test can check that
        // GetSettings returns it blanked while the stored copy survives the save.
        await harness.UpdateAsync(settings => settings.DeviceSecret = "device-secret");
        await harness.StartPipeAsync();

        var settings = ServiceHarness.Payload<AppSettings>(await harness.Client.GetSettingsAsync());
        Assert.Equal(string.Empty, settings.DeviceSecret);
        settings.ProtectionEnabled = false;
        // No password hash is stored yet, so this save is expected to succeed and record
        // "first-password", which leaves PasswordHash non-empty.
        Assert.True((await harness.Client.SaveSettingsAsync("first-password", settings)).Success);

        settings.ProtectionEnabled = true;
        // The refused save must change nothing: the stored ProtectionEnabled stays false until the
        // correct password is used.
        var refused = await harness.Client.SaveSettingsAsync("wrong", settings);
        Assert.False(refused.Success);
        Assert.Equal("管理密码错误", refused.Error);

        var stored = await harness.LoadAsync();
        Assert.False(stored.ProtectionEnabled);
        Assert.Equal("device-secret", stored.DeviceSecret);
        Assert.NotEmpty(stored.PasswordHash);
        Assert.True((await harness.Client.SaveSettingsAsync("first-password", settings)).Success);
        Assert.True((await harness.LoadAsync()).ProtectionEnabled);
        // Only the two accepted saves are expected under the save_settings action; the refused
        // attempt is not counted there.
        var audit = ServiceHarness.Payload<List<AuditEntry>>(await harness.Client.SendAsync(Core.Protocols.PipeCommand.GetAuditEntries, "10"));
        Assert.Equal(2, audit.Count(entry => entry.Action == "save_settings"));
    }

    [Fact]
    public async Task StatusLoginAndProtectionCommandsReadAndChangeTheStoredSettings()
    {
        await using var harness = new ServiceHarness();
        await harness.UpdateAsync(settings =>
        {
            settings.DeviceId = "win-test";
            settings.ProtectionEnabled = false;
            settings.BindingState = BindingState.Bound;
            settings.ManualLoginSecret = "manual";
            // The token contains '+', '/' and '=' so URL escaping shows in the result: "a+b/c="
            // must appear as "a%2Bb%2Fc%3D".
            settings.ServerToken = "a+b/c=";
            settings.MemberId = 42;
            settings.KidName = "小明";
        });
        await harness.StartPipeAsync();

        var study = ServiceHarness.Payload<JsonElement>(await harness.Client.GetStudyWebUrlAsync());
        Assert.EndsWith("&memberId=42&token=a%2Bb%2Fc%3D", study.GetProperty("url").GetString());
        var login = ServiceHarness.Payload<JsonElement>(await harness.Client.GetLoginInfoAsync());
        Assert.True(login.GetProperty("hasManualSecret").GetBoolean());
        Assert.True(login.GetProperty("loggedIn").GetBoolean());

        // Clearing the manual secret and activating protection are expected to clear both login
        // flags and make status report enforcing.
        Assert.True((await harness.Client.ClearLoginSecretAsync()).Success);
        Assert.True((await harness.Client.ActivateProtectionAsync()).Success);

        var status = ServiceHarness.Payload<JsonElement>(await harness.Client.GetStatusAsync());
        Assert.True(status.GetProperty("enforcing").GetBoolean());
        Assert.Equal("小明", status.GetProperty("kidName").GetString());
        login = ServiceHarness.Payload<JsonElement>(await harness.Client.GetLoginInfoAsync());
        Assert.False(login.GetProperty("hasManualSecret").GetBoolean());
        Assert.False(login.GetProperty("loggedIn").GetBoolean());
    }

    [Fact]
    public async Task AppPolicyOverviewAppliesTheActivePlanAndLocalUsage()
    {
        await using var harness = new ServiceHarness();
        await harness.UpdateAsync(settings =>
        {
            settings.BindingState = BindingState.Bound;
            // The window 0 to 86_400 seconds covers the whole day, so this plan is active whenever
            // the test runs.
            settings.TimePlans = [new TimePlan { Name = "上课", StartTime = 0, EndTime = 86_400, DisallowApps = "com.tencent.mm" }];
            settings.LimitedApplications = [new LimitedApplication { PackageName = "win.game", LimitTimeSeconds = 600, UsedTimeSeconds = 100 }];
        });
        // Local usage adds to the stored figure: 100 stored plus 200 recorded here gives the 300
        // checked below.
        harness.Usage.Add("win.game", 200);
        await harness.StartPipeAsync();

        var overview = ServiceHarness.Payload<AppPolicyOverview>(await harness.Client.GetAppPolicyOverviewAsync());

        Assert.Equal("上课", overview.ModeName);
        Assert.Equal(AppPolicyState.Blocked, overview.Apps.Single(app => app.PackageName == "com.tencent.mm").State);
        var game = overview.Apps.Single(app => app.PackageName == "win.game");
        Assert.Equal(AppPolicyState.Limited, game.State);
        Assert.Equal(300, game.UsedTimeSeconds);
    }

    [Fact]
    public async Task DamagedSettingsAreRecoveredFromTheBackupWithAnAuditEntry()
    {
        await using var harness = new ServiceHarness();
        await harness.UpdateAsync(settings => settings.KidName = "Alice");
        var path = JsonSettingsStore.SettingsPath;
        // Only the primary file is edited, not the backup. Loading is expected to treat it as
        // damaged, restore "Alice" from the backup, rewrite the primary file and audit
        // settings_recovered.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Alice", "Mallory"));

        Assert.Equal("Alice", (await harness.LoadAsync()).KidName);
        Assert.Contains("Alice", File.ReadAllText(path));
        Assert.Contains(await harness.Audit.ReadRecentAsync(), entry => entry.Action == "settings_recovered");
    }

    [Fact]
    public async Task BothFilesDamagedThrowsAndUninstallCountsTheDeviceAsBound()
    {
        await using var harness = new ServiceHarness();
        await harness.UpdateAsync(settings => settings.BindingState = BindingState.Unbound);
        // IsDeviceBound follows the stored binding state while the settings can be read.
        Assert.False(Program.IsDeviceBound());
        await harness.UpdateAsync(settings => settings.BindingState = BindingState.Bound);
        Assert.True(Program.IsDeviceBound());

        await harness.UpdateAsync(settings => settings.BindingState = BindingState.Unbound);
        // The primary file is not valid JSON and the backup is an empty object, so neither can be
        // used and loading throws. IsDeviceBound then reports bound, even though Unbound was last
        // saved.
        File.WriteAllText(JsonSettingsStore.SettingsPath, "{");
        File.WriteAllText(JsonSettingsStore.SettingsPath + ".bak", "{}");

        await Assert.ThrowsAsync<InvalidDataException>(harness.LoadAsync);
        Assert.True(Program.IsDeviceBound());
    }

    [Fact]
    public async Task WorkerStartWritesTheDeviceIdentityAndAudits()
    {
        await using var harness = new ServiceHarness();
        await harness.StartAsync(new Worker(NullLogger<Worker>.Instance, harness.Store, new DeviceIdentityService(), harness.Audit, harness.Server));

        // The worker runs in the background, so this waits up to 50 × 100 ms, about five seconds,
        // for audit.log. A timeout ends the loop without error, and the assertions below then
        // fail.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(ServiceHarness.DataDirectory, "audit.log")); i++)
        {
            await Task.Delay(100);
        }

        var settings = await harness.LoadAsync();
        Assert.StartsWith("win-", settings.DeviceId);
        Assert.NotEmpty(settings.DeviceSecret);
        Assert.Contains(await harness.Audit.ReadRecentAsync(), entry => entry.Action == "service_started" && entry.Target == settings.DeviceId);
    }

    [Fact]
    public void TimePlanEvaluatorCoversWeekdayOvernightAndAbsoluteWindows()
    {
        var evaluator = new TimePlanEvaluator();
        // A Monday at 09:00 UTC.
        var monday = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
        // The plan covers 08:00–10:00 on days 1–5. Sunday (one day earlier) misses, and 10:00 (one
        // hour later) misses, so the end time is exclusive.
        var weekday = new TimePlan { Name = "weekday", StartTime = 8 * 3600, EndTime = 10 * 3600, Weekend = "1,2,3,4,5" };
        Assert.Same(weekday, evaluator.GetActivePlan([weekday], monday));
        Assert.Null(evaluator.GetActivePlan([weekday], monday.AddDays(-1)));
        Assert.Null(evaluator.GetActivePlan([weekday], monday.AddHours(1)));

        var overnight = new TimePlan { Name = "night", StartTime = 22 * 3600, EndTime = 6 * 3600, Weekend = "7" };
        // Four hours earlier is Sunday 05:00, inside the 22:00–06:00 span that wraps past midnight
        // on day 7. Sunday 21:00 (−12 h) is before the start, and Monday 22:00 (+13 h) falls on an
        // unlisted day.
        Assert.Same(overnight, evaluator.GetActivePlan([overnight], monday.AddHours(-4)));
        Assert.Null(evaluator.GetActivePlan([overnight], monday.AddHours(-12)));
        Assert.Null(evaluator.GetActivePlan([overnight], monday.AddHours(13)));

        // Start and end are Unix timestamps 60 s either side of the instant. The plan matches at
        // that instant even though Monday is not day 6, and misses two minutes later.
        var absolute = new TimePlan { Name = "once", StartTime = monday.ToUnixTimeSeconds() - 60, EndTime = monday.ToUnixTimeSeconds() + 60, Weekend = "6" };
        Assert.Same(absolute, evaluator.GetActivePlan([absolute], monday));
        Assert.Null(evaluator.GetActivePlan([absolute], monday.AddMinutes(2)));
    }
}
