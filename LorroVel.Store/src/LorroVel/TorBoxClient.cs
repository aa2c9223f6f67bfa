using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroVel;

/// <summary>
/// The TorBox debrid service (https://api.torbox.app/v1/api/): TorBox fetches a magnet's torrent
/// on its side and hands out https links to the finished files, which the transfer engine then
/// downloads. The user's API key is kept under the data root as a protected file
/// (<see cref="ProtectedSecret"/>) and sent as a bearer token; a link request carries it as the
/// token parameter the API asks for there. A 429 answer becomes
/// <see cref="DownloadRateLimitedException"/>, a refused key a permanent "torbox_auth" failure.
/// </summary>
public sealed class TorBoxClient(HttpClient http, string dataRoot) : ITorBoxClient
{
    public const string Api = "https://api.torbox.app/v1/api/";
    private string KeyPath => Path.Combine(dataRoot, "torbox-key.dpapi");

    public bool IsConfigured => File.Exists(KeyPath);

    /// <summary>Stores the API key; a blank key removes it.</summary>
    public void Configure(string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            if (File.Exists(KeyPath)) File.Delete(KeyPath);
            return;
        }
        apiKey = apiKey.Trim();
        if (apiKey.Length > 200 || !apiKey.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("TorBox-nøglen er ugyldig.");
        ProtectedSecret.Write(KeyPath, Encoding.UTF8.GetBytes(apiKey));
    }

    private string Key() => ProtectedSecret.Read(KeyPath) is { } key ? Encoding.UTF8.GetString(key)
        : throw new DownloadSourceException("torbox_key_missing", "Torrentdownloads kræver en TorBox-nøgle.", true);

    public async Task<RemoteDownload> CreateAsync(string source, CancellationToken ct)
    {
        var hash = InfoHash(source);
        using var form = new MultipartFormDataContent
        {
            { new StringContent(source), "magnet" },
            { new StringContent("3"), "seed" },
            { new StringContent("false"), "allow_zip" }
        };
        using var json = await SendAsync(HttpMethod.Post, "torrents/createtorrent", form, ct)
            ?? throw new InvalidDataException("TorBox oprettede ikke torrenten.");
        var data = json.RootElement.GetProperty("data");
        var id = Id(data.GetProperty("torrent_id"));
        // The new torrent is read back so its state and files come from the same place as later
        // look-ups; until TorBox lists it, it counts as not ready.
        return await FindAsync(source, id, ct) ?? new RemoteDownload(id, false, [], hash);
    }

    public async Task<RemoteDownload?> FindAsync(string source, string? id, CancellationToken ct)
    {
        var hash = InfoHash(source);
        using var json = await SendAsync(HttpMethod.Get, "torrents/mylist?bypass_cache=true" + (id is null ? "" : "&id=" + Uri.EscapeDataString(id)), null, ct);
        if (json is null || !json.RootElement.TryGetProperty("data", out var data)) return null;
        // With an id the API answers one torrent, otherwise the whole list; either way only a
        // torrent of this magnet's info hash counts.
        var torrents = data.ValueKind == JsonValueKind.Array ? data.EnumerateArray().ToArray() : data.ValueKind == JsonValueKind.Object ? [data] : [];
        var torrent = torrents.FirstOrDefault(t => Text(t, "hash")?.Equals(hash, StringComparison.OrdinalIgnoreCase) == true
            && (id is null || Id(t.GetProperty("id")) == id));
        if (torrent.ValueKind != JsonValueKind.Object) return null;
        var name = Text(torrent, "name") ?? "";
        var files = torrent.TryGetProperty("files", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(f => new RemoteFile(Id(f.GetProperty("id")), RelativeName(Text(f, "name") ?? Text(f, "short_name") ?? "", name), f.GetProperty("size").GetInt64())).ToArray()
            : [];
        var ready = torrent.TryGetProperty("download_present", out var present) && present.ValueKind == JsonValueKind.True;
        return new RemoteDownload(Id(torrent.GetProperty("id")), ready && files.Length > 0, files, hash);
    }

    public Task<string> LinkAsync(string source, string remoteId, string fileId, CancellationToken ct) =>
        RequestLinkAsync($"torrent_id={Uri.EscapeDataString(remoteId)}&file_id={Uri.EscapeDataString(fileId)}&zip_link=false", ct);

    /// <summary>The whole torrent as one ZIP; TorBox does not tell its size beforehand, so Bytes is 0.</summary>
    public async Task<DirectDownloadFile> ZipAsync(string source, string remoteId, CancellationToken ct)
    {
        var remote = await FindAsync(source, remoteId, ct) ?? throw new InvalidDataException("TorBox-jobbet findes ikke.");
        var url = await RequestLinkAsync($"torrent_id={Uri.EscapeDataString(remoteId)}&zip_link=true", ct);
        return new DirectDownloadFile(remote.Id + ".zip", 0, url);
    }

    private async Task<string> RequestLinkAsync(string query, CancellationToken ct)
    {
        using var json = await SendAsync(HttpMethod.Get, "torrents/requestdl?token=" + Uri.EscapeDataString(Key()) + "&" + query, null, ct)
            ?? throw new InvalidDataException("TorBox-filen findes ikke.");
        var link = json.RootElement.GetProperty("data").GetString();
        if (!Uri.TryCreate(link, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length > 0)
            throw new InvalidDataException("TorBox returnerede ikke et gyldigt downloadlink.");
        return url.AbsoluteUri;
    }

    /// <summary>Null for 404 (the torrent or file is not on TorBox).</summary>
    private async Task<JsonDocument?> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, Api + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Key());
        using var response = await http.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new DownloadRateLimitedException();
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new DownloadSourceException("torbox_auth", "TorBox afviste nøglen. Indtast en gyldig TorBox-nøgle.", true);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        JsonDocument json;
        try { json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); }
        catch (JsonException) { throw new HttpRequestException("TorBox svarede ikke som forventet.", null, response.StatusCode); }
        if (!response.IsSuccessStatusCode || !json.RootElement.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True)
        {
            var detail = json.RootElement.TryGetProperty("detail", out var text) ? text.GetString() : null;
            json.Dispose();
            throw new HttpRequestException("TorBox kunne ikke udføre handlingen" + (string.IsNullOrWhiteSpace(detail) ? "." : ": " + detail), null, response.StatusCode);
        }
        return json;
    }

    /// <summary>The magnet's v1 info hash as 40 lower-case hex characters (base32 hashes are converted).</summary>
    internal static string InfoHash(string magnet)
    {
        if (!StoreLinks.Magnet(magnet)) throw new ArgumentException("Kilden er ikke et magnetlink.");
        var value = Regex.Match(magnet, "xt=urn:btih:([0-9a-zA-Z]{32,40})", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)).Groups[1].Value;
        if (value.Length == 40) return value.ToLowerInvariant();
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new byte[20];
        int buffer = 0, bits = 0, index = 0;
        foreach (var c in value.ToUpperInvariant())
        {
            buffer = (buffer << 5) | alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8) { bytes[index++] = (byte)(buffer >> (bits - 8)); bits -= 8; }
        }
        return Convert.ToHexStringLower(bytes);
    }

    private static string Id(JsonElement value) => value.ValueKind == JsonValueKind.Number ? value.GetInt64().ToString() : value.GetString() ?? "";
    private static string? Text(JsonElement value, string name) => value.TryGetProperty(name, out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;

    /// <summary>File paths inside the torrent, without the torrent's own top folder.</summary>
    private static string RelativeName(string name, string torrent) =>
        torrent.Length > 0 && name.StartsWith(torrent + "/", StringComparison.Ordinal) ? name[(torrent.Length + 1)..] : name;
}
