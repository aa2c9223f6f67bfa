/*
 * Combines metadata contributions from several providers into one GameInformation, taking each
 * field from the first contribution that has a usable value. Contributions are sorted once by
 * provider priority, and the local helpers record in a shared provenance map which provider
 * supplied each chosen field. Release date and Metacritic score use their own provider orderings.
 * Also provides an https link check, a title match against aliases, and a description shortener
 * capped at 400 characters.
 */
using System.Text.RegularExpressions;
namespace LorroVel;

public sealed record MetadataContribution(
    string Provider,
    string SourceId,
    string Title,
    string? Description = null,
    DateOnly? Released = null,
    string[]? Genres = null,
    string[]? Developers = null,
    string[]? Publishers = null,
    string[]? Aliases = null,
    Dictionary<string, string>? ExternalIds = null,
    int? Metacritic = null,
    string? MetacriticUrl = null,
    string? ScorePlatform = null,
    string? CoverUrl = null,
    string? TrailerUrl = null,
    string? Url = null,
    string? License = null,
    DateTimeOffset? RetrievedUtc = null,
    string? ShortDescription = null,
    CriticReview[]? Reviews = null,
    int EnrichmentRevision = 0);

public static class GameInformationMerge
{
    public static GameInformation Merge(string id, string fallback, IEnumerable<MetadataContribution> values)
    {
        var parts = values.OrderBy(v => Priority(v.Provider)).ToArray();
        var provenance = new Dictionary<string, string>();
        // RAWG is tried first for release dates, and dates before 1970 are skipped.
        var release = parts.OrderBy(v => v.Provider switch { "RAWG" => 0, "Wikipedia" => 1, "LaunchBox" => 2, "Steam" => 3, _ => 4 }).FirstOrDefault(v => v.Released is { Year: >= 1970 });
        if (release != null) provenance["released"] = release.Provider;
        // A Metacritic contribution is tried first and a PC score is preferred. Failing that, any
        // 0–100 score with a non-blank platform is taken, in priority order.
        var score = parts.OrderBy(v => v.Provider == "Metacritic" ? -1 : Priority(v.Provider)).FirstOrDefault(v => v.Metacritic is >= 0 and <= 100 && v.ScorePlatform == "PC") ?? parts.FirstOrDefault(v => v.Metacritic is >= 0 and <= 100 && !string.IsNullOrWhiteSpace(v.ScorePlatform));
        if (score != null) provenance["metacritic"] = score.Provider;
        var identifiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Walks from lowest to highest priority so higher-priority values overwrite. Each
        // provider's own SourceId is written after its ExternalIds, so it wins on a matching key.
        foreach (var value in parts.Reverse())
        {
            foreach (var pair in value.ExternalIds ?? new()) identifiers[pair.Key] = pair.Value;
            identifiers[value.Provider] = value.SourceId;
        }
        // Takes the URL from the chosen score's contribution, so the link matches the score shown.
        var reviewUrl = score?.MetacriticUrl ?? Pick("reviews", v => v.MetacriticUrl);
        var description = Pick("description", v => v.Description);
        var reviews = parts.FirstOrDefault(v => v.Reviews is { Length: > 0 })?.Reviews;
        // Aliases gather every alias and title plus the fallback, de-duplicated ignoring case, and
        // capped at 60. Sources keep only safe links and use the current time when no retrieval
        // time is given. The enrichment revision is the highest supplied, or 0 with no
        // contributions.
        return new(id, Pick("title", v => v.Title, fallback), description, release?.Released,
            Lists("genres", v => v.Genres), Lists("developers", v => v.Developers), Lists("publishers", v => v.Publishers),
            [.. parts.SelectMany(v => (v.Aliases ?? []).Append(v.Title)).Append(fallback).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).Take(60)],
            identifiers,
            [.. parts.Where(v => SafeLink(v.Url)).Select(v => new InformationSource(v.Provider, v.Url!, v.RetrievedUtc ?? DateTimeOffset.UtcNow, v.License))],
            score?.Metacritic,
            reviewUrl is { Length: > 0 } ? reviewUrl : null,
            score?.ScorePlatform,
            Pick("cover", v => v.CoverUrl) is { Length: > 0 } cover ? cover : null,
            Pick("trailer", v => v.TrailerUrl) is { Length: > 0 } trailer ? trailer : null,
            provenance,
            GameDescriptions.Short(Pick("shortDescription", v => v.ShortDescription, description)),
            reviews is null ? null : [.. reviews.Take(3)],
            parts.Select(v => v.EnrichmentRevision).DefaultIfEmpty(0).Max());
        // Returns the first non-blank value, trimmed. When none is found it returns the reserve
        // untrimmed and adds no provenance entry.
        string Pick(string field, Func<MetadataContribution, string?> read, string reserve = "")
        {
            var part = parts.FirstOrDefault(v => !string.IsNullOrWhiteSpace(read(v)));
            if (part is null) return reserve;
            provenance[field] = part.Provider;
            return read(part)!.Trim();
        }
        // The first non-empty array is used whole rather than merged with others, then
        // de-duplicated ignoring case and capped at 30.
        string[] Lists(string field, Func<MetadataContribution, string[]?> read)
        {
            var part = parts.FirstOrDefault(v => read(v) is { Length: > 0 });
            if (part is null) return [];
            provenance[field] = part.Provider;
            return [.. read(part)!.Distinct(StringComparer.OrdinalIgnoreCase).Take(30)];
        }
    }
    /// <summary>
    /// Lower numbers sort first, and unknown providers get 10. OrderBy is stable, so tied providers
    /// keep their input order.
    /// </summary>
    static int Priority(string provider) => provider switch
    {
        "Steam" => 0,
        "RAWG" => 1,
        "LaunchBox" => 2,
        "MobyGames" => 3,
        "TheGamesDB" => 4,
        "Wikipedia" => 5,
        "FitGirl" => 6,
        _ => 10
    };
    /// <summary>
    /// Accepts only absolute https URLs on the default port with no user info.
    /// </summary>
    public static bool SafeLink(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0;
    public static bool Exact(string wanted, string title, IEnumerable<string>? aliases = null) =>
        (aliases ?? [])
            .Append(title)
            .Any(v => GameTitleMatch.Key(GameTitleMatch.Broaden(wanted)) == GameTitleMatch.Key(GameTitleMatch.Broaden(Regex.Replace(v, @"\s*\((?:video game|Windows|PC)\)$", "", RegexOptions.IgnoreCase))));
}

public static class GameDescriptions
{
    public static string Short(string? value)
    {
        var normalized = Regex.Replace(value ?? "", @"\s+", " ").Trim();
        if (normalized.Length <= 400) return normalized;
        // Splits the text into sentences that end in ., ! or ? followed by whitespace or the end
        // of the text.
        var sentences = Regex.Matches(normalized, @".+?[.!?](?:\s|$)").Select(m => m.Value.Trim()).ToArray();
        var joined = "";
        // Adds whole sentences while the total stays within 400. For sentences of 250 and 200
        // characters, the second would reach 451, so 250 are kept.
        foreach (var sentence in sentences)
        {
            if ((joined + " " + sentence).Length > 400) break;
            joined = (joined + " " + sentence).Trim();
        }
        if (joined.Length > 0) return joined;
        // Used when even the first sentence is too long. Cuts at the last space at or before index
        // 397, or at 397 when there is none, and appends an ellipsis.
        var space = normalized.LastIndexOf(' ', 397);
        return normalized[..(space > 0 ? space : 397)] + "…";
    }
}
