/*
 * Describes a game's content: optional language and extra payloads inside its zip archive, DLC
 * registered in configuration files of the installed copy, bonus folders and bonus media.
 * ReadPackage scans an archive and caches the resulting manifest as JSON under the data root,
 * reusing it while path, size and last-write time still match. Read starts from the stored
 * registration receipt's content, replaces it with a fresh archive scan when one succeeds, then
 * gathers installed DLC entries and trims the DLC catalog to ids found installed. Failures become
 * one warning string, where a later failure overwrites an earlier one.
 */
namespace LorroVel;

public sealed record GameContentItem(string Name, string Kind, string Evidence, bool Selected = true,
                                     long? PackageBytes = null, string? FileName = null);
public sealed record GameContentManifest(string ArchivePath, long ArchiveBytes, DateTime ModifiedUtc,
                                         GameContentItem[] Items, DateTimeOffset ReadUtc);
public sealed record GameContentView(GameContentManifest? Package, GameContentItem[] Installed,
                                     string? Warning, GameDlcCatalog? Dlc = null, GameBonusMedia[]? Media = null);

public sealed class GameContentReader(string dataRoot) {
    string root = dataRoot;
    public GameContentManifest? ReadPackage(string archivePath) {
        var info = new FileInfo(archivePath);
        // Upper-casing the full path makes paths that differ only in letter case share one cache
        // file.
        var key = GameSaveSettingsStore.Key(Path.GetFullPath(archivePath).ToUpperInvariant());
        var cache = Path.Combine(root, "content", key + ".json");
        try {
            var cached = System.Text.Json.JsonSerializer.Deserialize<GameContentManifest>(File.ReadAllText(cache));
            // A cached manifest counts only while full path, length and last-write time all still
            // match the archive; any difference forces a rescan.
            if (cached is not null && cached.ArchivePath == info.FullName &&
                cached.ArchiveBytes == info.Length && cached.ModifiedUtc == info.LastWriteTimeUtc) return cached;
        } catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        using var zip = System.IO.Compression.ZipFile.OpenRead(archivePath);
        var items = new List<GameContentItem>();
        // Takes a count from the archive's file name, so "Game 12 DLCs.zip" adds one entry
        // labelled "12 DLC’er/bonusser oplyst af pakken".
        var declared = System.Text.RegularExpressions.Regex.Match(info.Name, @"(?i)\b(\d+)\s*DLCs?(?:\b|Bonuses\b)");
        if (declared.Success) {
            items.Add(new(declared.Groups[1].Value + " DLC’er/bonusser oplyst af pakken",
                "dlc", "Pakkens titel; navne og installation er endnu ikke bekræftet", true));
        }
        foreach (var entry in zip.Entries) {
            // Backslashes become slashes so the last path segment is found whichever separator the
            // zip entry uses.
            var name = Path.GetFileName(entry.FullName.Replace('\\', '/'));
            if (!RepackContentPolicy.IsSeparatePayload(name)) continue;
            var languages = RepackContentPolicy.IsLanguagePayload(name) ? RepackContentPolicy.PayloadLanguages(name) : [];
            // Language payloads start selected only when they include English; payloads with no
            // languages start selected.
            var standard = languages.Length == 0 || languages.Contains("English");
            var label = languages.Length > 0
                ? string.Join(" + ", languages)
                : System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(name), @"(?i)^(?:fg[-_])?(?:optional|selective)[-_]", "")
                    .Replace('-', ' ').Replace('_', ' ');
            items.Add(new(label, languages.Length > 0 ? "language" : "extra", "Med i pakken", standard, entry.Length, name));
        }
        var manifest = new GameContentManifest(
            info.FullName, info.Length, info.LastWriteTimeUtc, [.. items], DateTimeOffset.UtcNow);
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        // The manifest is written to a uniquely named temporary file and then moved over the
        // cache, so the cache is replaced in one step instead of being written in place.
        var temp = cache + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(manifest));
        File.Move(temp, cache, true);
        return manifest;
    }

    public GameContentView Read(Game game, IReadOnlyList<GameArchive> archives) {
        GameContentManifest? package = new LegacyGameRegistrationStore(root).Receipt(game.Id)?.Content;
        string? warning = null;
        // With several available archives, the first by case-insensitive path order is chosen, so
        // repeated calls pick the same one.
        var archive = archives
            .Where(item => item.GameId == game.Id && item.Available)
            .OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        if (archive is not null) {
            try { package = ReadPackage(archive.Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) {
                warning = "Pakken kan ikke læses lige nu. Eventuelle tidligere oplysninger vises.";
            }
        }

        var local = new List<GameContentItem>();
        if (game.Installed && Directory.Exists(game.InstallPath)) {
            try {
                GameFilePaths.EnsureNoLinks(game.InstallPath);
                // Looks up to three levels deep, skips reparse points, support paths and any name
                // outside the fixed list, and reads at most 24 matching files.
                foreach (var file in Directory.EnumerateFiles(game.InstallPath, "*",
                    new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3,
                        AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true })
                    .Where(path => Path.GetRelativePath(game.InstallPath, path) is var rel &&
                        !GameBonusMediaReader.SupportPath(rel) &&
                        new[] { "steam_emu.ini", "SteamConfig.ini", "flt.ini", "steam_api.ini", "configs.app.ini", "DLC.txt" }
                            .Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
                    .Take(24)) {
                    // Files over 1,000,000 bytes are skipped.
                    if (new FileInfo(file).Length > 1_000_000) continue;
                    // DLC.txt counts from its first line; ini files count only inside a [DLC] or
                    // [app::dlcs] section, and any other header switches counting off.
                    var active = Path.GetFileName(file).Equals("DLC.txt", StringComparison.OrdinalIgnoreCase);
                    foreach (var raw in File.ReadLines(file)) {
                        var line = raw.Trim();
                        if (line.StartsWith('[')) active = line.Equals("[DLC]", StringComparison.OrdinalIgnoreCase) || line.Equals("[app::dlcs]", StringComparison.OrdinalIgnoreCase);
                        else if (active) {
                            // A line such as "12345 = Season Pass" yields id 12345 and name
                            // "Season Pass"; values starting with "unknown" or consisting only of
                            // digits are dropped.
                            var entry = System.Text.RegularExpressions.Regex.Match(line, @"^(\d+)\s*=\s*(.{1,240})$");
                            if (entry.Success && !System.Text.RegularExpressions.Regex.IsMatch(entry.Groups[2].Value, @"(?i)^(unknown|steamdb unknown|\d+$)"))
                                local.Add(new(entry.Groups[2].Value.Trim(), "dlc", "Registreret i spillets DLC-konfiguration", true, null, entry.Groups[1].Value));
                        }
                    }
                }
                foreach (var directory in Directory.EnumerateDirectories(game.InstallPath)) {
                    // Only top-level folders are checked, and linked folders are skipped.
                    if ((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) continue;
                    var name = Path.GetFileName(directory);
                    if (System.Text.RegularExpressions.Regex.IsMatch(name, @"(?i)bonus|soundtrack|artbook|art book|comic|compendium"))
                        local.Add(new(name, "extra", "Mappe fundet i installationen", true));
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                warning = "Noget af det installerede indhold kunne ikke læses.";
            }
        }
        GameBonusMedia[] media = [];
        try { media = new GameBonusMediaReader(root).Read(game); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) {
            warning = "Noget af bonusmaterialet kunne ikke læses.";
        }
        // Duplicates collapse on the DLC id, or on the name when there is no id, ignoring case;
        // the first occurrence is kept.
        GameContentItem[] installed = [.. local.DistinctBy(item => item.FileName ?? item.Name, StringComparer.OrdinalIgnoreCase)];
        var dlcCatalog = game.Installed && Directory.Exists(game.InstallPath)
            ? new GameDlcCatalogStore(root).Load(game.Id) : null;
        // Only catalog entries whose id equals the id of an installed "dlc" item are kept.
        if (dlcCatalog is not null)
            dlcCatalog = dlcCatalog with { Items = [.. dlcCatalog.Items.Where(dlc => installed.Any(item =>
                item.Kind == "dlc" && item.FileName == dlc.Id.ToString()))] };
        return new(package, installed, warning, dlcCatalog, media);
    }

    /// <summary>
    /// Converts bytes to decimal gigabytes in Danish format, so 1,500,000,000 bytes gives "1,50
    /// GB".
    /// </summary>
    public static string Size(long bytes) => (bytes / 1_000_000_000D).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("da-DK")) + " GB";
}
