/*
 * Streams Metadata.xml from a LaunchBox zip archive and turns each Windows or MS-DOS game element
 * into a MetadataContribution keyed by DatabaseID. Alternate-name elements are collected
 * separately by the same id and attached only after the whole document is read, so their position
 * relative to the game element does not matter. All rows go to the catalog in one ImportProvider
 * call, and the number of distinct games kept is returned.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace LorroVel;

/// <summary>Imports LaunchBox XML metadata.</summary>
public static class LaunchBoxMetadata
{
    public static int Import(string archivePath, MetadataCatalog catalog)
    {
        using var zip = ZipFile.OpenRead(archivePath);
        var entry = zip.GetEntry("Metadata.xml") ?? throw new InvalidDataException("LaunchBox metadata is missing.");
        // Length is the entry's uncompressed size, capped together with the reader's character
        // limit; DTDs are prohibited.
        if (entry.Length > 1_500_000_000) throw new InvalidDataException("LaunchBox metadata is too large.");
        var rows = new Dictionary<string, MetadataContribution>(); Dictionary<string, List<string>> aliases = new();
        using var stream = entry.Open();
        var settings = new System.Xml.XmlReaderSettings
            { DtdProcessing = System.Xml.DtdProcessing.Prohibit, MaxCharactersInDocument = 1_500_000_000 };
        using var source = System.Xml.XmlReader.Create(stream, settings);
        while (source.Read())
        {
            if (source.NodeType != System.Xml.XmlNodeType.Element
                || (source.Name != "Game" && source.Name != "GameAlternateName"))
                continue;
            // Each matching element is loaded on its own, so the whole document never sits in
            // memory; afterwards the outer reader continues past it.
            using var subtree = source.ReadSubtree();
            var game = XElement.Load(subtree);
            var id = game.Element("DatabaseID")?.Value; if (string.IsNullOrWhiteSpace(id)) continue;
            if (game.Name == "GameAlternateName")
            {
                // Every id gets an alias list, even when the name is empty.
                if (!aliases.TryGetValue(id, out var values)) aliases[id] = values = [];
                var alternate = game.Element("AlternateName")?.Value;
                if (alternate is { Length: > 0 }) values.Add(alternate);
                continue;
            }
            var platform = game.Element("Platform")?.Value;
            if (platform is not ("Windows" or "MS-DOS")) continue;
            var title = game.Element("Name")?.Value;
            // Titles shorter than 2 or longer than 300 characters are skipped.
            if (title is null || title.Length is < 2 or > 300) continue;
            var external = new Dictionary<string, string>();
            var steam = game.Element("SteamAppId")?.Value;
            if (steam is not null && long.TryParse(steam, out var number) && number > 0) external["Steam"] = steam;
            var wiki = game.Element("WikipediaURL")?.Value;
            if (wiki is not null && Uri.TryCreate(wiki, UriKind.Absolute, out var wikiUri)
                && wikiUri.Host == "en.wikipedia.org") external["WikipediaUrl"] = wiki;
            var description = game.Element("Overview")?.Value;
            var videoText = game.Element("VideoURL")?.Value;
            // Only https links on the three YouTube hosts are kept.
            if (!Uri.TryCreate(videoText, UriKind.Absolute, out var video) || video.Scheme != "https"
                || video.Host is not ("www.youtube.com" or "youtube.com" or "youtu.be")) videoText = null;
            // A later game with the same id replaces the earlier row.
            rows[id] = new MetadataContribution(
                "LaunchBox", id, title,
                description is { Length: > 12000 } ? description[..12000] : description,
                DateOnly.TryParse(game.Element("ReleaseDate")?.Value, out var date) ? date : null,
                Split(game.Element("Genres")?.Value), Split(game.Element("Developer")?.Value),
                Split(game.Element("Publisher")?.Value), null, external, null, null, null, null,
                videoText, $"https://gamesdb.launchbox-app.com/games/details/{id}", null, null, null, null, 0);
        }
        catalog.ImportProvider("LaunchBox", rows.Select(pair =>
        {
            // Aliases are deduplicated and capped at 60; games without any get null.
            return pair.Value with { Aliases = aliases.GetValueOrDefault(pair.Key)?.Distinct().Take(60).ToArray() };
        }));
        return rows.Count;
    }

    /// <summary>
    /// Null gives an empty array; at most 30 trimmed, non-empty values are kept.
    /// </summary>
    private static string[] Split(string? text) => (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(30).ToArray();
}
