/*
 * Orders, filters and picks games for library screens by building new arrays from the input. Most
 * orderings end with an ordinal Id tie-break, so equal keys give a repeatable order. Several
 * methods take verifyFiles, which chooses between checking files on disk and trusting the stored
 * Installed flag.
 */
namespace LorroVel;

/// <summary>Deterministic library presentations.</summary>
public static class GameLibraryView {
    /// <summary>
    /// Falls back to Name when SortName is null, empty or whitespace.
    /// </summary>
    private static string SortingName(Game game) => string.IsNullOrWhiteSpace(game.SortName) ? game.Name : game.SortName;
    /// <summary>
    /// Orders by most recently played, then by newest release date from releases, then by name,
    /// then by Id. A missing release date, or one not exactly in yyyy-MM-dd form, sorts as
    /// DateOnly.MinValue, so it comes last. A negative count is clamped to zero, which gives an
    /// empty shelf.
    /// </summary>
    public static IReadOnlyList<Game> HomeShelf(IReadOnlyList<Game> games, IReadOnlyDictionary<string, string>? releases = null, int count = 8, bool verifyFiles = true) => games.Where(game => verifyFiles ? game.IsInstalled : game.Installed)
        .OrderByDescending(game => game.LastPlayedUtc)
        .ThenByDescending(game => releases is not null && releases.TryGetValue(game.Id, out var value) && DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date : DateOnly.MinValue)
        .ThenBy(SortingName, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(game => game.Id, StringComparer.Ordinal)
        .Take(Math.Max(0, count)).ToArray();
    /// <summary>
    /// Checks run in order: running wins, then the launch file or Installed flag, then a
    /// PackageState of "missing", then whether the game can be installed from an archive. Any game
    /// left over gets the final status.
    /// </summary>
    public static string Status(Game game, bool running, bool verifyFiles = true) => running ? "Kører" : (verifyFiles ? File.Exists(game.LaunchReference) : game.Installed) ? "Klar" : game.PackageState == "missing" ? "Ikke hentet" : game.CanInstallFromArchive ? "Hentet · registrér startfil" : "Startfil mangler";
    /// <summary>
    /// Games with no LastPlayedUtc are left out. Ties on play time fall back to ordinal Id.
    /// </summary>
    public static IReadOnlyList<Game> Recent(IReadOnlyList<Game> games, int count = 3) => games
        .Where(game => game.LastPlayedUtc is not null)
        .OrderByDescending(game => game.LastPlayedUtc)
        .ThenBy(game => game.Id, StringComparer.Ordinal)
        .Take(count).ToArray();
    /// <summary>
    /// Picks in priority order: the selected game if its Id is present, then the most recently
    /// played running game, then the most recently played game, then the first game by sorting
    /// name. The result is null when games is empty.
    /// </summary>
    public static Game? Featured(IReadOnlyList<Game> games, IReadOnlySet<string> runningIds, string? selectedId = null) => (selectedId is null ? null : games.FirstOrDefault(game => game.Id == selectedId))
        ?? games.Where(game => runningIds.Contains(game.Id)).OrderByDescending(game => game.LastPlayedUtc).ThenBy(game => game.Id, StringComparer.Ordinal).FirstOrDefault()
        ?? Recent(games, 1).FirstOrDefault() ?? games.OrderBy(SortingName, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();
    /// <summary>
    /// A title matches when its normalised key contains the query's key, or when its relevance
    /// score is at least 75. Matches are then ranked by that score, highest first. The genre filter
    /// only passes games when the genres map is given, comparing trimmed values case-insensitively.
    /// An unknown filter value keeps every game.
    /// </summary>
    public static IReadOnlyList<Game> Filter(IReadOnlyList<Game> games, IReadOnlySet<string> runningIds, string filter, string search, string? genre = null, IReadOnlyDictionary<string, string[]>? genres = null, bool verifyFiles = true) => games
        .Where(game => filter switch { "Installeret" => verifyFiles ? File.Exists(game.LaunchReference) : game.Installed, "Hentet" => game.CanInstallFromArchive && !(verifyFiles ? game.IsInstalled : game.Installed), _ => true })
        .Where(game => string.IsNullOrWhiteSpace(search) || GameTitleMatch.Key(game.Name).Contains(GameTitleMatch.Key(search), StringComparison.Ordinal) || GameTitleMatch.Relevance(search, new MetadataCandidate(0, game.Name, null, Array.Empty<string>(), null)) >= 75)
        .Where(game => genre is null || genres is not null && genres.TryGetValue(game.Id, out var values) && values.Any(value => string.Equals(value.Trim(), genre, StringComparison.CurrentCultureIgnoreCase)))
        .OrderByDescending(game => string.IsNullOrWhiteSpace(search) ? 0 : GameTitleMatch.Relevance(search, new MetadataCandidate(0, game.Name, null, Array.Empty<string>(), null)))
        .ThenBy(SortingName, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(game => game.Id, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Trims every genre, drops blanks and merges case-insensitive duplicates, keeping the first
    /// spelling seen, then sorts the list.
    /// </summary>
    public static IReadOnlyList<string> Genres(IReadOnlyDictionary<string, string[]> genres) => genres.Values.SelectMany(values => values).Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToArray();
}
