using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace LorroVel;

/// <summary>
/// The client side of the Cartridge pipes and their wire format: each message is a 4-byte
/// little-endian length followed by that many bytes of UTF-8 JSON, one request answered by one
/// reply. The command pipe uses web JSON (camelCase); the player-data pipe keeps the declared
/// member names ("legacy invariant JSON").
/// </summary>
public static class CartridgePipe
{
    public const int MaxMessageBytes = 16 * 1024 * 1024;

    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions LegacyJson = new();

    /// <summary>The installation's command pipe.</summary>
    public static string Name => RalnodorInstallation.Current.Scope("QualeZo.Cartridge");

    /// <summary>The installation's player-data pipe.</summary>
    public static string PlayerDataName => RalnodorInstallation.Current.Scope("QualeZo.Cartridge.Data");

    public static JsonSerializerOptions Json(bool legacyInvariantJson) => legacyInvariantJson ? LegacyJson : WebJson;

    public static Task<CartridgeReply> SendAsync(CartridgeRequest request, CancellationToken ct = default) =>
        SendAsync(Name, request, ct);

    /// <summary>Sends one request to the named pipe and waits for its reply.</summary>
    public static async Task<CartridgeReply> SendAsync(
        string pipeName,
        CartridgeRequest request,
        CancellationToken ct,
        bool legacyInvariantJson = false)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(TimeSpan.FromSeconds(10), ct);
        await WriteAsync(pipe, request, legacyInvariantJson, ct);
        return await ReadAsync<CartridgeReply>(pipe, legacyInvariantJson, ct)
            ?? throw new IOException("cartridge_pipe_closed");
    }

    public static async Task WriteAsync<T>(Stream stream, T value, bool legacyInvariantJson, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Json(legacyInvariantJson));
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>Reads one message; null when the other side closed before a new message began.</summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, bool legacyInvariantJson, CancellationToken ct)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct);
        if (read == 0) return default;
        if (read < 4) throw new EndOfStreamException();
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaxMessageBytes) throw new InvalidDataException("cartridge_pipe_message_size");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<T>(body, Json(legacyInvariantJson));
    }
}
