/*
 * Checks a backup's restored metadata, keyed by archive path, against its manifest and throws the
 * InvalidDataException built by InvalidRestore at the first rule broken. ValidateRestoration first
 * gathers playthrough documents, profile and group owner ids and tombstones from the
 * "Spillerdata/" entries, and checks each local save head against them. It then reads the restore
 * tables, collecting library item scope and key pairs before the main pass so that media rows can
 * be matched to them, and checks each row's columns and key uniqueness within its table. Finally
 * it walks the "Bibliotek/" files, using the game ids taken from catalog rows and metadata files
 * to admit galleries, crop files and asset references. The helpers signal failure only by throwing
 * and return nothing.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
namespace LorroVel;
public sealed partial class CartridgeBackup
{
    /// <summary>
    /// Returning normally is the only success signal. Lookups through the metadata indexer need the
    /// entry to exist; a missing key throws KeyNotFoundException rather than the restore exception.
    /// </summary>
    private static void ValidateRestoration(CartridgeBackupManifest manifest, IReadOnlyDictionary<string, string> metadata)
    {
        // Ordinal set of every manifest path, handed to Asset so that any image a document names
        // must also be inside the backup.
        var manifestPaths = manifest.Files.Select(p => p.Path).ToHashSet(StringComparer.Ordinal);
        // Playthrough documents keyed by their own Id, used to compare each local save with its
        // restored copy; two documents with the same Id make ToDictionary throw ArgumentException.
        var localDocuments = metadata
            .Where(p => p.Key.StartsWith("Spillerdata/", StringComparison.Ordinal) && p.Key.EndsWith("/gennemspilning.json", StringComparison.Ordinal))
            .Select(p => PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(p.Value))
            .ToDictionary(p => p.Id, StringComparer.Ordinal);
        // Ids of restored profiles and groups; the "Spillerdata/" prefix is cut before parsing, so
        // "Spillerdata/x/profil.json" reaches Parse as "x/profil.json" together with its contents.
        var owners = metadata
            .Where(p => p.Key.StartsWith("Spillerdata/", StringComparison.Ordinal) && (p.Key.EndsWith("/profil.json", StringComparison.Ordinal) || p.Key.EndsWith("/gruppe.json", StringComparison.Ordinal)))
            .Select(p => PlayerDataFormat.Parse(p.Key["Spillerdata/".Length..], p.Value).Id)
            .ToHashSet(StringComparer.Ordinal);
        // The tombstone document must be present; its entries let an owner that was deleted still
        // count as known.
        var tombstones = PlayerDataFormat.Deserialize<PlayerTombstonesDocument>(metadata["Spillerdata/.cartridge/tombstones.json"]).Entries;
        foreach (var head in manifest.LocalSaves)
        {
            // The intent path is built from the head's OperationId, so every head in the manifest
            // needs a matching "intent.json" entry.
            var intent = PlayerDataFormat.Deserialize<PendingCurrentSave>(metadata["Lokale fremskridt/" + head.OperationId + "/intent.json"]);
            PlayerSaveOutbox.Validate(intent);
            var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(intent.Payload);
            // A head is rejected if the intent belongs to another library or operation, names
            // another playthrough, disagrees with a restored playthrough on owner or game, or has
            // an owner that is neither restored nor tombstoned as a profile or group.
            if (intent.LibraryId != manifest.LibraryId || intent.OperationId != head.OperationId || run.Id != head.PlaythroughId || localDocuments.TryGetValue(run.Id, out var restored) && (restored.OwnerId != run.OwnerId || restored.GameId != run.GameId)
                || !owners.Contains(run.OwnerId) && !tombstones.Any(p => p.Id == run.OwnerId && p.Kind is "profile" or "group")) throw InvalidRestore();
        }
        // Game ids from catalog "games" rows and from metadata files; gallery, crop, DLC and asset
        // checks further down accept only games listed here.
        HashSet<string> referencedGames = new(StringComparer.Ordinal);
        var tables = ReadRestoreTables(metadata);
        // Collected in a separate pass so that media rows can be matched to items whatever order
        // the tables are read in.
        HashSet<(string Scope, string Game)> libraryItems = new();
        foreach (var table in tables.Where(p => p.Database == "library" && p.Table == "items"))
        {
            var scopeColumn = Array.IndexOf(table.Columns, "scope");
            var keyColumn = Array.IndexOf(table.Columns, "key");
            // Without both columns no pair can be formed, so the whole restore is refused.
            if (scopeColumn < 0 || keyColumn < 0) throw InvalidRestore();
            foreach (var row in table.Rows)
            {
                if (row[scopeColumn].ValueKind != JsonValueKind.String || row[keyColumn].ValueKind != JsonValueKind.String) throw InvalidRestore();
                libraryItems.Add((row[scopeColumn].GetString(), row[keyColumn].GetString()));
            }
        }
        foreach (var table in tables)
        {
            string[] columns = table.Columns;
            // Uniqueness is per table: the same key may appear in two different tables.
            HashSet<string> databaseIdentifiers = new(StringComparer.Ordinal);
            foreach (var row in table.Rows)
            {
                // These type checks run for every table. A timestamp column must be null or a
                // string that parses with the invariant culture, and "owned" must be null or the
                // integer 0 or 1, so 2 or 1.5 is rejected.
                foreach (var (column, index) in columns.Select((p, i) => (p, i)))
                {
                    if ((column is "last_played_utc" or "ownership_checked_utc" or "checked") && row[index].ValueKind != JsonValueKind.Null &&
                        (row[index].ValueKind != JsonValueKind.String || !DateTimeOffset.TryParse(row[index].GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))) throw InvalidRestore();
                    if (column == "owned" && !(row[index].ValueKind == JsonValueKind.Null || row[index].ValueKind == JsonValueKind.Number && row[index].TryGetInt64(out var owned) && owned is 0 or 1)) throw InvalidRestore();
                }
                string key = "";
                // Composite keys join their parts with "\0"; a profile_history row with profile
                // "p1" and game "g1" gets the key "p1\0g1".
                if (table.Database == "catalog") key = table.Table switch { "profile_history" => Value(row, "profile_id", columns, false) + "\0" + Value(row, "game_id", columns, false), "game_aliases" => Value(row, "alias_id", columns, false), "game_titles" => Value(row, "game_id", columns, false), _ => Value(row, "id", columns, false) };
                if (table.Database == "catalog" && table.Table == "games")
                {
                    var id = Value(row, "id", columns, false);
                    // The id is recorded in referencedGames, which makes the game's files
                    // acceptable in the later file pass.
                    PlayerDataFormat.Identifier(id, 512); referencedGames.Add(id);
                    PlayerDataFormat.Name(Value(row, "name", columns, false), 2000);
                    PlayerDataFormat.Identifier(Value(row, "provider", columns, false), 128);
                    // The results for provider_id and save_status are discarded, so these calls
                    // are made only for the checks Value itself performs on the column.
                    Value(row, "provider_id", columns, false);
                    Value(row, "save_status", columns, false);
                }
                else if (table.Database == "catalog")
                {
                    PlayerDataFormat.Identifier(Value(row, "game_id", columns, false), 512);
                    if (table.Table == "profile_history") { PlayerDataFormat.Identifier(Value(row, "profile_id", columns, false), 128); Value(row, "last_played_utc", columns, false); }
                    if (table.Table == "game_aliases") PlayerDataFormat.Identifier(Value(row, "alias_id", columns, false), 512);
                    if (table.Table == "game_titles") { PlayerDataFormat.Name(Value(row, "source_title", columns, false), 2000); Value(row, "user_title", columns, true); Value(row, "sort_name", columns, true); }
                }
                else if (table.Database == "store")
                {
                    var json = Value(row, "data", columns, false);
                    if (table.Table == "posts")
                    {
                        // A post's key is its integer id written with the invariant culture, so 42
                        // gives "42".
                        var id = Integer(row, "id", columns); key = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        var entry = ReadLegacy<StoreEntry>(json, true);
                        // The JSON must repeat the row's id and title, carry no Sources and not be
                        // marked as installed in the library.
                        if (id <= 0 || entry.Id != id || entry.Title != Value(row, "title", columns, false) || entry.Sources != null || entry.LibraryInstalled) throw InvalidRestore();
                        PlayerDataFormat.Name(entry.Title, 2000); PublicUrl(entry.Url, true); PublicUrl(entry.CoverUrl); if (entry.Information is not null) ValidateInformation(entry.Information);
                        ValidateIdentity(entry.ReleaseSource);
                    }
                    else
                    {
                        key = Value(row, "id", columns, false); PlayerDataFormat.Identifier(key, 1024);
                        if (table.Table == "sources")
                        {
                            var source = ReadLegacy<GameSource>(json, true);
                            // A source must point back to its own row id, name a positive post,
                            // have automatic download off and use a Url that StoreLinks.Page
                            // recognises.
                            if (source.GameId != key || source.PostId <= 0 || source.AutoDownload || StoreLinks.Page(source.Url) is null) throw InvalidRestore();
                        }
                        else ValidateStoreState(key, json);
                    }
                }
                else if (table.Database is "information" or "public-information")
                {
                    // Game information rows are keyed by id, and the stored JSON must carry the
                    // same id.
                    if (table.Table == "games") { key = Value(row, "id", columns, false); var information = ReadLegacy<GameInformation>(Value(row, "data", columns, false), true); if (information.Id != key) throw InvalidRestore(); ValidateInformation(information); }
                    else if (table.Table == "contributions") { var provider = Value(row, "provider", columns, false); key = Value(row, "game_id", columns, false) + "\0" + provider; var contribution = ReadLegacy<MetadataContribution>(Value(row, "data", columns, false), true); if (contribution.Provider != provider) throw InvalidRestore(); ValidateContribution(contribution); PlayerDataFormat.Identifier(Value(row, "game_id", columns, false), 512); }
                    else if (table.Table == "references_map") { key = Value(row, "provider", columns, false) + "\0" + Value(row, "external_id", columns, false); PlayerDataFormat.Identifier(Value(row, "provider", columns, false), 128); PlayerDataFormat.Identifier(Value(row, "external_id", columns, false), 512); PlayerDataFormat.Identifier(Value(row, "game_id", columns, false), 512); }
                    else { var id = Integer(row, "post_id", columns); key = id.ToString(System.Globalization.CultureInfo.InvariantCulture); PlayerDataFormat.Identifier(Value(row, "game_id", columns, false), 512); Value(row, "checked", columns, false); }
                }
                else
                {
                    // Every database not matched above is handled as the library, where each row
                    // needs a valid scope.
                    var scope = Value(row, "scope", columns, false);
                    if (!LibraryCatalog.ValidKey(scope)) throw InvalidRestore();
                    if (table.Table == "items")
                    {
                        var upload = ReadLegacy<LibraryGameUpload>(Value(row, "data", columns, false), true);
                        var itemKey = Value(row, "key", columns, false);
                        // The row id must be positive, the key valid and equal to the upload's
                        // Key, and PostId must not be zero or negative.
                        if (Integer(row, "id", columns) <= 0 || !LibraryCatalog.ValidKey(itemKey) || upload.Key != itemKey || upload.PostId is <= 0) throw InvalidRestore();
                        key = scope + "\0" + itemKey;
                        PlayerDataFormat.Name(upload.Title, 2000);
                        if (upload.Metadata is { } gameMetadata)
                        {
                            PlayerDataFormat.Name(gameMetadata.Title, 2000); Strings(gameMetadata.Genres, 128); PublicUrl(gameMetadata.Website);
                            if (gameMetadata.Information is not null) ValidateInformation(gameMetadata.Information);
                        }
                    }
                    else
                    {
                        // Media rows need valid game, item and hash keys, a kind of cover,
                        // background or gallery, and an items row with the same scope and game
                        // key: scope "a" with game_key "b" needs an item ("a", "b").
                        var gameKey = Value(row, "game_key", columns, false); var itemKey = Value(row, "key", columns, false); var hash = Value(row, "hash", columns, false);
                        if (!LibraryCatalog.ValidKey(gameKey) || !LibraryCatalog.ValidKey(itemKey) || !LibraryCatalog.ValidKey(hash) ||
                            Value(row, "kind", columns, false) is not ("cover" or "background" or "gallery") || !libraryItems.Contains((scope, gameKey))) throw InvalidRestore();
                        key = scope + "\0" + gameKey + "\0" + itemKey;
                    }
                }
                // Add returns false for a key already seen in this table, which refuses the
                // restore.
                if (!databaseIdentifiers.Add(key)) throw InvalidRestore();
            }
        }
        // Crop files share this folder and suffix, so they are excluded here and checked in the
        // next loop.
        foreach (var entry in manifest.Files.Where(p => p.Path.StartsWith("Bibliotek/Metadata/", StringComparison.Ordinal) && p.Path.EndsWith(".json", StringComparison.Ordinal) && !p.Path.EndsWith(".crop.json", StringComparison.Ordinal)))
        {
            var metadataValue = ReadLegacy<GameMetadata>(metadata[entry.Path], true);
            PlayerDataFormat.Identifier(metadataValue.GameId, 512);
            // The file name must be derived from the document's own GameId, so a metadata file
            // cannot be filed under another game's key.
            if (Path.GetFileName(entry.Path) != GameSaveSettingsStore.Key(metadataValue.GameId) + ".json") throw InvalidRestore();
            referencedGames.Add(metadataValue.GameId);
            PlayerDataFormat.Name(metadataValue.Title, 2000); Strings(metadataValue.Genres, 128); PublicUrl(metadataValue.Website);
            Asset(metadataValue.ArtworkPath, manifestPaths, false);
            ValidateIdentity(metadataValue.SelectedSource);
            if (metadataValue.Information is not null) ValidateInformation(metadataValue.Information);
            if (metadataValue.LegacyInformation is not null) ValidateInformation(metadataValue.LegacyInformation);
        }
        // Gallery and crop paths are named by game key, not game id, so the ids are mapped through
        // the same Key function before comparing.
        HashSet<string> referencedKeys = referencedGames.Select(GameSaveSettingsStore.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var entry in manifest.Files.Where(p => p.Path.StartsWith("Bibliotek/", StringComparison.Ordinal)))
        {
            // "Bibliotek/Gallery/K/gallery.json" splits into four parts; paths that match no
            // branch below, such as the metadata files handled above, get no further check here.
            var parts = entry.Path.Split('/'); var json = metadata[entry.Path];
            if (parts.Length == 4 && parts[1] == "Gallery")
            {
                if (!referencedKeys.Contains(parts[2])) throw InvalidRestore();
                if (parts[3] is "gallery.json" or "steam-gallery.json")
                {
                    var gallery = ReadLegacy<GameArtworkGallery>(json, true);
                    // The file name fixes the source: "steam-gallery.json" must say "Steam" and
                    // "gallery.json" must say "RAWG".
                    if (gallery.SourceId <= 0 || gallery.Source != (parts[3] == "steam-gallery.json" ? "Steam" : "RAWG")) throw InvalidRestore();
                    ValidateGallery(gallery.Images, manifestPaths);
                }
                else
                {
                    var gallery = ReadLegacy<WebArtworkGallery>(json, true);
                    // Other gallery files are named after their source, so Source "x" must be
                    // stored as "x.json".
                    if (gallery.Source + ".json" != parts[3]) throw InvalidRestore();
                    PublicUrl(gallery.PageUrl, true); ValidateGallery(gallery.Images, manifestPaths);
                }
            }
            else if (parts.Length == 3 && parts[1] == "Dlc")
            {
                var dlc = ReadLegacy<GameDlcCatalog>(json, true);
                PlayerDataFormat.Identifier(dlc.GameId, 512);
                // A DLC list is capped at 2500 entries, each non-null with a positive id and no id
                // repeated.
                if (parts[2] != GameSaveSettingsStore.Key(dlc.GameId) + ".json" || dlc.SteamId <= 0 || dlc.Items is null || dlc.Items.Length > 2500 ||
                    dlc.Items.Any(p => p is null || p.Id <= 0) || dlc.Items.Select(p => p.Id).Distinct().Count() != dlc.Items.Length) throw InvalidRestore();
                foreach (var item in dlc.Items) { PlayerDataFormat.Name(item.Name, 2000); PublicUrl(item.ImageUrl); Asset(item.ArtworkPath, manifestPaths, false); }
            }
            else if (parts.Length == 3 && parts[1] == "Trailers")
            {
                var trailer = ReadLegacy<TrailerChoice>(json, true);
                PlayerDataFormat.Identifier(trailer.GameId, 512);
                // Video ids must already be in the form YouTubeTrailer.VideoId returns, so any id
                // it would change is refused; at most 100 videos are allowed.
                if (parts[2] != GameSaveSettingsStore.Key(trailer.GameId) + ".json" || (trailer.VideoId is { } id && YouTubeTrailer.VideoId(id) != id) ||
                    (trailer.Videos is not null && (trailer.Videos.Length > 100 || trailer.Videos.Any(p => p is null || YouTubeTrailer.VideoId(p.VideoId) != p.VideoId)))) throw InvalidRestore();
            }
            else if (parts.Length == 3 && parts[1] == "Metadata" && parts[2].EndsWith(".crop.json", StringComparison.Ordinal))
            {
                // The name must be a 24-character uppercase hex key followed by "-cover" or
                // "-hero" and ".png.crop.json".
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[2], "^[A-F0-9]{24}-(cover|hero)\\.png\\.crop\\.json$")) throw InvalidRestore();
                // "K-cover.png.crop.json" gives the game key "K" and the artwork "cover"; any
                // other name that passed the pattern gives "hero".
                var gameKey = parts[2][..24]; var artwork = parts[2].Contains("-cover.", StringComparison.Ordinal) ? "cover" : "hero";
                var value = ReadLegacy<GameMetadataStore.CropSelection>(json, true);
                // The source file must name the same key and artwork with a 32-character lowercase
                // hex part and a png, jpg, jpeg or webp ending, and the crop's X, Y and Zoom must
                // be finite numbers.
                if (!referencedKeys.Contains(gameKey) || parts[2] != gameKey + "-" + artwork + ".png.crop.json" || value.Crop is null ||
                    !System.Text.RegularExpressions.Regex.IsMatch(value.SourceFile ?? "", "^" + gameKey + "-" + artwork + "-[a-f0-9]{32}\\.source\\.(png|jpe?g|webp)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)) ||
                    !double.IsFinite(value.Crop.X) || !double.IsFinite(value.Crop.Y) || !double.IsFinite(value.Crop.Zoom)) throw InvalidRestore();
            }
            else if (parts.Length == 3 && parts[1] == "Music")
            {
                var bookmark = PlayerDataFormat.Deserialize<BackupMusicBookmark>(json);
                // A music bookmark follows the owner rule used for local saves: a restored owner,
                // or a tombstoned profile or group.
                if (!owners.Contains(bookmark.OwnerId) && !tombstones.Any(p => p.Id == bookmark.OwnerId && p.Kind is "profile" or "group")) throw InvalidRestore();
            }
            else if (entry.Path == "Bibliotek/assets.json")
            {
                var values = PlayerDataFormat.Deserialize<BackupAssetReference[]>(json);
                // Names are compared ignoring case, so "A.jpg" and "a.jpg" count as a duplicate.
                HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
                foreach (var reference in values)
                {
                    PlayerDataFormat.Identifier(reference.GameId, 512);
                    Asset(reference.RelativePath, manifestPaths, true);
                    var key = GameSaveSettingsStore.Key(reference.GameId);
                    // Each reference must fit one kind: store artwork named as 64 lowercase hex
                    // characters plus ".image", game artwork "K.jpg", cover or hero "K-cover.png"
                    // or "K-hero.png", or a crop source matching the crop-file pattern, where K is
                    // the key of a referenced game.
                    if (!(reference.Kind == "store_artwork" && reference.GameId == "store" && System.Text.RegularExpressions.Regex.IsMatch(reference.Name, "^[a-f0-9]{64}\\.image$")) &&
                        !(reference.Kind == "artwork" && referencedGames.Contains(reference.GameId) && reference.Name == key + ".jpg") &&
                        !(reference.Kind is "cover" or "hero" && referencedGames.Contains(reference.GameId) && reference.Name == key + "-" + reference.Kind + ".png") &&
                        !(reference.Kind == "crop_source" && referencedGames.Contains(reference.GameId) && System.Text.RegularExpressions.Regex.IsMatch(reference.Name, "^" + key + "-(cover|hero)-[a-f0-9]{32}\\.source\\.(png|jpe?g|webp)$")) ||
                        !names.Add(reference.Name)) throw InvalidRestore();
                }
            }
        }
    }
    /// <summary>
    /// One exception type and message for every refusal, so callers cannot tell which rule failed.
    /// </summary>
    private static InvalidDataException InvalidRestore() => new("Backupmetadata kræver en kendt identitet, reference og kompatibel gendannelsesregel. Originalen er bevaret.");
    /// <summary>
    /// An empty path is allowed unless required; a given path must pass RelativePath, lie under
    /// "Assets/images/" and be listed in the manifest.
    /// </summary>
    private static void Asset(string? path, HashSet<string> available, bool required = false)
    {
        if (string.IsNullOrEmpty(path)) { if (required) throw InvalidRestore(); return; }
        PlayerDataFormat.RelativePath(path);
        if (!path.StartsWith("Assets/images/", StringComparison.Ordinal) || !available.Contains(path)) throw InvalidRestore();
    }
    private static void PublicUrl(string value, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(value)) { if (required) throw InvalidRestore(); return; }
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) throw InvalidRestore();
    }
    /// <summary>
    /// A null array is refused, so optional lists are checked for null by callers. The array may
    /// hold at most maximum elements, each non-null, no longer than 8000 characters and free of
    /// control characters other than tab, line feed and carriage return.
    /// </summary>
    private static void Strings(string[]? values, int maximum)
    {
        if (values is null || values.Length > maximum || values.Any(p => p is null || p.Length > 8000 || p.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r'))) throw InvalidRestore();
    }
    /// <summary>
    /// A missing identity is accepted; a present one needs both a provider and an id.
    /// </summary>
    private static void ValidateIdentity(MetadataIdentity? value)
    {
        if (value is null) return;
        PlayerDataFormat.Identifier(value.Provider, 128);
        PlayerDataFormat.Identifier(value.Id, 512);
    }
    private static void ValidateInformation(GameInformation value)
    {
        PlayerDataFormat.Identifier(value.Id, 512);
        // Wrapping the title in a one-element array makes it required, at most 8000 characters and
        // free of stray control characters.
        Strings([value.Title], 1);
        Strings(value.Genres, 128);
        Strings(value.Developers, 512);
        Strings(value.Publishers, 512);
        Strings(value.Aliases, 2000);
        // Description, ExternalIds and Sources are required, Sources is capped at 2000 non-null
        // entries, and a Metacritic value outside 0 to 100 is refused.
        if (value.Description is null || value.ExternalIds is null || value.Sources is null || value.Sources.Length > 2000 || value.Sources.Any(p => p is null) ||
            value.Metacritic is < 0 or > 100) throw InvalidRestore();
        foreach (var identifier in value.ExternalIds) { PlayerDataFormat.Identifier(identifier.Key, 128); PlayerDataFormat.Identifier(identifier.Value, 512); }
        foreach (var source in value.Sources) { PlayerDataFormat.Identifier(source.Name, 128); PublicUrl(source.Url, true); }
        PublicUrl(value.CoverUrl);
        PublicUrl(value.MetacriticUrl);
        PublicUrl(value.TrailerUrl);
        ValidateReviews(value.Reviews);
    }
    /// <summary>
    /// Unlike ValidateInformation, the list fields are optional here and the title goes through
    /// Name instead of Strings.
    /// </summary>
    private static void ValidateContribution(MetadataContribution value)
    {
        PlayerDataFormat.Identifier(value.Provider, 128);
        PlayerDataFormat.Identifier(value.SourceId, 512);
        PlayerDataFormat.Name(value.Title, 2000);
        if (value.Genres is not null) Strings(value.Genres, 128);
        if (value.Developers is not null) Strings(value.Developers, 512);
        if (value.Publishers is not null) Strings(value.Publishers, 512);
        if (value.Aliases is not null) Strings(value.Aliases, 2000);
        PublicUrl(value.Url);
        PublicUrl(value.CoverUrl);
        PublicUrl(value.MetacriticUrl);
        PublicUrl(value.TrailerUrl);
        ValidateReviews(value.Reviews);
    }
    /// <summary>
    /// A missing review list is accepted; a present one holds at most 2000 non-null reviews, each
    /// with a publication name and a required URL.
    /// </summary>
    private static void ValidateReviews(CriticReview[]? values)
    {
        if (values is null) return;
        if (values.Length > 2000 || values.Any(p => p is null)) throw InvalidRestore();
        foreach (var review in values) { PlayerDataFormat.Name(review.Publication, 2000); PublicUrl(review.Url, true); }
    }
    /// <summary>
    /// A gallery must exist, with at most 100 candidates and distinct ids. Width and height must
    /// not be negative, the local path is optional but must be a listed asset, and the source page
    /// must be a public URL when given.
    /// </summary>
    private static void ValidateGallery(GameArtworkCandidate[] values, HashSet<string> available)
    {
        if (values is null || values.Length > 100 || values.Any(p => p is null) || values.Select(p => p.Id).Distinct().Count() != values.Length) throw InvalidRestore();
        foreach (var candidate in values) { PlayerDataFormat.Identifier(candidate.Id, 512); if (candidate.Width < 0 || candidate.Height < 0) throw InvalidRestore(); Asset(candidate.Path, available); PublicUrl(candidate.SourcePage); }
    }
}
