/*
 * Stores artwork galleries per game as JSON files in a folder derived from the game id, with one
 * file per source: RAWG and Steam galleries keyed by a numeric source id, and web galleries from a
 * fixed list of sources. Saves write to a uniquely named temp file and then move it over the
 * destination, so a reader sees either the old file or the new one. Loads return null when the
 * file is missing, unreadable, malformed or tagged with a different source or source id. They also
 * drop images whose file no longer exists, keeping at most 24 web images or 8 RAWG or Steam
 * images.
 */
using System.Text.Json;

namespace LorroVel;

public sealed record GameArtworkCandidate(string Id, string Path, int Width, int Height, string Source = "RAWG", string? Label = null, string? SourcePage = null);
public sealed record GameArtworkGallery(int SourceId, GameArtworkCandidate[] Images, string Source = "RAWG");
public sealed record ArtworkPageChoice(string Title, string PageUrl, string Detail);
public sealed record WebArtworkGallery(string Source, string PageUrl, GameArtworkCandidate[] Images);

public static class GameArtworkGalleryStore
{
    public static readonly string[] WebSources = ["LaunchBox", "TheGamesDB", "MobyGames"];

    public static WebArtworkGallery? LoadWeb(string id, string source, string? metadataRoot = null)
    {
        // An unknown source returns null before any disk access.
        if (!WebSources.Contains(source)) return null;
        try
        {
            var path = Path.Combine(DirectoryPath(id, metadataRoot), source + ".json");
            var loaded = JsonSerializer.Deserialize<WebArtworkGallery>(File.ReadAllText(path));
            // The filter runs before Take, so a stored gallery with 30 images, 5 of them missing,
            // yields the first 24 of the 25 that remain.
            return loaded?.Source == source ? loaded with { Images = loaded.Images.Where(image => File.Exists(image.Path)).Take(24).ToArray() } : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void SaveWeb(string id, WebArtworkGallery gallery, string? metadataRoot = null)
    {
        // Unlike Save and SaveSteam, the source is kept as given, so a source outside WebSources
        // is rejected here.
        if (!WebSources.Contains(gallery.Source)) throw new ArgumentException("Unknown artwork source.");
        var destination = Path.Combine(Directory.CreateDirectory(DirectoryPath(id, metadataRoot)).FullName, gallery.Source + ".json");
        // The random suffix keeps concurrent saves from sharing a temp file, and Move with
        // overwrite replaces any earlier gallery in one step.
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(gallery));
        File.Move(temp, destination, true);
    }

    public static string DirectoryPath(string id, string? metadataRoot = null)
        => Path.Combine(metadataRoot ?? CartridgePaths.Metadata, GameSaveSettingsStore.Key(id) + "-gallery");

    public static GameArtworkGallery? Load(string id, int? sourceId, string? metadataRoot = null)
        => LoadSource(id, sourceId, "RAWG", "gallery.json", metadataRoot);
    public static GameArtworkGallery? LoadSteam(string id, int sourceId, string? metadataRoot = null)
        => LoadSource(id, sourceId, "Steam", "steam-gallery.json", metadataRoot);

    private static GameArtworkGallery? LoadSource(string id, int? sourceId, string source, string file, string? metadataRoot)
    {
        try
        {
            var path = Path.Combine(DirectoryPath(id, metadataRoot), file);
            var loaded = JsonSerializer.Deserialize<GameArtworkGallery>(File.ReadAllText(path));
            // Both the stored Source and SourceId must match, so a gallery saved for a different
            // source id is ignored instead of shown.
            return loaded?.Source == source && loaded.SourceId == sourceId
                ? loaded with { Images = loaded.Images.Where(image => File.Exists(image.Path)).Take(8).ToArray() }
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Save(string id, GameArtworkGallery gallery, string? metadataRoot = null)
        => SaveSource(id, gallery with { Source = "RAWG" }, "gallery.json", metadataRoot);
    public static void SaveSteam(string id, GameArtworkGallery gallery, string? metadataRoot = null)
        => SaveSource(id, gallery with { Source = "Steam" }, "steam-gallery.json", metadataRoot);

    private static void SaveSource(string id, GameArtworkGallery gallery, string file, string? metadataRoot)
    {
        var directory = Directory.CreateDirectory(DirectoryPath(id, metadataRoot)).FullName;
        var destination = Path.Combine(directory, file);
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(gallery));
        File.Move(temp, destination, true);
    }
}
