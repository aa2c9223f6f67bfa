// Stand-in for the TorBox debrid API (api.torbox.app/v1/api) and its download servers. It is NOT
// TorBox: it knows only the torrents the test registers (by info hash) and answers the calls
// TorBoxClient makes, with the same JSON shapes:
//   POST /v1/api/torrents/createtorrent   (multipart "magnet") -> data.torrent_id
//   GET  /v1/api/torrents/mylist?id=      -> one torrent, or the list without id
//   GET  /v1/api/torrents/requestdl?token=&torrent_id=&file_id=&zip_link=false -> data: link
//   GET  /dl/<torrent>/<file>             the file behind such a link (https://store.torbox.app/dl/...)
// Every API call needs "Authorization: Bearer <ApiKey>" (requestdl: token=<ApiKey>); otherwise 401.
// Registered torrents count as cached: they are ready as soon as they are created.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace StoreStubs;

public sealed class TorBoxStub(string apiKey) : StubServer
{
    private sealed record Torrent(string Hash, string Name, StubFile[] Files);
    private readonly ConcurrentDictionary<string, Torrent> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<int, Torrent> _created = new();
    private int _nextId = 1000;

    /// <summary>Bytes per second for file downloads; 0 sends at full speed.</summary>
    public int BytesPerSecond { get; set; }

    public void AddTorrent(string infoHash, string name, params StubFile[] files) => _known[infoHash] = new(infoHash.ToLowerInvariant(), name, files);

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response, CancellationToken ct)
    {
        var path = request.Url!.AbsolutePath;
        var query = request.QueryString;
        if (path.StartsWith("/dl/", StringComparison.Ordinal))
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3 && int.TryParse(parts[1], out var tid) && _created.TryGetValue(tid, out var owner) &&
                int.TryParse(parts[2], out var fid) && fid >= 0 && fid < owner.Files.Length)
                await FileAsync(request, response, owner.Files[fid], BytesPerSecond, ct);
            else await StatusAsync(response, 404);
            return;
        }
        var token = path == "/v1/api/torrents/requestdl" ? query["token"] : request.Headers["Authorization"]?.Replace("Bearer ", "");
        if (token != apiKey)
        {
            await JsonAsync(response, new { success = false, error = "AUTH_ERROR", detail = "Invalid API key." }, 401);
            return;
        }
        switch (path)
        {
            case "/v1/api/torrents/createtorrent" when request.HttpMethod == "POST":
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    var body = await reader.ReadToEndAsync(ct);
                    var magnet = Regex.Match(body, "name=\"?magnet\"?\\r\\n(?:[^\\r\\n]+\\r\\n)*\\r\\n(.*?)\\r\\n--", RegexOptions.Singleline).Groups[1].Value;
                    var hash = Regex.Match(magnet, "xt=urn:btih:([0-9a-fA-F]{40})").Groups[1].Value;
                    if (!_known.TryGetValue(hash, out var torrent))
                    {
                        await JsonAsync(response, new { success = false, error = "DOWNLOAD_SERVER_ERROR", detail = "Unknown torrent." }, 400);
                        return;
                    }
                    var existing = _created.FirstOrDefault(c => c.Value.Hash == torrent.Hash);
                    var id = existing.Value is null ? Interlocked.Increment(ref _nextId) : existing.Key;
                    _created[id] = torrent;
                    await JsonAsync(response, new { success = true, detail = "Found Cached Torrent. Using Cached Download.", data = new { torrent_id = id, hash = torrent.Hash, auth_id = "stand-in" } });
                }
                return;
            case "/v1/api/torrents/mylist":
                if (query["id"] is { } wanted)
                {
                    if (int.TryParse(wanted, out var tid) && _created.TryGetValue(tid, out var one)) await JsonAsync(response, new { success = true, detail = "Torrent found.", data = Json(tid, one) });
                    else await JsonAsync(response, new { success = false, error = "DATABASE_ERROR", detail = "Torrent not found." }, 404);
                }
                else await JsonAsync(response, new { success = true, detail = "Torrents found.", data = _created.Select(c => Json(c.Key, c.Value)).ToArray() });
                return;
            case "/v1/api/torrents/requestdl":
                if (int.TryParse(query["torrent_id"], out var rid) && _created.TryGetValue(rid, out var from) &&
                    int.TryParse(query["file_id"], out var file) && file >= 0 && file < from.Files.Length && query["zip_link"] != "true")
                    await JsonAsync(response, new { success = true, detail = "Download link generated.", data = $"https://store.torbox.app/dl/{rid}/{file}" });
                else await JsonAsync(response, new { success = false, error = "BAD_DATA", detail = "File not found." }, 400);
                return;
            default:
                await StatusAsync(response, 404);
                return;
        }
    }

    private static object Json(int id, Torrent torrent) => new
    {
        id,
        hash = torrent.Hash,
        name = torrent.Name,
        download_state = "cached",
        download_finished = true,
        download_present = true,
        size = torrent.Files.Sum(f => (long)f.Content.Length),
        files = torrent.Files.Select((f, i) => new { id = i, name = torrent.Name + "/" + f.Name, short_name = Path.GetFileName(f.Name), size = f.Content.Length, mimetype = "application/octet-stream" }).ToArray()
    };
}
