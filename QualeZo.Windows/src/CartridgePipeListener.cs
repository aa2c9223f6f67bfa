using System.IO.Pipes;
using LorroVel;
using Microsoft.Extensions.Logging;

namespace QualeZo.Windows;

/// <summary>
/// The host side of a Cartridge pipe: accepts clients one connection at a time per instance and
/// answers every framed request on a connection (see <see cref="CartridgePipe"/>) until the client
/// closes it.
/// </summary>
public static class CartridgePipeListener
{
    public static async Task RunAsync(
        string pipeName,
        Func<CartridgeRequest, CancellationToken, Task<CartridgeReply>> handler,
        ILogger logger,
        CancellationToken ct,
        bool legacyInvariantJson,
        Action<CartridgeRequest, CartridgeReply>? replyWritten)
    {
        var connections = new List<Task>();
        var server = Create(pipeName);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await server.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // The next instance listens before the connected one is served. A connection can
            // finish synchronously, and on Unix disposing the last instance closes the socket,
            // which resets any client already queued on it.
            var connected = server;
            server = Create(pipeName);
            connections.RemoveAll(task => task.IsCompleted);
            connections.Add(ServeAsync(connected, handler, logger, ct, legacyInvariantJson, replyWritten));
        }
        await server.DisposeAsync();
        await Task.WhenAll(connections);
    }

    private static NamedPipeServerStream Create(string pipeName) => new(
        pipeName,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous);

    private static async Task ServeAsync(
        NamedPipeServerStream server,
        Func<CartridgeRequest, CancellationToken, Task<CartridgeReply>> handler,
        ILogger logger,
        CancellationToken ct,
        bool legacyInvariantJson,
        Action<CartridgeRequest, CartridgeReply>? replyWritten)
    {
        await using (server)
        {
            try
            {
                while (await CartridgePipe.ReadAsync<CartridgeRequest>(server, legacyInvariantJson, ct) is { } request)
                {
                    var reply = await handler(request, ct);
                    await CartridgePipe.WriteAsync(server, reply, legacyInvariantJson, ct);
                    replyWritten?.Invoke(request, reply);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException)
            {
                logger.LogWarning("Cartridge pipe client failed: {ErrorType}", exception.GetType().Name);
            }
        }
    }
}
