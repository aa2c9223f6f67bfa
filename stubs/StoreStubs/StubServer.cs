// Stand-in infrastructure for the Store module's tests: a small HTTP server on a free loopback port
// (HttpListener) that the stand-ins below, and the release feed stand-in (stubs/ReleaseStub), build
// on. It is not any real service. It logs every
// request ("GET /path?query bytes=a-b") and serves files with single byte ranges, a strong ETag, optional
// throttling and HEAD.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StoreStubs;

/// <summary>A file a stand-in serves.</summary>
public sealed record StubFile(string Name, byte[] Content)
{
    public string Sha256 => Convert.ToHexStringLower(SHA256.HashData(Content));
    public string ETag => "\"" + Sha256[..16] + "\"";

    /// <summary>Deterministic content of the given size, different for each seed.</summary>
    public static StubFile Random(string name, int bytes, int seed)
    {
        var content = new byte[bytes];
        new Random(seed).NextBytes(content);
        return new(name, content);
    }
}

public abstract class StubServer : IAsyncDisposable
{
    private readonly HttpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    /// <summary>http://127.0.0.1:&lt;port&gt;/</summary>
    public Uri Address { get; }

    /// <summary>Every request seen, as "METHOD /path?query" followed by its Range header, if any.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    protected StubServer()
    {
        // A free port is found by binding port 0; another process may take it before the listener
        // starts, so a few ports are tried.
        for (var attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                _listener = listener;
                Address = new Uri($"http://127.0.0.1:{port}/");
                break;
            }
            catch (HttpListenerException) when (attempt < 5) { listener.Close(); }
        }
        _loop = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        try
        {
            Requests.Enqueue(context.Request.HttpMethod + " " + context.Request.Url!.PathAndQuery + (context.Request.Headers["Range"] is { } range ? " " + range : ""));
            await HandleAsync(context.Request, context.Response, _stop.Token);
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException or OperationCanceledException) { }
        catch (Exception)
        {
            try { context.Response.StatusCode = 500; } catch (InvalidOperationException) { }
        }
        finally
        {
            try { context.Response.Close(); } catch (Exception) { }
        }
    }

    protected abstract Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response, CancellationToken ct);

    protected static async Task JsonAsync(HttpListenerResponse response, object value, int status = 200)
    {
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    protected static async Task TextAsync(HttpListenerResponse response, string text, string contentType = "text/html; charset=utf-8", int status = 200)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        var body = Encoding.UTF8.GetBytes(text);
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    protected static Task StatusAsync(HttpListenerResponse response, int status)
    {
        response.StatusCode = status;
        response.ContentLength64 = 0;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Serves a file (GET or HEAD) honouring one "bytes=a-b" range; bytesPerSecond above 0 sends it
    /// in 16 KiB pieces at about that rate.
    /// </summary>
    protected static async Task FileAsync(HttpListenerRequest request, HttpListenerResponse response, StubFile file, int bytesPerSecond, CancellationToken ct)
    {
        long length = file.Content.Length, from = 0, to = length - 1;
        response.ContentType = "application/octet-stream";
        response.AddHeader("Accept-Ranges", "bytes");
        response.AddHeader("ETag", file.ETag);
        response.AddHeader("Content-Disposition", $"attachment; filename=\"{file.Name}\"");
        if (request.Headers["Range"] is { } range)
        {
            var match = Regex.Match(range, @"^bytes=(\d+)-(\d*)$");
            if (!match.Success || long.Parse(match.Groups[1].Value) >= length)
            {
                response.AddHeader("Content-Range", $"bytes */{length}");
                await StatusAsync(response, 416);
                return;
            }
            from = long.Parse(match.Groups[1].Value);
            if (match.Groups[2].Length > 0) to = Math.Min(to, long.Parse(match.Groups[2].Value));
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{length}");
        }
        else response.StatusCode = 200;
        response.ContentLength64 = to - from + 1;
        if (request.HttpMethod == "HEAD") return;
        const int piece = 16 * 1024;
        for (var offset = from; offset <= to; offset += piece)
        {
            var count = (int)Math.Min(piece, to - offset + 1);
            await response.OutputStream.WriteAsync(file.Content.AsMemory((int)offset, count), ct);
            if (bytesPerSecond > 0) await Task.Delay(TimeSpan.FromSeconds((double)count / bytesPerSecond), ct);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Close();
        try { await _loop; } catch (Exception) { }
        _stop.Dispose();
        GC.SuppressFinalize(this);
    }
}
