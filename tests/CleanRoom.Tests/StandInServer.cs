/*
 * Runs the stub management server in-process on a loopback port so tests can point the service at
 * a real HTTP endpoint. StartAsync builds and starts the app and records its base URL with the
 * "/kid/v27" prefix. AdminAsync and DeviceAsync send admin requests through one HttpClient.
 * Disposal stops the app.
 */
extern alias stub;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace CleanRoom.Tests;

/// <summary>The management-server stand-in on a loopback port, with the parent's admin calls.</summary>
internal sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HttpClient _http = new();

    private StandInServer(WebApplication app, string serverUrl)
    {
        _app = app;
        ServerUrl = serverUrl;
    }

    public string ServerUrl { get; }

    public static async Task<StandInServer> StartAsync()
    {
        // Port 0 lets the OS pick a free port. The actual address can be read from app.Urls only
        // after StartAsync, and Single expects exactly one binding.
        var app = stub::FormalServer.FormalServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new StandInServer(app, app.Urls.Single() + "/kid/v27");
    }

    public async Task AdminAsync(HttpMethod method, string path, object body)
    {
        var response = await _http.SendAsync(new HttpRequestMessage(method, ServerUrl + "/admin/" + path) { Content = JsonContent.Create(body) });
        // A non-success status throws here, so a failed admin setup call fails the test at once.
        response.EnsureSuccessStatusCode();
    }

    public Task<JsonElement> DeviceAsync(long serverDeviceId) =>
        _http.GetFromJsonAsync<JsonElement>(ServerUrl + "/admin/devices/" + serverDeviceId);

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
