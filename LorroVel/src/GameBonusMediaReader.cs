using System.Text.RegularExpressions;

namespace LorroVel;

/// <summary>
/// Finds bonus material (soundtracks, artbooks, comics, wallpapers, videos) in the bonus folders of
/// a game's installation and of its game folder in the library.
/// </summary>
public sealed class GameBonusMediaReader(string dataRoot)
{
    const int MaximumFiles = 500;
    static readonly Regex Collection = new(@"(?i)bonus|soundtrack|\bost\b|artbook|art book|comic|compendium|wallpapers?|\bextras\b",
        RegexOptions.None, TimeSpan.FromSeconds(1));
    static readonly string[] SupportFolders = ["_CommonRedist", "CommonRedist", "_Redist", "Redist", "DirectX", "vcredist", "Support", "_Support", "__Installer"];
    static readonly Dictionary<string, string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp3"] = "audio", [".flac"] = "audio", [".ogg"] = "audio", [".wav"] = "audio", [".m4a"] = "audio", [".opus"] = "audio",
        [".pdf"] = "document", [".epub"] = "document", [".cbz"] = "document", [".cbr"] = "document",
        [".jpg"] = "image", [".jpeg"] = "image", [".png"] = "image", [".webp"] = "image",
        [".mp4"] = "video", [".mkv"] = "video", [".webm"] = "video",
    };

    /// <summary>
    /// True when a path relative to the installation runs through a bonus or redistributable
    /// folder; such files are extras, not the game's own configuration.
    /// </summary>
    public static bool SupportPath(string relativePath) =>
        relativePath.Replace('\\', '/').Split('/').SkipLast(1)
            .Any(part => SupportFolders.Contains(part, StringComparer.OrdinalIgnoreCase) || Collection.IsMatch(part));

    /// <summary>
    /// Media files below the top-level bonus folders of the installation (when installed) and of
    /// the game's library folder, ordered by root and path. Links are skipped.
    /// </summary>
    public GameBonusMedia[] Read(Game game)
    {
        var roots = new List<string>();
        if (game.Installed && Directory.Exists(game.InstallPath)) roots.Add(Path.GetFullPath(game.InstallPath));
        // The game folder on the library drive, as recorded by GameFolderLibrary.
        var folders = PackagePaths.Read<Dictionary<string, string>>(Path.Combine(dataRoot, "game-folder-paths.json"));
        if (folders?.GetValueOrDefault("game:" + game.Id) is { } folder && Directory.Exists(folder)) roots.Add(Path.GetFullPath(folder));
        var media = new List<GameBonusMedia>();
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            GameFilePaths.EnsureNoLinks(root);
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || !Collection.IsMatch(Path.GetFileName(directory))) continue;
                foreach (var file in Directory.EnumerateFiles(directory, "*", new EnumerationOptions
                         { RecurseSubdirectories = true, MaxRecursionDepth = 4, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true }))
                {
                    if (!Kinds.TryGetValue(Path.GetExtension(file), out var kind)) continue;
                    media.Add(new(Path.GetFileNameWithoutExtension(file), kind, Path.GetRelativePath(root, file).Replace('\\', '/'), root, Path.GetFileName(directory)));
                    if (media.Count >= MaximumFiles) return Ordered(media);
                }
            }
        }
        return Ordered(media);
    }

    static GameBonusMedia[] Ordered(List<GameBonusMedia> media) =>
        [.. media.OrderBy(m => m.Root, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.Path, StringComparer.OrdinalIgnoreCase)];
}
