/*
 * Runs a loopback-only TCP listener that maps random URL paths to routes holding one transfer's
 * file and source, so a downloader is handed a local URL instead of the source itself. Add starts
 * the listener on its first call, replaces any earlier route for the same gid and returns the
 * local URL. Remove cancels and retires a gid's routes and drops its recorded failure. Each
 * accepted connection runs as its own task in _requests until it finishes, and DisposeAsync waits
 * for those before disposing any token source.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LorroVel;

namespace QualeZo.Windows;

/// <summary>
/// Serves only the caller's mutable debrid or file-host source snapshot on loopback for transfer connections. aria2 never receives the source URL, cookie or key.
/// </summary>
internal sealed partial class TransferSourceGateway : IAsyncDisposable
{
    private readonly HttpClient _http;
    private readonly Action<string> _checkCooldown;
    private readonly Action<string, TimeSpan> _saveCooldown;
    /// <summary>
    /// Port 0 lets the system pick a free port, which Add reads back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<string, Route> _routes = new();
    private readonly ConcurrentDictionary<string, DownloadSourceException> _failures = new();
    private readonly ConcurrentDictionary<long, Task> _requests = new();
    /// <summary>
    /// Removed routes' token sources stay here until DisposeAsync disposes them after every tracked
    /// request has finished.
    /// </summary>
    private readonly ConcurrentBag<CancellationTokenSource> _retired = [];
    private Task? _accept;
    private long _requestId;
    private readonly object _gate = new();

    public TransferSourceGateway(HttpClient http, Action<string> checkCooldown, Action<string, TimeSpan> saveCooldown)
    {
        _http = http;
        _checkCooldown = checkCooldown;
        _saveCooldown = saveCooldown;
    }

    /// <summary>
    /// Creates the sole loopback URI and its operation-scoped source snapshot. The secret path token is the routing authority; the snapshot remains private in this process.
    /// </summary>
    public string Add(string gid, DirectDownloadFile file, TransferSource source)
    {
        // The lock makes the one-time listener start and the replace-then-insert of a gid's route
        // atomic across concurrent Add calls.
        lock (_gate)
        {
            if (_accept is null)
            {
                _listener.Start();
                _accept = AcceptAsync();
            }
            Remove(gid);
            // 32 random bytes give a 64-character hex path, so the URL cannot be guessed.
            string token = "/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Linking to _stop means shutdown cancels every route, even one never removed.
            _routes[token] = new Route(gid, file, source, CancellationTokenSource.CreateLinkedTokenSource(_stop.Token));
            return $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{token}";
        }
    }

    public DownloadSourceException? Failure(string gid) => _failures.GetValueOrDefault(gid);

    public void Remove(string gid)
    {
        foreach (KeyValuePair<string, Route> pair in _routes.Where(pair => pair.Value.Gid == gid))
        {
            // TryRemove ensures a route that a concurrent Remove already took is not cancelled or
            // retired twice.
            if (_routes.TryRemove(pair.Key, out Route? route))
            {
                route.Stop.Cancel();
                _retired.Add(route.Stop);
            }
        }
        _failures.TryRemove(gid, out _);
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // Interlocked gives each connection a unique key even if the counter is read
                // elsewhere.
                long id = Interlocked.Increment(ref _requestId);
                Task request = ServeAsync(client);
                _requests[id] = request;
                // The continuation drops each finished task so _requests holds only in-flight
                // work.
                _ = request.ContinueWith(_ => _requests.TryRemove(id, out _), TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (SocketException) when (_stop.IsCancellationRequested) { }
    }

    private static async Task ReplyAsync(Stream stream, int status, CancellationToken ct)
    {
        // Every status is sent with the reason "Unavailable", an empty body and Connection: close.
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Unavailable\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"), ct);
    }

    /// <summary>
    /// Stops listening and all client copies under one operation bound before disposing shutdown cancellation.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling before stopping the listener makes the accept loop's exception filters match.
        _stop.Cancel();
        _listener.Stop();
        foreach (Route route in _routes.Values)
        {
            route.Stop.Cancel();
            _retired.Add(route.Stop);
        }
        if (_accept is not null)
        {
            await _accept;
        }
        // Disposal waits for in-flight requests so none can still hold a token source when it is
        // disposed.
        await Task.WhenAll(_requests.Values);
        foreach (CancellationTokenSource retired in _retired)
        {
            retired.Dispose();
        }
        _stop.Dispose();
    }

    private sealed record Route(string Gid, DirectDownloadFile File, TransferSource Source, CancellationTokenSource Stop);
}
