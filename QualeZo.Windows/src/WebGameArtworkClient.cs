/*
 * Finds game pages on three web image sources, scrapes image links from a chosen page and stores
 * the images that pass checks as artwork candidates for a game. SearchAsync either turns a pasted
 * link into one choice or runs the source's search and ranks the results that ParsePages finds.
 * ImportAsync reads the chosen page, takes up to 24 links from ParseImages and downloads them
 * through DownloadAsync, then records the gallery with GameArtworkGalleryStore.SaveWeb. Every page
 * and image address passes a scheme, port and host check in PageUri or ImageUri, every response
 * body goes through the size cap in ReadLimitedAsync, and every regex runs with a one-second
 * timeout.
 */
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LorroVel;

namespace QualeZo.Windows;

/// <summary>
/// Built through this primary constructor, the client does not own the HttpClient it is given, so
/// the caller must dispose it.
/// </summary>
public sealed class WebGameArtworkClient(HttpClient http, string? metadataRoot = null) : IDisposable
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    private readonly string? _root = metadataRoot;
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Serializes ImportAsync calls, so only one import per client runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);

    /// <summary>Owns its HTTP client; images go under metadataRoot (the default metadata folder when null).</summary>
    public WebGameArtworkClient(string? metadataRoot = null)
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, metadataRoot) => _ownsHttpClient = true;

    /// <summary>
    /// Disposes the HttpClient only when the parameterless constructor created it.
    /// </summary>
    public void Dispose() { _gate.Dispose(); if (_ownsHttpClient) http.Dispose(); }
    public async Task<IReadOnlyList<ArtworkPageChoice>> SearchAsync(string source, string query, CancellationToken ct)
    {
        if (!GameArtworkGalleryStore.WebSources.Contains(source) || query.Length is < 1 or > 2048) throw new ArgumentException("Vælg en billedkilde og skriv en spiltitel eller et sidelink.");
        // A query containing "://" is treated as a direct page link. It must pass PageUri, and its
        // single choice is titled with the first h1 text, or with the source name when the page
        // has no h1.
        if (query.Contains("://", StringComparison.Ordinal))
        {
            Uri page = PageUri(source, query);
            return [new((Matches(await ReadPageAsync(page, ct), "<h1\\b[^>]*>([\\s\\S]*?)</h1>").Select(m => Text(m.Groups[1].Value))).FirstOrDefault() ?? source, page.AbsoluteUri, "Den valgte side · " + source)];
        }
        // Plain titles have a stricter limit of 200 characters than the 2048 allowed for links.
        if (query.Length > 200) throw new ArgumentException("Spiltitlen er for lang.");
        string escaped = Uri.EscapeDataString(query);
        // The title is percent-escaped before it is appended, so "Half-Life 2" is sent as
        // "Half-Life%202".
        string address = source switch { "LaunchBox" => "https://gamesdb.launchbox-app.com/games/results?id=" + escaped, "TheGamesDB" => "https://thegamesdb.net/search.php?name=" + escaped, "MobyGames" => "https://www.mobygames.com/search/?q=" + escaped, _ => throw new ArgumentException("Ukendt kilde.") };
        string html = await ReadPageAsync(new Uri(address), ct);
        // True sorts above false in descending order, so exact title-key matches come first, then
        // results whose detail mentions Windows or PC. OrderBy is stable, so the page's own order
        // is kept inside each group.
        return ParsePages(source, html).OrderByDescending(result => GameTitleMatch.Key(result.Title) == GameTitleMatch.Key(query)).ThenByDescending(result => Regex.IsMatch(result.Detail, @"\b(?:Windows|PC)\b", RegexOptions.IgnoreCase, RegexTimeout)).ToArray();
    }

    /// <summary>
    /// Scans every anchor in the HTML. The title comes from the first non-empty heading or
    /// paragraph, else the first non-blank img alt, else the anchor's whole text, and anchors whose
    /// title is empty are skipped.
    /// </summary>
    public static IReadOnlyList<ArtworkPageChoice> ParsePages(string source, string html)
    {
        string root = source switch { "LaunchBox" => "https://gamesdb.launchbox-app.com/", "TheGamesDB" => "https://thegamesdb.net/", "MobyGames" => "https://www.mobygames.com/", _ => throw new ArgumentException("Unknown source.") };
        List<ArtworkPageChoice> results = [];
        foreach (Match anchor in Matches(html, "<a\\b([^>]*)>([\\s\\S]*?)</a>"))
        {
            // Relative hrefs are resolved against the source's root. A missing href gives an empty
            // string, which resolves to the root itself and is then rejected by PageUri.
            if (!Uri.TryCreate(new Uri(root), Attribute(anchor.Groups[1].Value, "href"), out Uri? page)) continue;
            try { page = PageUri(source, page.AbsoluteUri); } catch (ArgumentException) { continue; }
            string body = anchor.Groups[2].Value;
            string title = Matches(body, "<(?:h[1-6]|p)\\b[^>]*>([\\s\\S]*?)</(?:h[1-6]|p)>").Select(match => Text(match.Groups[1].Value)).FirstOrDefault(value => value.Length > 0) ?? Matches(body, "<img\\b[^>]*>").Select(match => Attribute(match.Value, "alt")).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? Text(body);
            if (title.Length == 0) continue;
            // Joins up to three paragraph texts that are under 100 characters and differ from the
            // title. Three such texts plus separators can exceed 220, which is why the next lines
            // truncate.
            string detail = string.Join(" · ", Matches(body, "<p\\b[^>]*>([\\s\\S]*?)</p>").Select(match => Text(match.Groups[1].Value)).Where(value => value.Length > 0 && value.Length < 100 && value != title).Take(3));
            if (detail.Length == 0) detail = source;
            results.Add(new(title, page.AbsoluteUri, detail.Length > 220 ? detail[..220] + "…" : detail));
        }
        // When page URLs repeat, the first result is kept, and at most 20 results are returned.
        return results.DistinctBy(result => result.PageUrl).Take(20).ToArray();
    }

    public async Task<IReadOnlyList<GameArtworkCandidate>> ImportAsync(Game game, string source, string pageUrl, CancellationToken ct)
    {
        Uri page = PageUri(source, pageUrl);
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(ct);
        try
        {
            List<(string Url, string Label)> links = ParseImages(source, await ReadPageAsync(page, ct)).Take(24).ToList();
            using SemaphoreSlim downloads = new(2);
            // All downloads start at once, but the local semaphore lets at most two run.
            // Task.WhenAll keeps link order, and OfType drops the nulls from rejected or failed
            // images.
            GameArtworkCandidate[] candidates = [.. (await Task.WhenAll(links.Select(async link => { await downloads.WaitAsync(ct); try { return await DownloadAsync(game.Id, source, page.AbsoluteUri, link.Url, link.Label, ct); } finally { downloads.Release(); } }))).OfType<GameArtworkCandidate>()];
            // When nothing usable was downloaded, SaveWeb is not called and the error reaches the
            // caller.
            if (candidates.Length == 0) throw new InvalidOperationException("Siden gav ingen brugbare billeder. Prøv en anden spilside eller en anden kilde.");
            GameArtworkGalleryStore.SaveWeb(game.Id, new WebArtworkGallery(source, page.AbsoluteUri, candidates), _root);
            return candidates;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Accepts only absolute https URLs on the default port with no user info, then a per-source
    /// host and path pattern. For example, "/game.php?id=123" passes, but "?id=123&amp;x=1" is
    /// rejected because the query must be exactly id.
    /// </summary>
    public static Uri PageUri(string source, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length != 0) throw new ArgumentException("Brug et HTTPS-link til en spilside hos den valgte kilde.");
        bool valid = source switch { "LaunchBox" => uri.Host == "gamesdb.launchbox-app.com" && Regex.IsMatch(uri.AbsolutePath, "^/games/(?:details|images)/\\d+(?:-[a-z0-9-]+)?/?$", RegexOptions.IgnoreCase, RegexTimeout), "TheGamesDB" => uri.Host == "thegamesdb.net" && uri.AbsolutePath == "/game.php" && Regex.IsMatch(uri.Query, "^\\?id=\\d+$", RegexOptions.None, RegexTimeout), "MobyGames" => uri.Host == "www.mobygames.com" && Regex.IsMatch(uri.AbsolutePath, "^/game/\\d+/[a-z0-9-]+/(?:promo/(?:group-\\d+/image-\\d+/)?)?$", RegexOptions.IgnoreCase, RegexTimeout), _ => false };
        if (!valid) throw new ArgumentException("Linket skal pege på en spil- eller billedside hos " + source + ".");
        return uri;
    }

    public static IReadOnlyList<(string Url, string Label)> ParseImages(string source, string html)
    {
        List<(string, string)> links = [];
        // For LaunchBox, first reads the embedded __NUXT_DATA__ JSON, a flat array in which values
        // may be indexes of other entries.
        if (source == "LaunchBox" && Matches(html, "<script\\b[^>]*id=[\"']__NUXT_DATA__[\"'][^>]*>([\\s\\S]*?)</script>").FirstOrDefault() is { } data)
        {
            using JsonDocument graph = JsonDocument.Parse(data.Groups[1].Value);
            JsonElement entries = graph.RootElement;
            // A number that is a valid index is replaced by the entry at that index. For example,
            // 5 with entries[5] = "abc.png" yields "abc.png". Anything that is not a string yields
            // "".
            string Resolve(JsonElement value)
            {
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int index) && index >= 0 && index < entries.GetArrayLength()) value = entries[index];
                return value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            }
            if (entries.ValueKind == JsonValueKind.Array) foreach (JsonElement item in entries.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("fullGameImageFileName", out JsonElement fileValue))
                {
                    string file = Resolve(fileValue);
                    // File names must be hex-and-dash names with an image extension. The "r2_"
                    // prefix selects the second image host.
                    if (Regex.IsMatch(file, "^(?:r2_)?[a-f0-9-]+\\.(?:jpg|jpeg|png|webp)$", RegexOptions.IgnoreCase, RegexTimeout))
                        links.Add(((file.StartsWith("r2_", StringComparison.Ordinal) ? "https://gamesdb-images.launchbox.gg/" : "https://images.launchbox-app.com/") + file, item.TryGetProperty("imageTypeName", out JsonElement type) ? Resolve(type) : "Billede"));
                }
            }
            // JSON links are returned only when some were found. Otherwise the list is still empty
            // and the tag scan below runs.
            if (links.Count > 0) return links.DistinctBy(item => item.Item1).ToArray();
        }
        // TheGamesDB images are taken from link hrefs with data-caption labels, and the other
        // sources use img src with alt labels. Relative addresses fail ImageUri because it
        // requires an absolute URL.
        string pattern = source == "TheGamesDB" ? "<a\\b[^>]*>" : "<img\\b[^>]*>";
        foreach (Match tag in Matches(html, pattern))
        {
            string url = Attribute(tag.Value, source == "TheGamesDB" ? "href" : "src");
            if (ImageUri(source, url, out Uri? uri)) links.Add((uri!.AbsoluteUri, Attribute(tag.Value, source == "TheGamesDB" ? "data-caption" : "alt") is var label && !string.IsNullOrWhiteSpace(label) ? label : "Billede"));
        }
        return links.DistinctBy(item => item.Item1).ToArray();
    }

    /// <summary>
    /// Uses the same scheme, port and user-info rules as PageUri, plus a per-source image host,
    /// with a required path prefix for two of the sources.
    /// </summary>
    private static bool ImageUri(string source, string url, out Uri? uri)
    {
        uri = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length != 0) return false;
        return source switch { "LaunchBox" => uri.Host is "images.launchbox-app.com" or "gamesdb-images.launchbox.gg", "TheGamesDB" => uri.Host == "cdn.thegamesdb.net" && uri.AbsolutePath.StartsWith("/images/original/", StringComparison.Ordinal), "MobyGames" => uri.Host == "cdn.mobygames.com" && uri.AbsolutePath.StartsWith("/promos/", StringComparison.Ordinal), _ => false };
    }

    /// <summary>
    /// Headers are read first so that the body can go through the 2,000,000-byte cap. The body is
    /// decoded as UTF-8 whatever charset the response declares.
    /// </summary>
    private async Task<string> ReadPageAsync(Uri uri, CancellationToken ct)
    {
        using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        // 401 and 403 responses become a user-facing message before EnsureSuccessStatusCode turns
        // other failures into HttpRequestException.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new InvalidOperationException("Kilden tillader ikke billedhentning lige nu. Brug en anden kilde eller vælg en billedfil.");
        response.EnsureSuccessStatusCode();
        return Encoding.UTF8.GetString(await ReadLimitedAsync(response.Content, 2_000_000, ct));
    }

    /// <summary>
    /// HTTP, I/O, decode and size failures return null, so one bad image does not fail the whole
    /// import. The finally block removes the temporary file in every case.
    /// </summary>
    private async Task<GameArtworkCandidate?> DownloadAsync(string gameId, string source, string page, string url, string label, CancellationToken ct)
    {
        // Image from System.Drawing is only supported on Windows. This exception is not in the
        // catch list, so it propagates out of ImportAsync.
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1)) throw new PlatformNotSupportedException();
        if (!ImageUri(source, url, out Uri? uri)) return null;
        // The id is the first 24 hex characters of the URL's SHA-256 hash, so the same URL always
        // maps to the same file and a re-import overwrites it.
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..24];
        string path = Path.Combine(GameArtworkGalleryStore.DirectoryPath(gameId, _root), id + ".img");
        // A per-call unique temporary name keeps concurrent downloads of one URL from sharing a
        // temporary file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            byte[] data = await ReadLimitedAsync(response.Content, 25_000_000, ct);
            using MemoryStream stream = new(data);
            using Image image = Image.FromStream(stream, false, true);
            // Rejects images smaller than 256×128 or larger than 48 million pixels. The long
            // multiplication avoids int overflow, and 8000×6000 passes exactly.
            if (image.Width < 256 || image.Height < 128 || (long)image.Width * image.Height > 48_000_000) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(temporary, data, ct);
            File.Move(temporary, path, true);
            return new GameArtworkCandidate(id, path, image.Width, image.Height, source, label, page);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or ArgumentException or OutOfMemoryException or ExternalException) { return null; }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static async Task<byte[]> ReadLimitedAsync(HttpContent content, int limit, CancellationToken ct)
    {
        // A declared length over the limit fails before any body is read. A missing length
        // compares false, so the check is skipped.
        if (content.Headers.ContentLength > limit) throw new InvalidDataException("Kildens svar er for stort.");
        await using Stream input = await content.ReadAsStreamAsync(ct);
        using MemoryStream output = new();
        byte[] buffer = new byte[81920];
        for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
        {
            // Counts the bytes actually received, since the header can be absent. With a limit of
            // 2,000,000 and 1,990,000 bytes read, a further 81,920-byte chunk throws.
            if (output.Length + read > limit) throw new InvalidDataException("Kildens svar er for stort.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Case-insensitive, and a match that exceeds the one-second timeout throws
    /// RegexMatchTimeoutException.
    /// </summary>
    private static IEnumerable<Match> Matches(string text, string pattern) => Regex.Matches(text, pattern, RegexOptions.IgnoreCase, RegexTimeout);
    private static string Attribute(string tag, string name)
    {
        // Finds only quoted values, and the name must follow the start or whitespace, so asking
        // for "src" does not match "data-src". A missing attribute gives an empty string.
        Match match = Regex.Match(tag, "(?:^|\\s)" + name + "\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase, RegexTimeout);
        return WebUtility.HtmlDecode(match.Groups[1].Value);
    }
    /// <summary>
    /// Replaces tags with spaces, then decodes entities, collapses whitespace and trims. For
    /// example, "&lt;b&gt;Doom&lt;/b&gt;&amp;amp; II" becomes "Doom &amp; II".
    /// </summary>
    private static string Text(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ", RegexOptions.None, RegexTimeout)), "\\s+", " ", RegexOptions.None, RegexTimeout).Trim();
}
