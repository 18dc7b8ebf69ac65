/*
 * Defines the request and response records exchanged over a pipe, linked by a shared RequestId. It
 * also provides a codec that turns them to and from web-style JSON. Decoding a JSON null throws
 * InvalidDataException, and malformed JSON lets the serializer's own exception propagate.
 */
using System.IO.Pipes;
using System.Text.Json;
namespace CleanRoom.Core.Protocols;

public sealed record PipeRequest(Guid RequestId, PipeCommand Command, string? Payload);

public sealed record PipeResponse(Guid RequestId, bool Success, string? Payload, string? Error);

public sealed class PipeJsonCodec
{
    private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web);

    public string SerializeRequest(PipeRequest request) => JsonSerializer.Serialize(request, _options);
    public string SerializeResponse(PipeResponse response) => JsonSerializer.Serialize(response, _options);
    /// <summary>
    /// The positional records are built through their constructors during deserialization. The
    /// throw only covers input that parses to null.
    /// </summary>
    public PipeRequest DeserializeRequest(string json) => JsonSerializer.Deserialize<PipeRequest>(json, _options) ?? throw new InvalidDataException("Invalid pipe request.");
    public PipeResponse DeserializeResponse(string json) => JsonSerializer.Deserialize<PipeResponse>(json, _options) ?? throw new InvalidDataException("Invalid pipe response.");
}
