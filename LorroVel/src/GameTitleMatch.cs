/*
 * Scores how well a metadata search result's title matches a requested game title. Key reduces a
 * title to lowercase letters and digits with Roman numerals II to X turned into digits. Relevance
 * adds word overlap, character-pair overlap and containment, then subtracts penalties for extras,
 * edition mismatches and differing sequel numbers. Broaden strips a trailing edition suffix for a
 * wider search.
 */
using System.Text.RegularExpressions;

namespace LorroVel;

public sealed record MetadataCandidate(int Id, string Title, string Released, string[] Platforms, string? Provider = null);

public static class GameTitleMatch
{
    public static string Key(string title)
    {
        var words = Regex.Matches(title.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value).ToArray();
        var numerals = new Dictionary<string, string>
        {
            ["ii"] = "2",
            ["iii"] = "3",
            ["iv"] = "4",
            ["v"] = "5",
            ["vi"] = "6",
            ["vii"] = "7",
            ["viii"] = "8",
            ["ix"] = "9",
            ["x"] = "10",
        };
        // E.g. "Final Fantasy VII" becomes "finalfantasy7"; a lone "i" stays as it is.
        return string.Concat(words.Select(word => numerals.GetValueOrDefault(word, word)));
    }

    public static double Relevance(string query, MetadataCandidate candidate)
    {
        var requestedTitle = Key(query);
        var candidateTitle = Key(candidate.Title);
        if (requestedTitle.Length == 0 || candidateTitle.Length == 0) return 0;
        // Identical keys score 1000, far above the additive score's ceiling of about 178.
        if (requestedTitle == candidateTitle) return 1000;

        var queryWords = Words(query);
        var titleWords = Words(candidate.Title);
        var sharedWords = queryWords.Intersect(titleWords).Count();
        var score = 100.0 * sharedWords / Math.Max(1, queryWords.Union(titleWords).Count());
        var queryPairs = Bigrams(requestedTitle);
        var titlePairs = Bigrams(candidateTitle);
        // Dice coefficient over the keys' character pairs, worth up to 50.
        score += 50.0 * 2 * queryPairs.Intersect(titlePairs).Count() / Math.Max(1, queryPairs.Count + titlePairs.Count);
        if (candidateTitle.Contains(requestedTitle, StringComparison.Ordinal))
            score += 25;
        string[] extras = ["soundtrack", "toolkit", "artbook", "goodie", "demo", "dlc", "trailer", "guide"];
        // E.g. "Doom II" against "Doom II Demo": 66.7 for words, 33.3 for pairs, 25 for
        // containment, minus 70 for "demo", gives 55 before the PC bonus.
        score -= extras.Count(word => titleWords.Contains(word) && !queryWords.Contains(word)) * 70;
        string[] editions = ["remastered", "remake", "enhanced"];
        // An edition word costs points whenever exactly one of the two titles has it.
        score -= editions.Count(word => titleWords.Contains(word) != queryWords.Contains(word)) * 35;
        var sequels = queryWords.Where(word => word.All(char.IsDigit)).ToArray();
        var candidateSequels = titleWords.Where(word => word.All(char.IsDigit)).ToArray();
        // An unnumbered query against a numbered sequel loses 45.
        if (!sequels.SequenceEqual(candidateSequels)) score -= 45;
        return score + (candidate.Platforms.Contains("PC") ? 3 : 0);
    }

    static HashSet<string> Words(string title)
    {
        // Apostrophes are dropped so "Assassin's" stays one word, and each word goes through Key
        // so numerals match digits.
        return Regex.Matches(title.ToLowerInvariant().Replace("'", "").Replace("’", ""), @"[\p{L}\p{N}]+")
            .Select(match => Key(match.Value))
            .Where(word => word is not ("the" or "a" or "of" or "and"))
            .ToHashSet(StringComparer.Ordinal);
    }

    static HashSet<string> Bigrams(string value) =>
        Enumerable.Range(0, Math.Max(0, value.Length - 1))
            .Select(index => value.Substring(index, 2))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// E.g. "Halo: Deluxe Edition" becomes "Halo"; only a suffix at the very end is removed.
    /// </summary>
    public static string Broaden(string title) =>
        Regex.Replace(title, @"(?i)\s*[-:–(]?\s*(?:digital\s+)?(?:deluxe|ultimate|collector'?s|standard)\s+edition\)?\s*$", "").Trim();
}
