/*
 * Sends one command at a time to a local service over the named pipe "CleanRoom.Control" and
 * returns its reply. SendAsync does all the work: it opens a connection, writes the request as one
 * JSON line, reads back one line, and checks that the reply carries the same request id. The other
 * public methods only choose a PipeCommand and build an optional JSON payload for it. No
 * connection outlives a call, so calls need no particular order; only the codec instance is shared
 * between them.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using CleanRoom.Core.Models;
using CleanRoom.Core.Protocols;

namespace CleanRoom.Manager;

public sealed class PipeClient
{
    /// <summary>
    /// One codec turns requests into JSON and replies back into objects for every call of this
    /// instance.
    /// </summary>
    private readonly PipeJsonCodec _codec = new();

    public async Task<PipeResponse> SendAsync(
        PipeCommand command,
        string? payload = null,
        CancellationToken cancellationToken = default)
    {
        // A new connection to the local machine (".") is opened per call and disposed when the
        // method returns, so each call is exactly one request and one reply.
        await using var pipe = new NamedPipeClientStream(
            ".",
            "CleanRoom.Control",
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        // Waits at most 3000 ms for the server; if it is not accepting by then, ConnectAsync
        // throws TimeoutException and nothing is sent.
        await pipe.ConnectAsync(3000, cancellationToken);

        // A fresh Guid per request lets the check below reject a reply that belongs to another
        // request.
        var request = new PipeRequest(Guid.NewGuid(), command, payload);
        // The trailing newline marks the end of the message, and the read loop below expects the
        // reply to end the same way.
        var requestBytes = Encoding.UTF8.GetBytes(_codec.SerializeRequest(request) + "\n");
        await pipe.WriteAsync(requestBytes, cancellationToken);
        await pipe.FlushAsync(cancellationToken);

        using var memory = new MemoryStream();
        var buffer = new byte[4096];
        // Reads 4096-byte chunks until the server closes the pipe, a chunk contains a newline, or
        // more than 1048576 bytes are buffered. The size test runs before each read, so a buffer
        // of exactly 1048576 bytes still allows one more read and can end at up to 1052672 bytes.
        while (memory.Length <= 1048576)
        {
            var read = await pipe.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            memory.Write(buffer, 0, read);
            // Only the bytes just read are searched, so the loop stops on the first chunk that
            // holds a newline.
            if (buffer.AsSpan(0, read).Contains((byte)'\n')) break;
        }

        // Trim removes the newline terminator and any surrounding whitespace before the text is
        // parsed.
        var json = Encoding.UTF8.GetString(memory.ToArray()).Trim();
        var response = _codec.DeserializeResponse(json);
        // A reply whose RequestId differs from the id sent is rejected with InvalidDataException
        // rather than returned.
        if (response.RequestId != request.RequestId) throw new InvalidDataException("管道响应请求编号不匹配");
        return response;
    }

    public Task<PipeResponse> GetSettingsAsync(CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.GetSettings, null, cancellationToken);

    public Task<PipeResponse> GetStatusAsync(CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.GetServiceStatus, null, cancellationToken);

    /// <summary>
    /// Anonymous objects serialize with the parameter names as JSON keys, so this payload is
    /// {"password":…,"settings":{…}}.
    /// </summary>
    public Task<PipeResponse> SaveSettingsAsync(
        string password,
        AppSettings settings,
        CancellationToken cancellationToken = default) =>
        SendAsync(
            PipeCommand.SaveSettings,
            System.Text.Json.JsonSerializer.Serialize(new { password, settings }),
            cancellationToken);

    public Task<PipeResponse> CreateBindingCodeAsync(
        string password,
        string deviceId,
        string serverUrl,
        CancellationToken cancellationToken = default) =>
        SendAsync(
            PipeCommand.CreateBindingCode,
            System.Text.Json.JsonSerializer.Serialize(new
            {
                password,
                deviceId,
                serverUrl
            }),
            cancellationToken);

    public Task<PipeResponse> GetBindingQrCodeAsync(
        string? serverUrl = null,
        CancellationToken cancellationToken = default) =>
        SendAsync(
            PipeCommand.GetBindingQrCode,
            serverUrl is null ? null : System.Text.Json.JsonSerializer.Serialize(new { serverUrl }),
            cancellationToken);

    public Task<PipeResponse> BindFamilyAccountAsync(
        string account,
        string password,
        CancellationToken cancellationToken = default) =>
        SendAsync(
            PipeCommand.BindFamilyAccount,
            System.Text.Json.JsonSerializer.Serialize(new { account, password }),
            cancellationToken);

    public Task<PipeResponse> GetLoginInfoAsync(CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.GetLoginInfo, null, cancellationToken);

    public Task<PipeResponse> TestDeviceLoginAsync(string secret, CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.TestDeviceLogin, System.Text.Json.JsonSerializer.Serialize(new { secret }), cancellationToken);

    public Task<PipeResponse> ClearLoginSecretAsync(CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.ClearLoginSecret, null, cancellationToken);

    public Task<PipeResponse> ActivateProtectionAsync(CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.ActivateProtection, null, cancellationToken);

    public Task<PipeResponse> GetAppPolicyOverviewAsync(CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.GetAppPolicyOverview, null, cancellationToken);

    public Task<PipeResponse> GetElasticTasksAsync(CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.GetElasticTasks, null, cancellationToken);

    public Task<PipeResponse> FinishElasticTaskAsync(CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.FinishElasticTask, null, cancellationToken);

    public Task<PipeResponse> GetStudyWebUrlAsync(CancellationToken cancellationToken = default) =>
        SendAsync(PipeCommand.GetStudyWebUrl, null, cancellationToken);

    /// <summary>
    /// Both flags go in one payload; SwitchFlexibleModeAsync(true) sends
    /// {"enable":true,"isStudy":false}.
    /// </summary>
    public Task<PipeResponse> SwitchFlexibleModeAsync(bool enable, bool isStudy = false, CancellationToken cancellationToken = default) =>
        SendAsync(
            PipeCommand.SwitchFlexibleMode,
            System.Text.Json.JsonSerializer.Serialize(new { enable, isStudy }),
            cancellationToken);
}
