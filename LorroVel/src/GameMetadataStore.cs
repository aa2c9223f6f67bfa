/*
 * Keeps each game's metadata JSON, artwork paths and artwork crop selections in a metadata folder,
 * naming every file by a hash of the game id. Writes go to a uniquely named temporary file that is
 * moved over the target, and the finally block removes the temporary if the move never happened.
 * Loads return null rather than throwing for missing, unreadable or mismatched files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroVel;

public static class GameMetadataStore
{
    /// <summary>
    /// The crop JSON sits beside the custom artwork, e.g. "&lt;hash&gt;-cover.png.crop.json".
    /// </summary>
    static string CropPath(string gameId, bool cover) => CustomArtworkPath(gameId, cover) + ".crop.json";

    public sealed record CropSelection(string SourceFile, ArtworkCrop Crop);

    public static CropSelection? LoadCrop(string gameId, bool cover)
    {
        try
        {
            // A crop whose custom artwork PNG is gone counts as absent, even if its JSON is still
            // there.
            if (!File.Exists(CustomArtworkPath(gameId, cover))) return null;
            var selection = JsonSerializer.Deserialize<CropSelection>(File.ReadAllText(CropPath(gameId, cover)));
            var prefix = SafeId(gameId) + (cover ? "-cover" : "-hero");
            // The source name must be this game's hashed prefix and slot, a 32-hex-digit part and
            // an image extension, so it can only name a plain file inside the metadata folder.
            if (selection?.Crop is null || !Regex.IsMatch(selection.SourceFile, "^" + prefix + @"-[a-f0-9]{32}\.source\.(png|jpe?g|webp)$")) return null;
            return File.Exists(Path.Combine(CartridgePaths.Metadata, selection.SourceFile))
                ? selection with { Crop = selection.Crop.Normalize() }
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return null; }
    }

    public static void SaveCrop(string gameId, bool cover, CropSelection selection)
    {
        var path = CropPath(gameId, cover);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(selection));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static void ResetCrop(string gameId, bool cover)
    {
        // Read first, because LoadCrop needs the artwork and crop JSON still present to report
        // which source image to remove.
        var crop = LoadCrop(gameId, cover);
        File.Delete(CustomArtworkPath(gameId, cover));
        File.Delete(CropPath(gameId, cover));
        if (crop is not null) File.Delete(Path.Combine(CartridgePaths.Metadata, crop.SourceFile));
    }

    public static string CustomArtworkPath(string gameId, bool cover, string? root = null) =>
        Path.Combine(root ?? CartridgePaths.Metadata, SafeId(gameId) + (cover ? "-cover.png" : "-hero.png"));

    public static string ArtworkPath(string gameId, string? root = null) =>
        Path.Combine(root ?? CartridgePaths.Metadata, SafeId(gameId) + ".jpg");
    public static GameMetadata? Load(string gameId) => Load(gameId, null);
    public static GameMetadata? Load(string gameId, string? root)
    {
        try
        {
            var metadata = JsonSerializer.Deserialize<GameMetadata>(File.ReadAllText(Path.Combine(root ?? CartridgePaths.Metadata, SafeId(gameId) + ".json")));
            // A file whose stored GameId differs from the requested id is treated as missing.
            return metadata?.GameId == gameId ? metadata : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void Save(GameMetadata metadata) => Save(metadata, null);
    public static void Save(GameMetadata metadata, string? root)
    {
        root ??= CartridgePaths.Metadata;
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, SafeId(metadata.GameId) + ".json");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(metadata));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// The first 24 hex characters (96 bits) of the SHA-256 of the UTF-8 id, so the same id always
    /// maps to the same fixed-length name.
    /// </summary>
    static string SafeId(string gameId) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(gameId)))[..24];
}
