// Stand-in for the "Cartridge Hub / Appforge" catalogue server, which cannot be had. It is NOT the
// real server: an HttpListener on 127.0.0.1 (a free port) that answers the routes
// QualeZo.Windows.SharedCatalogService calls, keeping everything it is sent in its own data root
// with the core's own stores (StoreCatalog for the published feed, LibraryCatalog for uploaded
// libraries and artwork, MetadataCatalog for game information):
//   GET  api/v1/catalog/state                        -> StoreCatalog.FeedState
//   GET  api/v1/catalog/changes?after=&target=       -> StoreCatalog.Feed
//   GET  api/v1/covers/{id}                          -> the cover bytes set with Cover(id, bytes)
//   POST api/v1/library/sync                         -> LibraryCatalog.Sync under the key's scope
//   PUT  api/v1/library/{game}/artwork/{key}?kind=   -> LibraryCatalog.SaveArtwork
//   GET  api/v1/library/{game}/artwork/{key}         -> LibraryCatalog.ReadArtwork
// The library routes need the header X-Cartridge-Library-Key (64 lowercase hex digits); a missing
// or malformed key gets 401. Every request is logged as "METHOD /path?query" in Requests.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LorroVel;

namespace HubStandIn;

public sealed class HubStub : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<long, byte[]> _covers = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public HubStub(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
        Catalog = new StoreCatalog(Root);
        Library = new LibraryCatalog(Root);
        Information = new MetadataCatalog(Root);
        // A free loopback port is taken from the system and handed to the listener.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            Endpoint = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
        }
        _listener.Prefixes.Add(Endpoint.AbsoluteUri);
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public string Root { get; }
    public Uri Endpoint { get; }
    /// <summary>The hub's published catalogue; Publish entries here to offer them in the feed.</summary>
    public StoreCatalog Catalog { get; }
    /// <summary>Everything uploaded by libraries, partitioned by the scope of each library key.</summary>
    public LibraryCatalog Library { get; }
    public MetadataCatalog Information { get; }
    public ConcurrentQueue<string> Requests { get; } = new();
    public string Message { get; set; } = "fælles katalog på stand-in hub.";

    public void Cover(long id, byte[] image) => _covers[id] = image;

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested || !_listener.IsListening) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath.Trim('/');
        Requests.Enqueue(request.HttpMethod + " /" + path + request.Url.Query);
        try
        {
            var parts = path.Split('/');
            switch (request.HttpMethod, parts)
            {
                case ("GET", ["api", "v1", "catalog", "state"]):
                    await WriteJsonAsync(response, Catalog.FeedState(Message));
                    return;
                case ("GET", ["api", "v1", "catalog", "changes"]):
                    if (!long.TryParse(request.QueryString["after"], out var after)
                        || !long.TryParse(request.QueryString["target"], out var target))
                    {
                        response.StatusCode = 400;
                        break;
                    }
                    await WriteJsonAsync(response, Catalog.Feed(after, target));
                    return;
                case ("GET", ["api", "v1", "covers", var id]):
                    if (long.TryParse(id, out var coverId) && _covers.TryGetValue(coverId, out var cover))
                    {
                        await WriteBytesAsync(response, cover);
                        return;
                    }
                    response.StatusCode = 404;
                    break;
                case (_, ["api", "v1", "library", ..]):
                    await LibraryAsync(request, response, parts);
                    return;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }
        catch (Exception error) when (error is JsonException or ArgumentException or InvalidDataException)
        {
            response.StatusCode = 400;
        }
        response.Close();
    }

    private async Task LibraryAsync(HttpListenerRequest request, HttpListenerResponse response, string[] parts)
    {
        var scope = LibraryCatalog.Scope(request.Headers["X-Cartridge-Library-Key"]);
        if (scope is null)
        {
            response.StatusCode = 401;
            response.Close();
            return;
        }
        switch (request.HttpMethod, parts)
        {
            case ("POST", [_, _, _, "sync"]):
            {
                var sync = await JsonSerializer.DeserializeAsync<LibrarySyncRequest>(request.InputStream, Json)
                    ?? throw new InvalidDataException("Empty library request.");
                var games = Library.Sync(scope, sync.Games, Information, Catalog);
                await WriteJsonAsync(response, new LibrarySyncReply(games, "Biblioteket er gemt på hubben."));
                return;
            }
            case ("PUT", [_, _, _, var game, "artwork", var key]):
            {
                using var body = new MemoryStream();
                await request.InputStream.CopyToAsync(body);
                Library.SaveArtwork(scope, game, key, request.QueryString["kind"] ?? "cover", body.ToArray());
                response.StatusCode = 204;
                break;
            }
            case ("GET", [_, _, _, var game, "artwork", var key]):
                if (Library.ReadArtwork(scope, game, key) is { } image)
                {
                    await WriteBytesAsync(response, image.Bytes);
                    return;
                }
                response.StatusCode = 404;
                break;
            default:
                response.StatusCode = 404;
                break;
        }
        response.Close();
    }

    private static async Task WriteJsonAsync<T>(HttpListenerResponse response, T value)
    {
        response.ContentType = "application/json";
        await WriteBytesAsync(response, JsonSerializer.SerializeToUtf8Bytes(value, Json));
    }

    private static async Task WriteBytesAsync(HttpListenerResponse response, byte[] bytes)
    {
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        _stop.Dispose();
    }
}
