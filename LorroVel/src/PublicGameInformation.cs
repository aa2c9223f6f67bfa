/*
 * Gathers public metadata for one game from several web sources and hands the pieces to a catalog
 * for merging. EnrichAsync starts from a contribution for the store entry and adds any catalog
 * LaunchBox match. It then queries Wikipedia with Wikidata, Steam and Metacritic, plus TheGamesDB
 * and MobyGames when the key function gives a non-blank key, appending each result to one list in
 * that order before saving it. IDs learned earlier, such as a Steam app ID from Wikidata, steer
 * later lookups. Every download goes through a size-capped reader, and recoverable provider errors
 * are reported through optional callbacks rather than aborting the run.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroVel;

/// Fetches public game metadata, using keyed providers only when a key is configured,
/// and merges it in a fixed source order.
public sealed partial class PublicGameInformation
{
    private readonly HttpClient http;
    private readonly MetadataCatalog catalog;
    /// <summary>
    /// Maps a provider name such as "TheGamesDB" to its key; a null, empty or whitespace result
    /// makes EnrichAsync skip that provider.
    /// </summary>
    private readonly Func<string, string> key;
    /// <summary>
    /// Both callbacks receive the provider name. Success fires when a lookup finishes without
    /// throwing, even if it found nothing. Failure fires when one of the filtered exceptions is
    /// caught.
    /// </summary>
    private readonly Action<string>? failure;
    private readonly Action<string>? success;
    /// <summary>
    /// Passed as the last argument of the contribution EnrichAsync builds from the store entry when
    /// no seed is given.
    /// </summary>
    public const int Revision = 2;

    public PublicGameInformation(HttpClient http, MetadataCatalog catalog, Func<string, string> key,
        Action<string>? failure = null, Action<string>? success = null)
    {
        this.http = http;
        this.catalog = catalog;
        this.key = key;
        this.failure = failure;
        this.success = success;
    }

    /// <summary>
    /// Returns only what was found for the selected title, in the order LaunchBox, Wikipedia,
    /// Metacritic, without saving anything. A failed provider is simply left out, and Wikipedia
    /// gets no known URL, so it searches by title alone.
    /// </summary>
    public async Task<IReadOnlyList<MetadataContribution>> KeylessSupplementAsync(
        MetadataContribution selected, CancellationToken ct)
    {
        var parts = new List<MetadataContribution>();
        if (catalog.MatchProvider("LaunchBox", selected.Title) is { } launch) parts.Add(launch);
        await Run("Wikipedia", () => WikipediaAsync(selected.Title, null, ct));
        await Run("Metacritic", () => MetacriticAsync(selected.Title, selected.MetacriticUrl, ct));
        return parts;
        async Task Run(string provider, Func<Task<MetadataContribution?>> action)
        {
            // Exceptions are swallowed only if they are one of the listed types and ct is not
            // cancelled; after cancellation every exception propagates to the caller.
            try { if (await action() is { } part) parts.Add(part); success?.Invoke(provider); }
            catch (Exception ex) when (ex is HttpRequestException or JsonException
                or InvalidDataException or InvalidOperationException or KeyNotFoundException or TaskCanceledException && !ct.IsCancellationRequested)
            { failure?.Invoke(provider); }
        }
    }

    /// <summary>
    /// The title prefers the entry's canonical title. A caller-supplied seed replaces the
    /// contribution built from the store entry as the first element of the list.
    /// </summary>
    public async Task<GameInformation> EnrichAsync(StoreEntry entry, CancellationToken ct,
        MetadataContribution? seed = null)
    {
        var title = entry.CanonicalTitle ?? StorePresentation.Title(entry);
        var parts = new List<MetadataContribution>
        {
            seed ?? new MetadataContribution("FitGirl", entry.Id.ToString(), title,
                entry.Description, null, entry.Genres, null, null, [entry.Title], null, null, null,
                null, entry.CoverUrl, null, entry.Url, null, null, null, null, Revision)
        };
        if (catalog.MatchProvider("LaunchBox", title) is { } launch) parts.Add(launch);
        var failed = false;
        // Builds the ID map from the contributions so far, then from the catalog's cached IDs for
        // this post. Grouping keeps the first value per key, so a key present in both keeps the
        // contribution's value. Only WikipediaUrl is read before Wikipedia runs.
        var refs = parts.SelectMany(p => p.ExternalIds ?? [])
            .Concat(catalog.ForPost(entry.Id)?.ExternalIds ?? [])
            .GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Value);
        await Run("Wikipedia", () => WikipediaAsync(title,
            refs.GetValueOrDefault("WikipediaUrl"), ct));
        // TryAdd lets IDs from later contributions, such as Wikipedia's Wikidata claims, fill only
        // keys still missing, so a Steam ID already known from the seed or cache is kept.
        foreach (var part in parts)
            foreach (var pair in part.ExternalIds ?? []) refs.TryAdd(pair.Key, pair.Value);

        // Wikidata's Steam claim is the preferred link. Old cached posts (and fuzzy Wikipedia
        // articles) can still carry no ID or the wrong one, so a direct Steam Store search fills
        // only that gap and an exact result leads the standard LaunchBox/Metacritic passes.
        if (refs.TryGetValue("Steam", out var steam) && long.TryParse(steam, out _))
            await Run("Steam", () => SteamAsync(steam, ct));
        else await Run("Steam", () => SteamSearchAsync(title, ct));

        // When either Steam pass produced a contribution, its store title drives a second
        // LaunchBox lookup if the first found none, and it is preferred as the Metacritic search
        // title.
        var official = parts.FirstOrDefault(p => p.Provider == "Steam");
        if (official != null && !parts.Any(p => p.Provider == "LaunchBox")
            && catalog.MatchProvider("LaunchBox", official.Title) is { } launchBoxBySteamTitle) parts.Add(launchBoxBySteamTitle);
        // The URL hint is the first non-null MetacriticUrl in list order, so seed and LaunchBox
        // hints come before one Wikipedia built from a Wikidata slug.
        await Run("Metacritic", () => MetacriticAsync(official?.Title ?? title,
            parts.Select(p => p.MetacriticUrl).FirstOrDefault(u => u != null), ct));
        if (!string.IsNullOrWhiteSpace(key("TheGamesDB"))) await Run("TheGamesDB", () => TheGamesDbAsync(title, ct));
        if (!string.IsNullOrWhiteSpace(key("MobyGames"))) await Run("MobyGames", () => MobyAsync(title, ct));
        // Parts go to the catalog in the order they were appended.
        var merged = catalog.Save(entry.Id, title, parts, checkedSources: true);
        // Any caught provider failure, or a merged result missing its description, developers,
        // publishers or release date, schedules another attempt in one hour.
        if (failed || merged.Description.Length == 0 || merged.Developers.Length == 0
            || merged.Publishers.Length == 0 || merged.Released == null)
            catalog.RetryAfter(entry.Id, TimeSpan.FromHours(1));
        return merged;
        async Task Run(string name, Func<Task<MetadataContribution?>> action)
        {
            // Same filter as the keyless pass, but a caught failure also sets failed, which
            // triggers the retry below.
            try { if (await action() is { } part) parts.Add(part); success?.Invoke(name); }
            catch (Exception ex) when (ex is HttpRequestException or JsonException
                or InvalidDataException or InvalidOperationException or KeyNotFoundException or TaskCanceledException && !ct.IsCancellationRequested)
            { failed = true; failure?.Invoke(name); }
        }
    }

    /// <summary>
    /// Reads a JSON body under a 4,000,000-byte cap. The cap is checked against any declared
    /// Content-Length and again while streaming. Example: with 3,990,000 bytes buffered, a
    /// 20,000-byte chunk would reach 4,010,000, so the read throws before writing it. The caller
    /// disposes the returned document.
    /// </summary>
    async Task<JsonDocument> JsonAsync(string url, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status becomes HttpRequestException carrying the status code, which Run
        // reports as a provider failure.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Metadata provider is unavailable.",
            null, response.StatusCode);
        // With no Content-Length header the lifted comparison is false, leaving only the loop's
        // running count.
        if (response.Content.Headers.ContentLength > 4_000_000)
            throw new InvalidDataException("Metadata response is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        for (var n = await stream.ReadAsync(buffer, ct); n > 0; n = await stream.ReadAsync(buffer, ct))
        {
            if (memory.Length + n > 4_000_000) throw new InvalidDataException("Metadata response is too large.");
            memory.Write(buffer, 0, n);
        }
        return JsonDocument.Parse(memory.ToArray());
    }

    /// <summary>
    /// Gives the property only when it is a JSON string; numbers, nulls and missing properties all
    /// give null.
    /// </summary>
    static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Null unless the property is a number that fits in Int32. A missing id therefore makes a
    /// later .Value throw InvalidOperationException, which Run counts as a provider failure.
    /// </summary>
    static int? Number(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// Line-ending tags become newlines, entities are decoded, then all remaining tags are stripped
    /// and the text is trimmed and cut to 12,000 characters. Null input gives an empty string.
    /// </summary>
    static string Plain(string? html)
    {
        var text = WebUtility.HtmlDecode(Regex.Replace(html ?? "",
            "<br\\s*/?>|</p>|</li>", "\n", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)));
        text = Regex.Replace(text, "<[^>]*>", "", RegexOptions.None, TimeSpan.FromSeconds(2)).Trim();
        return text.Length > 12000 ? text[..12000] : text;
    }

    /// <summary>
    /// Collects the string name of each array element, drops elements without one and keeps at most
    /// 30. A missing or non-array property gives an empty array.
    /// </summary>
    static string[] Names(JsonElement item, string name) =>
        item.TryGetProperty(name, out var values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray().Select(v => Text(v, "name")).OfType<string>().Take(30).ToArray()
            : [];

    /// <summary>
    /// Parses with the invariant culture and rejects years before 1970, so "1969-12-31" gives null
    /// just as unparseable text does.
    /// </summary>
    static DateOnly? Date(string? value) =>
        DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            && date.Year >= 1970 ? date : null;

    /// <summary>
    /// Only a positive Int32 app ID leads to a request; any other ID returns null.
    /// </summary>
    async Task<MetadataContribution?> SteamAsync(string id, CancellationToken ct) =>
        int.TryParse(id, out var app) && app > 0
            ? (await new SteamGameMetadata(http).DetailsAsync(app, ct))?.Information : null;

    async Task<MetadataContribution?> WikipediaAsync(string title, string? knownUrl, CancellationToken ct)
    {
        // A known en.wikipedia.org /wiki/ URL becomes its unescaped article name by dropping the
        // six-character prefix; otherwise the broadened title is searched.
        var search = knownUrl != null && Uri.TryCreate(knownUrl, UriKind.Absolute, out var uri)
            && uri.Host == "en.wikipedia.org" && uri.AbsolutePath.StartsWith("/wiki/", StringComparison.Ordinal)
            ? Uri.UnescapeDataString(uri.AbsolutePath[6..])
            : GameTitleMatch.Broaden(title);
        // With no known URL, one request asks for both the title and the title plus " (video
        // game)", joined by '|'.
        using var json = await JsonAsync("https://en.wikipedia.org/w/api.php?action=query&format=json" +
            "&redirects=1&prop=extracts|pageprops&explaintext=1&exintro=1&titles=" +
            Uri.EscapeDataString(search + (knownUrl == null ? "|" + search + " (video game)" : "")), ct);
        if (!json.RootElement.TryGetProperty("query", out var query) || !query.TryGetProperty("pages", out var pages))
            return null;
        // A candidate needs a positive page ID, page props without a disambiguation marker, and an
        // intro mentioning "video game". The exact-title check applies only when knownUrl is null.
        var candidates = pages.EnumerateObject().Select(p => p.Value)
            .Where(p => Number(p, "pageid") is > 0 && p.TryGetProperty("pageprops", out var props)
                && !props.TryGetProperty("disambiguation", out _)
                && (knownUrl != null || GameInformationMerge.Exact(title, Text(p, "title") ?? "", null))
                && (Text(p, "extract") ?? "").Contains("video game", StringComparison.OrdinalIgnoreCase)).ToArray();
        // If both queried titles pass the filter, the result is null rather than a guess.
        if (candidates.Length != 1) return null;
        var page = candidates[0];
        var article = Text(page, "title")!;
        var refs = new Dictionary<string, string>();
        var developers = Array.Empty<string>();
        var publishers = Array.Empty<string>();
        DateOnly? released = null;
        string? metacriticUrl = null;
        // The filter above already required pageprops, so GetProperty finds it.
        var entityId = Text(page.GetProperty("pageprops"), "wikibase_item");
        // The item ID must be Q followed by digits before it is placed in a URL.
        if (entityId != null && Regex.IsMatch(entityId, "^Q[0-9]+$"))
        {
            refs["Wikidata"] = entityId;
            using var entityJson = await JsonAsync("https://www.wikidata.org/wiki/Special:EntityData/" + entityId + ".json", ct);
            // A missing entity or claims object makes GetProperty throw KeyNotFoundException,
            // which fails the whole Wikipedia pass through Run.
            var entities = entityJson.RootElement.GetProperty("entities");
            var entity = entities.GetProperty(entityId);
            var claims = entity.GetProperty("claims");
            // The first non-empty string value of each paired claim becomes that provider's
            // external ID.
            foreach (var (property, provider) in new[] { ("P1733", "Steam"), ("P12054", "Metacritic"), ("P11688", "MobyGames") })
            {
                var value = Claims(property).Where(v => v.ValueKind == JsonValueKind.String)
                    .Select(v => v.GetString()).FirstOrDefault();
                if (value is { Length: > 0 }) refs[provider] = value;
            }
            // A slug builds a URL only if it is lowercase letters, digits and hyphens.
            if (refs.TryGetValue("Metacritic", out var slug) && Regex.IsMatch(slug, "^[a-z0-9-]+$"))
                metacriticUrl = "https://www.metacritic.com/game/" + slug + "/";
            // The plus sign is trimmed and the first ten characters parsed, so
            // "+1998-11-19T00:00:00Z" yields 1998-11-19. The earliest parsed date is kept.
            var dates = Claims("P577").Select(v => Text(v, "time")).OfType<string>()
                .Select(v => Date(v.TrimStart('+')[..Math.Min(10, v.TrimStart('+').Length)])).OfType<DateOnly>().ToArray();
            if (dates.Length > 0) released = dates.Min();
            // Up to 20 IDs are taken from each claim list, and their deduplicated union is
            // labelled in one request.
            var developerIds = Claims("P178").Select(v => Text(v, "id")).OfType<string>().Take(20).ToArray();
            var publisherIds = Claims("P123").Select(v => Text(v, "id")).OfType<string>().Take(20).ToArray();
            var needed = developerIds.Concat(publisherIds).Distinct().ToArray();
            if (needed.Length > 0)
            {
                using var labels = await JsonAsync("https://www.wikidata.org/w/api.php?action=wbgetentities&format=json&props=labels" +
                    "&languages=en&ids=" + string.Join('|', needed), ct);
                // Returns null when an entity or its English label is absent, so such developers
                // or publishers drop out.
                string? Label(string id)
                {
                    return labels.RootElement.GetProperty("entities").TryGetProperty(id, out var item) && item.TryGetProperty("labels", out var all)
                        && all.TryGetProperty("en", out var label) ? Text(label, "value") : null;
                }
                developers = developerIds.Select(Label).OfType<string>().ToArray();
                publishers = publisherIds.Select(Label).OfType<string>().ToArray();
            }

            // Yields each claim's mainsnak value, skipping snaks with no datavalue. An absent
            // property yields nothing.
            IEnumerable<JsonElement> Claims(string property)
            {
                if (!claims.TryGetProperty(property, out var values)) return [];
                return values.EnumerateArray().Select(v => v.GetProperty("mainsnak"))
                    .Where(v => v.TryGetProperty("datavalue", out _)).Select(v => v.GetProperty("datavalue").GetProperty("value"));
            }
        }
        // The title drops a trailing " (video game)", and the URL is built from the article name
        // with spaces turned into underscores and escaped.
        return new MetadataContribution("Wikipedia", Number(page, "pageid")!.Value.ToString(),
            Regex.Replace(article, "\\s*\\(video game\\)$", "", RegexOptions.IgnoreCase),
            Plain(Text(page, "extract")), released, Developers: developers, Publishers: publishers,
            ExternalIds: refs, MetacriticUrl: metacriticUrl,
            Url: "https://en.wikipedia.org/wiki/" + Uri.EscapeDataString(article.Replace(' ', '_')),
            License: "CC BY-SA 4.0");
    }

    /// <summary>
    /// The platform 1 filter is sent in the query and checked again on each result, and only a
    /// single exact-title match is accepted. A response without data or games returns null.
    /// </summary>
    async Task<MetadataContribution?> TheGamesDbAsync(string title, CancellationToken ct)
    {
        using var json = await JsonAsync("https://api.thegamesdb.net/v1/Games/ByGameName?apikey=" +
            Uri.EscapeDataString(key("TheGamesDB")!) + "&name=" + Uri.EscapeDataString(GameTitleMatch.Broaden(title)) +
            "&fields=overview,publishers,developers,genres&filter%5Bplatform%5D=1", ct);
        if (!json.RootElement.TryGetProperty("data", out var data) || !data.TryGetProperty("games", out var games)) return null;
        var candidates = games.EnumerateArray().Where(v => Number(v, "platform") == 1
            && GameInformationMerge.Exact(title, Text(v, "game_title") ?? "", null)).ToArray();
        if (candidates.Length != 1) return null;
        var game = candidates[0];
        var id = Number(game, "id")!.Value;
        return new MetadataContribution("TheGamesDB", id.ToString(), Text(game, "game_title"),
            Plain(Text(game, "overview")), Date(Text(game, "release_date")),
            Url: "https://thegamesdb.net/game.php?id=" + id);
    }

    /// <summary>
    /// A response without games throws KeyNotFoundException, which Run reports as failure. Only one
    /// exact-title match among up to 20 results is accepted.
    /// </summary>
    async Task<MetadataContribution?> MobyAsync(string title, CancellationToken ct)
    {
        using var json = await JsonAsync("https://api.mobygames.com/v1/games?api_key=" + Uri.EscapeDataString(key("MobyGames")!) +
            "&title=" + Uri.EscapeDataString(GameTitleMatch.Broaden(title)) + "&platform=3&format=normal&limit=20", ct);
        var games = json.RootElement.GetProperty("games").EnumerateArray()
            .Where(v => GameInformationMerge.Exact(title, Text(v, "title") ?? "", null)).ToArray();
        if (games.Length != 1) return null;
        var game = games[0];
        var id = Number(game, "game_id")!.Value;
        // The date comes from the first platform 3 entry with a parsable date. default(DateOnly)
        // marks that none was found and is turned back into null below.
        var released = game.TryGetProperty("platforms", out var platforms)
            ? platforms.EnumerateArray().Where(v => Number(v, "platform_id") == 3)
                .Select(v => Date(Text(v, "first_release_date"))).OfType<DateOnly>().FirstOrDefault()
            : default(DateOnly);
        return new MetadataContribution("MobyGames", id.ToString(), Text(game, "title"),
            Plain(Text(game, "description")), released == default ? null : released,
            Url: "https://www.mobygames.com/game/" + id + "/", License: "Data by MobyGames.com");
    }

    async Task<MetadataContribution?> SteamSearchAsync(string title, CancellationToken ct)
    {
        // Runs of characters that are neither letters nor digits collapse to single spaces, so "X:
        // Y-Z" becomes "X Y Z". Queries shorter than 2 or longer than 160 characters are skipped.
        var query = Regex.Replace(GameTitleMatch.Broaden(title), @"[^\p{L}\p{N}]+", " ").Trim();
        if (query.Length is < 2 or > 160) return null;
        var candidates = (await new SteamGameMetadata(http).SearchAsync(query, 1, ct))
            .Where(v => GameInformationMerge.Exact(title, v.Title, null)).ToArray();
        // Full details are fetched only when exactly one search result matches the title exactly.
        return candidates is { Length: 1 } ? await SteamAsync(candidates[0].Id.ToString(), ct) : null;
    }

    /// <summary>
    /// Uses the same capped streaming read as JsonAsync, but fails through EnsureSuccessStatusCode
    /// and decodes the bytes as UTF-8 whatever charset the response declares.
    /// </summary>
    async Task<string> PageAsync(string url, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > 4_000_000)
            throw new InvalidDataException("Public page is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        for (var n = await stream.ReadAsync(buffer, ct); n > 0; n = await stream.ReadAsync(buffer, ct))
        {
            if (memory.Length + n > 4_000_000) throw new InvalidDataException("Public page is too large.");
            memory.Write(buffer, 0, n);
        }
        return Encoding.UTF8.GetString(memory.ToArray());
    }
}
