using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed partial class CartridgeBackup
{
    /// <summary>Læser og afviser ændret indhold før et bundt kan ændre databasen.</summary>
    public static CartridgeBackupManifest ReadManifest(string root)
    {
        var normalized = CartridgeFolderValidation.Normalize(root);
        var manifest = PlayerDataFormat.Deserialize<CartridgeBackupManifest>(ReadHeld(Path.Combine(normalized, ManifestName), MaximumManifestBytes));
        // Rejects any manifest this build cannot fully interpret: only format 1, only the two
        // known coverage values, and every list must be present, non-null per entry and within its
        // size cap, so later loops never see null arrays or null elements.
        if (manifest.FormatVersion != 1 || manifest.PlayerCoverage is not ("source_and_local" or "local_only") || manifest.Files is null ||
            manifest.Files.Length > MaximumFiles || manifest.Files.Any(p => p is null) || manifest.Missing is null || manifest.Missing.Length > MaximumFiles ||
            manifest.Missing.Any(p => p is null) || manifest.LocalSaves is null || manifest.LocalSaves.Length > 25000 || manifest.LocalSaves.Any(p => p is null))
            throw new InvalidDataException("Backupformatet kræver en kompatibel appversion.");
        RequireId(manifest.BackupId);
        PlayerDataFormat.Identifier(manifest.LibraryId, 128);
        // Paths are compared case-insensitively, so two entries differing only in letter case
        // count as a duplicate and are rejected; this matters when the bundle is extracted onto a
        // case-insensitive file system.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            PlayerDataFormat.RelativePath(file.Path);
            // AllowedContent runs after RelativePath has checked the shape, and the prefix check
            // is ordinal, so "bibliotek/x" is refused. A negative byte count or a malformed hash
            // rejects the whole manifest rather than a single file.
            if (!AllowedContent(file.Path) || !paths.Add(file.Path) || !HashValid(file.Sha256) || file.Bytes < 0)
                throw new InvalidDataException("Backupoversigten har en ukendt eller gentaget fil.");
        }
        foreach (var missing in manifest.Missing)
        {
            // Only these four limitation kinds are understood; any other value means a newer or
            // altered manifest, which is refused instead of skipped.
            if (missing.Kind is not ("shared_data_unavailable" or "remote_save" or "local_save" or "asset"))
                throw new InvalidDataException("Backupoversigten har en ukendt begrænsning.");
            PlayerDataFormat.RelativePath(missing.RelativePath);
        }
        var operations = new HashSet<string>(StringComparer.Ordinal);
        var heads = new HashSet<string>(StringComparer.Ordinal);
        foreach (var local in manifest.LocalSaves)
        {
            RequireId(local.OperationId);
            PlayerDataFormat.Identifier(local.PlaythroughId, 128);
            // Each operation id may appear once. A journal-only save can never be a head, and each
            // playthrough may have at most one head. Every local save must also have its
            // intent.json listed in Files, so a save without an intent on disk cannot pass.
            if (!operations.Add(local.OperationId) || local.JournalOnly && local.IsHead || local.IsHead && !heads.Add(local.PlaythroughId) ||
                !paths.Contains($"Lokale fremskridt/{local.OperationId}/intent.json"))
                throw new InvalidDataException("Backupoversigtens lokale saves kræver gennemgang.");
        }
        return manifest;
    }

    /// <summary>
    /// Any manifest file outside these four top-level folders is rejected, which keeps a bundle
    /// from writing anywhere else under the restore root.
    /// </summary>
    private static bool AllowedContent(string path) =>
        path.StartsWith("Spillerdata/", StringComparison.Ordinal) || path.StartsWith("Lokale fremskridt/", StringComparison.Ordinal) ||
        path.StartsWith("Bibliotek/", StringComparison.Ordinal) || path.StartsWith("Assets/", StringComparison.Ordinal);

    private void CaptureMetadata(
        string root,
        string recovery,
        List<BackupMissing> missing,
        string[] ownerIds,
        bool includeNetworkAssets)
    {
        var runtime = CartridgeRuntimeData.Location(_deviceRoot);
        // Asset paths already recorded as missing by the previous import are collected here, so an
        // asset that was absent at import time can be recognised as inherited.
        var inherited = runtime is null
            ? new HashSet<string>()
            : RestorationStatus(runtime.ImportId).Missing.Where(p => p.Kind == "asset").Select(p => p.RelativePath).ToHashSet(StringComparer.Ordinal);
        string? CaptureAsset(string? sourcePath, string assetName) =>
            CaptureImage(sourcePath, assetName, root, missing, includeNetworkAssets, inherited);
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, path, specs) in new[]
        {
            ("catalog", Path.Combine(_storageRoot, "catalog.sqlite"), CatalogTables),
            ("store", Path.Combine(_storageRoot, "store.sqlite"), StoreTables),
            ("information", Path.Combine(_storageRoot, "information.sqlite"), InformationTables),
            ("public-information", Path.Combine(_storageRoot, "public-information", "information.sqlite"), InformationTables),
            ("library", Path.Combine(_storageRoot, "library.sqlite"), LibraryTables)
        })
        {
            // The path is checked before the existence test, so an invalid storage location fails
            // even when the database file is absent.
            PlaythroughLibrary.CheckPath(path);
            if (!File.Exists(path)) continue;
            // Rows are read from a snapshot copy placed under recovery, never from the live
            // database, so exports are not affected by concurrent writes.
            using var db = ReadDatabase(SnapshotDatabase(path, recovery, $"{name}.sqlite"));
            if (name == "catalog")
            {
                // LIMIT is one above the cap, so a table with more rows than MaximumFiles reaches
                // the count check below and throws instead of being silently truncated.
                using var command = db.CreateCommand(); command.CommandText = "SELECT id,install_path FROM games LIMIT 100001";
                using var rows = command.ExecuteReader();
                while (rows.Read()) { if (paths.Count >= MaximumFiles) throw new InvalidDataException("Spiloversigten er for stor."); paths.Add(rows.GetString(0), rows.GetString(1)); }
            }
            foreach (var spec in specs)
            {
                var exported = ExportTable(db, name, spec);
                if (exported is null) continue;
                // Every exported game id becomes an identity, so metadata, artwork, DLC and
                // trailers are captured even for games that have no legacy metadata file.
                if (name == "catalog" && spec.Name == "games") foreach (var row in exported.Rows) identities.Add(row[0].GetString()!);
                WriteNew(Child(root, $"Bibliotek/Databaser/{name}/{spec.Name}.json"), PlayerDataFormat.Serialize(exported));
            }
            if (name == "library") ExportLibraryImages(db, root);
        }
        var assetReferences = new List<BackupAssetReference>();
        var metadataRoot = Path.Combine(_storageRoot, "metadata");
        if (Directory.Exists(metadataRoot))
        {
            using var metadataLease = new PlayerDataDirectoryLease(metadataRoot, false);
            var metadataCount = 0;
            foreach (var file in Directory.EnumerateFiles(metadataRoot))
            {
                if (++metadataCount > MaximumFiles) throw new InvalidDataException("Spilmetadataoversigten er for stor.");
                // Only files named as 24 uppercase hex characters plus .json are treated as game
                // metadata; other files still count toward the cap but are ignored.
                if (!Regex.IsMatch(Path.GetFileName(file), @"^[A-F0-9]{24}\.json$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))) continue;
                var value = ReadLegacy<GameMetadata>(ReadHeld(file, 1024 * 1024));
                // The file name must equal the key derived from the GameId inside it, so a file
                // copied or renamed under another game's key is rejected.
                if (GameSaveSettingsStore.Key(value.GameId) + ".json" != Path.GetFileName(file))
                    throw new InvalidDataException("Spilmetadatafilens identitet er ukendt.");
                identities.Add(value.GameId);
            }
        }
        // Ordinal ordering makes the output sequence stable across runs for the same set of
        // identities.
        foreach (var id in identities.Order(StringComparer.Ordinal))
        {
            var key = GameSaveSettingsStore.Key(id);
            var legacy = Path.Combine(metadataRoot, key + ".json");
            if (File.Exists(legacy))
            {
                var metadata = ReadLegacy<GameMetadata>(ReadHeld(legacy, 1024 * 1024));
                if (metadata.GameId != id) throw new InvalidDataException("Spilmetadata tilhører en anden identitet.");
                var metadataArtwork = CaptureAsset(metadata.ArtworkPath, $"metadata/{key}.jpg");
                // The artwork path is replaced by the captured asset's location, so the bundle
                // never points back into the device's storage.
                WriteLegacy(root, $"Bibliotek/Metadata/{key}.json", metadata with { ArtworkPath = metadataArtwork });
            }
            var artworkFile = Path.Combine(metadataRoot, key + ".jpg");
            if (File.Exists(artworkFile))
            {
                var output = CaptureAsset(artworkFile, $"metadata/{key}.jpg");
                if (output is not null)
                    assetReferences.Add(new BackupAssetReference(id, "artwork", key + ".jpg", output));
            }
            foreach (var pair in new[] { ("cover", ".png"), ("hero", ".png") })
            {
                var name = $"{key}-{pair.Item1}{pair.Item2}"; var file = Path.Combine(metadataRoot, name);
                if (File.Exists(file))
                {
                    var output = CaptureAsset(file, $"metadata/{name}");
                    if (output is not null) assetReferences.Add(new BackupAssetReference(id, pair.Item1, name, output));
                }
                var crop = file + ".crop.json";
                // A crop file next to the image takes precedence; the imported-media copy is only
                // the fallback.
                if (!File.Exists(crop))
                    crop = Path.Combine(_storageRoot, "imported-media", "crops", name + ".crop.json");
                if (File.Exists(crop))
                {
                    var data = ReadLegacy<GameMetadataStore.CropSelection>(ReadHeld(crop, MaximumIntentBytes));
                    // The crop source must belong to this key and slot and use a 32-hex suffix,
                    // for example "<key>-cover-<32 hex>.source.png". This stops a crop file from
                    // pulling in an arbitrary file from metadataRoot.
                    if (data.Crop is null || !Regex.IsMatch(data.SourceFile, $"^{Regex.Escape(key)}-{Regex.Escape(pair.Item1)}-[a-f0-9]{{32}}\\.source\\.(png|jpe?g|webp)$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
                        throw new InvalidDataException("Artworkets beskæringskilde kræver gennemgang.");
                    var sourceBackup = CaptureAsset(Path.Combine(metadataRoot, data.SourceFile), $"metadata/{data.SourceFile}");
                    if (sourceBackup is not null) assetReferences.Add(new BackupAssetReference(id, "crop_source", data.SourceFile, sourceBackup));
                    WriteLegacy(root, $"Bibliotek/Metadata/{name}.crop.json", data);
                }
            }
            CaptureGalleries(id, key, metadataRoot, root, missing, includeNetworkAssets);
            var dlc = Path.Combine(_storageRoot, "dlc", key + ".json");
            if (File.Exists(dlc))
            {
                var data = ReadLegacy<GameDlcCatalog>(ReadHeld(dlc, 1024 * 1024));
                if (data.GameId != id || data.Items is null || data.Items.Length > 2500 || data.Items.Any(p => p is null))
                    throw new InvalidDataException("DLC-metadata kræver gennemgang.");
                WriteLegacy(root, $"Bibliotek/Dlc/{key}.json", data with { Items = data.Items.Select(p => p with { ArtworkPath = CaptureAsset(p.ArtworkPath, $"dlc/{key}-{p.Id}.jpg") }).ToArray() });
            }
            var trailer = Path.Combine(_storageRoot, "trailers", key + ".json");
            if (File.Exists(trailer))
            {
                var data = ReadLegacy<TrailerChoice>(ReadHeld(trailer, 1024 * 1024));
                // Each video id must survive YouTubeTrailer.VideoId unchanged, so only ids already
                // in normalised form are accepted, never full links or altered values.
                if (data.GameId != id || data.VideoId is not null && YouTubeTrailer.VideoId(data.VideoId) != data.VideoId ||
                    data.Videos is not null && (data.Videos.Length > 100 || data.Videos.Any(p => p is null || YouTubeTrailer.VideoId(p.VideoId) != p.VideoId)))
                    throw new InvalidDataException("Videovalget kræver gennemgang.");
                WriteLegacy(root, $"Bibliotek/Trailers/{key}.json", data);
            }
        }
        foreach (var owner in ownerIds)
        {
            var native = Path.Combine(_deviceRoot, "music", GameSaveSettingsStore.Key(owner) + ".json");
            // A native bookmark takes precedence. The imported copy is only used when no native
            // file exists, and it must still be flagged as needing media relocation.
            if (!File.Exists(native))
            {
                var importedBookmark = Path.Combine(_storageRoot, "imported-media", "music", GameSaveSettingsStore.Key(owner) + ".json");
                if (File.Exists(importedBookmark))
                {
                    var data = PlayerDataFormat.Deserialize<BackupMusicBookmark>(ReadHeld(importedBookmark, 8192));
                    if (data.OwnerId != owner || data.RequiresMediaRelocation is false)
                        throw new InvalidDataException("Det importerede musikvalg kræver gennemgang.");
                    PlayerDataFormat.Identifier(data.GameId, 512); PlayerDataFormat.RelativePath(data.TrackRelativePath);
                    WriteNew(Child(root, $"Bibliotek/Music/{GameSaveSettingsStore.Key(owner)}.json"), PlayerDataFormat.Serialize(data));
                }
                continue;
            }
            var music = ReadLegacy<MusicBookmark>(ReadHeld(native, 8192));
            PlayerDataFormat.Identifier(music.GameId, 512);
            if (!double.IsFinite(music.Position) || music.Position < 0 || !double.IsFinite(music.Duration) || music.Duration < 0 || string.IsNullOrWhiteSpace(music.TrackPath))
                throw new InvalidDataException("Musikbogmærket kræver gennemgang.");
            // By default only the file name is kept. A path relative to the game folder is used
            // only when both paths are absolute and the track lies strictly inside the install
            // folder, so absolute device paths never enter the bundle.
            var relative = Path.GetFileName(music.TrackPath);
            if (paths.TryGetValue(music.GameId, out var installPath) && Path.IsPathFullyQualified(installPath) &&
                Path.IsPathFullyQualified(music.TrackPath))
            {
                var trackPath = Path.GetFullPath(music.TrackPath);
                var gameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath));
                // Appending the separator stops a sibling folder such as "Game2" from matching an
                // install folder named "Game".
                if (trackPath.StartsWith(gameRoot + Path.DirectorySeparatorChar, PathComparison))
                    relative = Path.GetRelativePath(installPath, music.TrackPath).Replace('\\', '/');
            }
            PlayerDataFormat.RelativePath(relative);
            WriteNew(Child(root, $"Bibliotek/Music/{GameSaveSettingsStore.Key(owner)}.json"), PlayerDataFormat.Serialize(new BackupMusicBookmark(owner, music.GameId, relative, music.Position, music.Duration, true)));
        }
        var archives = Path.Combine(_deviceRoot, "game-archives.json");
        var imported = Path.Combine(_storageRoot, "imported-media", "archives.json");
        var archiveReferences = new List<BackupArchiveReference>();
        if (File.Exists(imported))
        {
            var values = PlayerDataFormat.Deserialize<BackupArchiveReference[]>(ReadHeld(imported, MaximumMetadataBytes));
            if (values is null || values.Length > MaximumFiles || values.Any(p => p is null || p.Bytes < 0))
                throw new InvalidDataException("De importerede arkivreferencer kræver gennemgang.");
            archiveReferences.AddRange(values);
        }
        if (File.Exists(archives))
        {
            var values = ReadLegacy<GameArchive[]>(ReadHeld(archives, MaximumMetadataBytes));
            if (values.Length > MaximumFiles || values.Any(p => p is null))
                throw new InvalidDataException("Arkivoversigten er for stor.");
            archiveReferences.AddRange(values.Select(p => new BackupArchiveReference(
                p.GameId,
                Path.GetFileName(p.Path),
                p.Bytes,
                p.ModifiedUtc,
                p.PackageId,
                p.PackageVersion,
                p.PackageVariant)));
        }
        // The archive list is written whenever either source exists, even if the combined list
        // ends up empty. Distinct removes records that appear in both the imported and the native
        // list.
        if (File.Exists(archives) || File.Exists(imported))
            WriteNew(
                Child(root, "Bibliotek/arkiver.json"),
                PlayerDataFormat.Serialize(archiveReferences.Distinct()
                    .ToArray()));
        var artwork = Path.Combine(_storageRoot, "store-artwork");
        if (Directory.Exists(artwork))
        {
            using var artworkLease = new PlayerDataDirectoryLease(artwork, false);
            var artworkCount = 0;
            foreach (var file in Directory.EnumerateFiles(artwork))
            {
                if (++artworkCount > MaximumFiles) throw new InvalidDataException("Artworkoversigten er for stor.");
                var name = Path.GetFileName(file);
                // Only content-addressed names of 64 lowercase hex characters with .image are
                // captured; other files still count toward the cap.
                if (!Regex.IsMatch(name, @"^[a-f0-9]{64}\.image$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))) continue;
                var output = CaptureAsset(file, $"store-artwork/{name}");
                if (output is not null) assetReferences.Add(new BackupAssetReference("store", "store_artwork", name, output));
            }
        }
        // The asset index is always written, even when empty, so a restore can tell "no assets"
        // apart from a missing index.
        WriteNew(Child(root, "Bibliotek/assets.json"), PlayerDataFormat.Serialize(assetReferences));
    }

    private void CaptureGalleries(
        string id,
        string key,
        string metadataRoot,
        string root,
        List<BackupMissing> missing,
        bool includeNetworkAssets)
    {
        var galleryRoot = Path.Combine(metadataRoot, key + "-gallery");
        // Gallery images are public web images cached in the gallery folder. Each is captured
        // under its file name; an image that cannot be captured keeps its entry without a file.
        GameArtworkCandidate[] CapturePublicImages(GameArtworkCandidate[] images) =>
            images?.Select(p => p with { Path = CaptureImage(p.Path, $"gallery/{key}/{Path.GetFileName(p.Path)}", root, missing,
                includeNetworkAssets, new HashSet<string>()) ?? "" }).ToArray();
        foreach (var name in new[] { "gallery.json", "steam-gallery.json", "LaunchBox.json", "TheGamesDB.json", "MobyGames.json" })
        {
            var file = Path.Combine(galleryRoot, name);
            if (!File.Exists(file)) continue;
            var json = ReadHeld(file, 1024 * 1024);
            if (name is "gallery.json" or "steam-gallery.json")
            {
                var value = ReadLegacy<GameArtworkGallery>(json);
                WriteLegacy(root, $"Bibliotek/Gallery/{key}/{name}", value with { Images = CapturePublicImages(value.Images) });
            }
            else
            {
                var value = ReadLegacy<WebArtworkGallery>(json);
                WriteLegacy(root, $"Bibliotek/Gallery/{key}/{name}", value with { Images = CapturePublicImages(value.Images) });
            }
        }
    }

    /// <summary>
    /// Copies one local image into the capture as Assets/images/&lt;assetName&gt; and returns that
    /// manifest path. A source that is absent, not a local file path (a web address, say), or on a
    /// network path while network assets are excluded becomes a missing "asset" entry and null. No
    /// source gives null; an asset the restored backup behind this runtime already lacked stays
    /// recorded as missing. The same asset name captured twice must have the same content.
    /// </summary>
    private static string? CaptureImage(string? source, string assetName, string root, List<BackupMissing> missing,
        bool includeNetworkAssets, IReadOnlySet<string> inherited)
    {
        var relative = "Assets/images/" + assetName;
        void Missing() { if (!missing.Contains(new("asset", relative))) missing.Add(new("asset", relative)); }
        if (string.IsNullOrWhiteSpace(source)) { if (inherited.Contains(relative)) Missing(); return null; }
        var usable = Path.IsPathFullyQualified(source) && (includeNetworkAssets || !NetworkPath(source)) && File.Exists(source);
        var target = Child(root, relative);
        if (File.Exists(target))
        {
            if (usable && Describe(source, relative) != Describe(target, relative))
                throw new InvalidDataException("To billeder har samme plads i backuppen. Originalerne er bevaret.");
            return relative;
        }
        if (!usable) { Missing(); return null; }
        CopyHeld(source, target, Describe(source, relative));
        return relative;
    }

    /// <summary>Læser snapshotet uden brug af det kørende bibliotek.</summary>
    private static T ReadLegacy<T>(string json, bool validatePublic = true)
    {
        // The text is first parsed with the strict player-data parser, so malformed JSON is
        // refused before the more lenient LegacyJson options see it.
        PlayerDataFormat.Deserialize<JsonElement>(json);
        var value = JsonSerializer.Deserialize<T>(json, LegacyJson) ?? throw new InvalidDataException("Metadatafilen er tom.");
        // The check runs on the re-serialised object rather than the raw text, so only properties
        // that the type actually keeps are inspected.
        if (validatePublic) ValidatePublicJson(JsonSerializer.SerializeToElement(value));
        return value;
    }

    private static void ValidatePublicJson(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object) foreach (var property in value.EnumerateObject())
        {
            // The match is a substring check, so names like "user_password" or "sessionCookie" are
            // refused as well.
            if (new[] { "password", "credential", "apikey", "access_token", "refresh_token", "cookie", "pin_hash" }
                .Any(p => property.Name.Contains(p, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Credentials kræver særskilt recovery og må ikke indgå i USB-metadata.");
            ValidatePublicJson(property.Value);
        }
        if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) ValidatePublicJson(item);
        if (value.ValueKind == JsonValueKind.String && Uri.TryCreate(value.GetString(), UriKind.Absolute, out var url) &&
            url.Scheme is "http" or "https")
        {
            // Only absolute http and https strings are inspected. Any user-info part, or any query
            // parameter name from this list, compared without regard to case, refuses the file.
            if (url.UserInfo.Length > 0 || url.Query.TrimStart('?').Split('&').Select(p => Uri.UnescapeDataString(p.Split('=')[0]))
                .Any(p => new[] { "key", "apikey", "api_key", "token", "access_token", "auth", "authorization", "password", "signature", "sig" }.Contains(p, StringComparer.OrdinalIgnoreCase)))
                throw new InvalidDataException("En metadatalink indeholder private adgangsoplysninger. Originalen er bevaret.");
        }
    }

    private static void WriteLegacy<T>(string root, string relative, T value)
    {
        var text = JsonSerializer.Serialize(value);
        // The check runs on the final value before anything is written, so a credential can never
        // reach the bundle even when it comes from a field changed after reading.
        ValidatePublicJson(JsonSerializer.SerializeToElement(value));
        WriteNew(Child(root, relative), text);
    }
}
