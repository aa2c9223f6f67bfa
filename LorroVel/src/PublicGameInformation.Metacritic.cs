using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroVel;

public sealed partial class PublicGameInformation
{
    /// <summary>
    /// Site root of the Metacritic game pages. Only the slug of a known review link is taken; the
    /// page itself is always fetched under this root.
    /// </summary>
    public Uri MetacriticRoot { get; init; } = new("https://www.metacritic.com/");

    /// <summary>
    /// Reads the Metacritic page of a game: the slug of a known review link (Wikidata P12054)
    /// wins, otherwise one is derived from the title and the page must then name the same game.
    /// The structured data (JSON-LD) of the page gives score, platform, dates, companies, genres
    /// and up to ten critic reviews. An unknown page gives null.
    /// </summary>
    async Task<MetadataContribution?> MetacriticAsync(string title, string? knownUrl, CancellationToken ct)
    {
        var known = MetacriticSlug(knownUrl);
        var slug = known ?? DerivedSlug(title);
        if (slug is null) return null;
        var url = new Uri(MetacriticRoot, "game/" + slug + "/").AbsoluteUri;
        string html;
        try { html = await PageAsync(url, ct); }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) { return null; }
        var game = Regex.Matches(html, "<script\\b[^>]*\\btype\\s*=\\s*[\"']application/ld\\+json[\"'][^>]*>(.*?)</script>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(2))
            .Select(m => LinkedData(m.Groups[1].Value)).OfType<JsonElement>()
            .SelectMany(Nodes).FirstOrDefault(n => Types(n).Contains("VideoGame"));
        if (game.ValueKind != JsonValueKind.Object || Text(game, "name") is not { Length: > 0 and <= 300 } name) return null;
        // A guessed slug can land on another game with a similar name; only a known link is
        // trusted without the exact-title check.
        if (known is null && !GameInformationMerge.Exact(title, WebUtility.HtmlDecode(name), null)) return null;
        var platforms = Values(game, "gamePlatform").Select(v => v.Trim()).Where(v => v.Length is > 0 and <= 100).ToArray();
        var platform = platforms.FirstOrDefault(p => p.Equals("PC", StringComparison.OrdinalIgnoreCase)) is not null ? "PC" : platforms.FirstOrDefault();
        var score = game.TryGetProperty("aggregateRating", out var rating) ? Score(rating) : null;
        var reviews = game.TryGetProperty("review", out var list)
            ? (list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().ToArray() : [list]).Select(Review).OfType<CriticReview>().Take(10).ToArray()
            : [];
        return new MetadataContribution("Metacritic", slug, WebUtility.HtmlDecode(name),
            Description: Plain(Text(game, "description")),
            Released: Date(Text(game, "datePublished") is { Length: >= 10 } published ? published[..10] : null),
            Genres: Values(game, "genre").Take(30).ToArray(),
            Developers: Companies(game, "author").Concat(Companies(game, "creator")).Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToArray(),
            Publishers: Companies(game, "publisher").Take(30).ToArray(),
            ExternalIds: new() { ["Metacritic"] = slug },
            Metacritic: score, MetacriticUrl: url, ScorePlatform: score is null ? null : platform,
            Url: url, Reviews: reviews.Length > 0 ? reviews : null);

        CriticReview? Review(JsonElement review)
        {
            if (review.ValueKind != JsonValueKind.Object || Text(review, "url") is not { } link || !GameInformationMerge.SafeLink(link)) return null;
            var publication = Companies(review, "publisher").FirstOrDefault() ?? Companies(review, "author").FirstOrDefault();
            if (publication is null) return null;
            var author = Companies(review, "author").FirstOrDefault(a => a != publication);
            var excerpt = Plain(Text(review, "reviewBody"));
            return new CriticReview(publication, link,
                Date(Text(review, "datePublished") is { Length: >= 10 } day ? day[..10] : null), author,
                review.TryGetProperty("reviewRating", out var value) ? Score(value) : null,
                excerpt.Length > 0 ? (excerpt.Length > 1000 ? excerpt[..1000] : excerpt) : null);
        }
    }

    /// <summary>The slug of a Metacritic game link on the public site or under MetacriticRoot.</summary>
    string? MetacriticSlug(string? url)
    {
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0) return null;
        var site = uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.Host is "www.metacritic.com" or "metacritic.com";
        if (!site && !(uri.Scheme == MetacriticRoot.Scheme && uri.Host == MetacriticRoot.Host && uri.Port == MetacriticRoot.Port)) return null;
        var match = Regex.Match(uri.AbsolutePath, "^/game/([a-z0-9-]{1,200})/?$", RegexOptions.None, TimeSpan.FromSeconds(1));
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Metacritic's own slug rule: accents and apostrophes dropped, every other run of
    /// characters outside a–z and 0–9 becomes one dash ("Baldur's Gate 3" → "baldurs-gate-3").
    /// </summary>
    static string? DerivedSlug(string title)
    {
        var plain = new string(title.Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();
        plain = Regex.Replace(plain, "['’]", "", RegexOptions.None, TimeSpan.FromSeconds(1));
        var slug = Regex.Replace(plain, "[^a-z0-9]+", "-", RegexOptions.None, TimeSpan.FromSeconds(1)).Trim('-');
        return slug.Length is > 0 and <= 200 ? slug : null;
    }

    static JsonElement? LinkedData(string json)
    {
        if (json.Trim() is not { Length: > 0 } text) return null;
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 64, AllowTrailingCommas = true });
            return document.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The node itself, the items of an array and the members of an @graph.</summary>
    static IEnumerable<JsonElement> Nodes(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in node.EnumerateArray().Take(100)) foreach (var inner in Nodes(item)) yield return inner;
            yield break;
        }
        if (node.ValueKind != JsonValueKind.Object) yield break;
        yield return node;
        if (node.TryGetProperty("@graph", out var graph) && graph.ValueKind == JsonValueKind.Array)
            foreach (var item in graph.EnumerateArray().Take(100)) if (item.ValueKind == JsonValueKind.Object) yield return item;
    }

    static string[] Types(JsonElement node) => Values(node, "@type");

    /// <summary>A string property or the strings of an array property.</summary>
    static string[] Values(JsonElement node, string name) =>
        !node.TryGetProperty(name, out var value) ? []
        : value.ValueKind == JsonValueKind.String ? [value.GetString()!]
        : value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).Take(100).ToArray()
        : [];

    /// <summary>Names of organisations or persons: plain strings or objects with a name, alone or in an array.</summary>
    static IEnumerable<string> Companies(JsonElement node, string name)
    {
        if (!node.TryGetProperty(name, out var value)) return [];
        var items = value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Take(100).ToArray() : [value];
        return items.Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Object ? Text(v, "name") : null)
            .OfType<string>().Select(v => WebUtility.HtmlDecode(v).Trim())
            .Where(v => v.Length is > 0 and <= 300).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A rating value of 0–100 (number or numeric text); other scales are not scores.</summary>
    static int? Score(JsonElement rating)
    {
        if (rating.ValueKind != JsonValueKind.Object || !rating.TryGetProperty("ratingValue", out var value)) return null;
        var best = rating.TryGetProperty("bestRating", out var top) ? Number(top) : 100;
        var number = Number(value);
        return number is >= 0 and <= 100 && best == 100 ? (int)Math.Round(number.Value) : null;

        static double? Number(JsonElement v) =>
            v.ValueKind == JsonValueKind.Number ? v.GetDouble()
            : v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed
            : null;
    }
}
