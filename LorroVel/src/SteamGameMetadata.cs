/*
 * Searches the Steam store and turns one app's details into a metadata contribution plus a list of
 * artwork URLs. Both public methods fetch through JsonAsync, which caps body size and JSON depth,
 * and read fields only through Text and Number, which give null for missing or wrongly typed
 * values. Image and video URLs survive only when SafeImage or SafeMedia accept them, and HTML
 * descriptions are flattened by Plain.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroVel;

public sealed record SteamMetadataDetails(
    MetadataContribution Information, string[] ArtworkUrls);

/// <summary>Optional game-metadata lookup against the Steam store API.</summary>
public sealed class SteamGameMetadata(HttpClient http)
{
    /// <summary>
    /// A trimmed query outside 2–160 characters or containing control characters, or a page outside
    /// 1–20, raises an ArgumentException.
    /// </summary>
    public async Task<IReadOnlyList<MetadataCandidate>> SearchAsync(
        string query, int page, CancellationToken ct)
    {
        query = query.Trim();
        if (query.Length is < 2 or > 160 || query.Any(char.IsControl) || page is < 1 or > 20)
            throw new ArgumentException("Skriv mellem 2 og 160 tegn i søgningen.");
        // The store search is fetched only once, so every page after the first is empty.
        if (page > 1) return [];
        using var doc = await JsonAsync(
            "https://store.steampowered.com/api/storesearch/?term="
            + Uri.EscapeDataString(query) + "&l=english&cc=dk", ct);
        if (!doc.RootElement.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Ugyldigt søgeresultat.");
        // Scans at most 200 items and keeps Windows apps with a positive 32-bit id and a 1–300
        // character name. It drops repeated ids, keeping the first, and returns the 20 most
        // relevant; ties keep API order because the sort is stable.
        return items.EnumerateArray().Take(200)
            .Where(v => Text(v, "type") == "app"
                && Number(v, "id") is > 0 and var id && Text(v, "name") is { Length: > 0 and <= 300 } name
                && v.TryGetProperty("platforms", out var p)
                && p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty("windows", out var windows)
                && windows.ValueKind == JsonValueKind.True)
            .Select(v => new MetadataCandidate(
                Number(v, "id")!.Value, Text(v, "name"), null, ["PC"], "Steam"))
            .DistinctBy(v => v.Id)
            .OrderByDescending(v => GameTitleMatch.Relevance(query, v))
            .Take(20)
            .ToArray();
    }

    public async Task<SteamMetadataDetails?> DetailsAsync(
        int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Ugyldigt Steam-valg.");
        using var doc = await JsonAsync("https://store.steampowered.com/api/appdetails?appids="
            + id + "&l=english&cc=dk", ct);
        // Any unexpected shape returns null rather than throwing: the response must be keyed by
        // the id, report success, describe a game and echo the same steam_appid.
        if (!doc.RootElement.TryGetProperty(id.ToString(CultureInfo.InvariantCulture),
                out var wrapper)
            || wrapper.ValueKind != JsonValueKind.Object
            || !wrapper.TryGetProperty("success", out var success)
            || success.ValueKind != JsonValueKind.True
            || !wrapper.TryGetProperty("data", out var item)
            || item.ValueKind != JsonValueKind.Object
            || Text(item, "type") != "game"
            || Number(item, "steam_appid") != id
            || Text(item, "name") is not { Length: > 0 and <= 300 } name)
            return null;
        var genres = item.TryGetProperty("genres", out var gs)
            && gs.ValueKind == JsonValueKind.Array
            ? gs.EnumerateArray().Select(v => Text(v, "description")).OfType<string>().Take(30).ToArray()
            : Array.Empty<string>();
        // A missing metacritic object leaves a default element, which Text and Number treat as
        // absent.
        var metacritic = item.TryGetProperty("metacritic", out var mc) ? mc : default;
        var shortText = Plain(Text(item, "short_description"));
        var detailed = Plain(Text(item, "detailed_description"));
        DateOnly? release = null;
        // A release date is kept only when it is not marked coming soon, parses in the invariant
        // culture, and falls between 1970 and today in UTC.
        if (item.TryGetProperty("release_date", out var rel)
            && rel.ValueKind == JsonValueKind.Object
            && (!rel.TryGetProperty("coming_soon", out var soon)
                || soon.ValueKind == JsonValueKind.False)
            && DateOnly.TryParse(Text(rel, "date"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed)
            && parsed.Year >= 1970 && parsed <= DateOnly.FromDateTime(DateTime.UtcNow))
            release = parsed;
        // Order matters: the header image is tried first for the cover, then the backgrounds, then
        // up to 16 screenshots.
        var candidates = new List<string?> {
            Text(item, "header_image"), Text(item, "background_raw"), Text(item, "background")
        };
        if (item.TryGetProperty("screenshots", out var shots) && shots.ValueKind == JsonValueKind.Array)
            candidates.AddRange(shots.EnumerateArray().Take(16)
                .Select(v => Text(v, "path_full")));
        string? movie = null;
        // Takes the first movie whose mp4 max URL passes SafeMedia, and skips movies without one.
        if (item.TryGetProperty("movies", out var movies) && movies.ValueKind == JsonValueKind.Array)
            movie = movies.EnumerateArray()
                .Where(v => v.ValueKind == JsonValueKind.Object && v.TryGetProperty("mp4", out _))
                .Select(v => Text(v.GetProperty("mp4"), "max"))
                .FirstOrDefault(SafeMedia);
        // The longer flattened description wins, with the detailed text chosen on a tie; the
        // Metacritic link is rewritten to https.
        var information = new MetadataContribution(
            "Steam", id.ToString(CultureInfo.InvariantCulture), name,
            detailed.Length >= shortText.Length ? detailed : shortText,
            release, [..genres],
            Names(item, "developers"), Names(item, "publishers"),
            Metacritic: Number(metacritic, "score"),
            MetacriticUrl: Text(metacritic, "url")?.Replace("http://", "https://"),
            ScorePlatform: "PC",
            CoverUrl: candidates.FirstOrDefault(SafeImage), TrailerUrl: movie,
            Url: "https://store.steampowered.com/app/" + id + "/",
            ShortDescription: shortText);
        // Keeps at most 8 distinct safe URLs in candidate order, so the first entry is the cover
        // whenever one was found.
        return new(information, candidates.Where(SafeImage).OfType<string>().Distinct().Take(8).ToArray());
    }

    public static bool SafeImage(string? url)
    {
        return SafeUri(url)?.Host is "cdn.cloudflare.steamstatic.com" or "cdn.akamai.steamstatic.com"
            or "shared.fastly.steamstatic.com" or "shared.akamai.steamstatic.com"
            or "steamcdn-a.akamaihd.net";
    }

    static bool SafeMedia(string? url) => SafeImage(url)
        || SafeUri(url)?.Host is "video.fastly.steamstatic.com" or "video.akamai.steamstatic.com";

    /// <summary>
    /// Accepts only absolute https URLs on the default port without user info, so SafeImage and
    /// SafeMedia need only compare hosts.
    /// </summary>
    static Uri? SafeUri(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && uri.UserInfo.Length == 0
            ? uri : null;
    static string? Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Non-integral or out-of-range numbers, such as 4.5, give null because TryGetInt32 fails.
    /// </summary>
    static int? Number(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var value) ? value : null;
    /// <summary>
    /// Line-ending tags become newlines before entities are decoded, and tags are stripped after
    /// decoding, so encoded markup such as &amp;lt;b&amp;gt; is also removed. The output is cut to
    /// 12,000 characters, and each regex times out after two seconds.
    /// </summary>
    static string Plain(string? html)
    {
        var text = WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<br\\s*/?>|</p>|</li>", "\n",
            RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)));
        text = Regex.Replace(text, "<[^>]*>", "", RegexOptions.None, TimeSpan.FromSeconds(2)).Trim();
        return text.Length <= 12000 ? text : text[..12000];
    }
    /// <summary>
    /// Throws on a non-success status, then enforces the 4,000,000-byte limit twice: early from
    /// Content-Length when it is present, and again while copying, because the header may be
    /// missing.
    /// </summary>
    async Task<JsonDocument> JsonAsync(string url, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > 4_000_000)
            throw new InvalidDataException("Metadata response is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[81_920];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (memory.Length + read > 4_000_000) throw new InvalidDataException(
                "Metadata response is too large.");
            memory.Write(buffer, 0, read);
        }
        return JsonDocument.Parse(memory.ToArray(), new JsonDocumentOptions {
            MaxDepth = 32
        });
    }
    /// <summary>
    /// Keeps only string entries, at most 30; a missing or non-array property gives an empty array.
    /// </summary>
    static string[] Names(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            return [];
        return value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String)
            .Select(v => v.GetString()!)
            .Take(30).ToArray();
    }
}
