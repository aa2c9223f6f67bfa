/*
 * Exports a legacy save library into a new tree of JSON documents and copied save files under an
 * output folder. Build first snapshots the profile database into the recovery folder and checks
 * that no publish or transfer was left half done. It then registers each profile and player group
 * as an owner. For each playthrough it copies every branch's save files out of the revision
 * archives, checking every byte against recorded SHA-256 digests, and writes the playthrough,
 * settings and library documents. Finally it rescans the legacy library and fails if anything
 * changed during the run. Inventory and Verify fingerprint a directory tree so a caller can later
 * confirm that it is unchanged.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.IO.Compression;

namespace LorroVel;

internal static class LegacyPlayerDataExport
{
    /// <summary>
    /// Rewinds before hashing because callers hash the same stream more than once, and hash a file
    /// right after writing to it, which leaves its position at the end.
    /// </summary>
    static string Hash(Stream stream, CancellationToken ct = default)
    {
        stream.Position = 0;
        return MigrationDataRead.Hash(stream, ct);
    }

    /// <summary>
    /// Walks the tree depth first, holding a lease on each directory while its entries are read. It
    /// returns one path, hash and length record per file. Paths are relative to root and use
    /// forward slashes.
    /// </summary>
    internal static CurrentSaveFile[] Inventory(string root, CancellationToken ct = default)
    {
        PlaythroughLibrary.CheckPath(root);
        var values = new List<CurrentSaveFile>();
        void Walk(string directory)
        {
            using var lease = new PlayerDataDirectoryLease(directory, false);
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                PlaythroughLibrary.CheckPath(entry);
                if (Directory.Exists(entry)) { Walk(entry); continue; }
                // The check runs before each add, so 100,000 files are accepted and the 100,001st
                // throws.
                if (values.Count >= 100_000) throw new InvalidDataException("Migrationssættet indeholder for mange filer.");
                var path = Path.GetRelativePath(root, entry).Replace('\\', '/'); PlayerDataFormat.RelativePath(path);
                using var file = new MigrationReadFile(entry, false);
                values.Add(new(path, Hash(file.Stream, ct), file.Stream.Length));
            }
        }
        Walk(root);
        // The walk is ordinal per directory, so the result is sorted again by full path. With a
        // directory "a" holding "x" and a file "a-b", the walk yields "a/x" then "a-b". Ordinal
        // full-path order puts "a-b" first, because '-' sorts before '/'.
        return [.. values.OrderBy(p => p.Path, StringComparer.Ordinal)];
    }

    internal static void Verify(string root, CurrentSaveFile[] expected)
    {
        // Expected may come in any order. It is sorted the same way as Inventory's result, then
        // compared element by element with the record type's default equality.
        if (!Inventory(root).SequenceEqual(expected.OrderBy(p => p.Path, StringComparer.Ordinal))) throw new IOException("Migrationsfilerne er ændret. Begge grundlag er bevaret; ingen gamle saves gendannes.");
    }

    /// <summary>
    /// Source is the legacy root and output the export destination. Recovery receives the profile
    /// database snapshot, library is the exported library identifier, and selection supplies the
    /// active or newly created player. Every file written uses CreateNew, so an existing file at a
    /// target path makes the export throw.
    /// </summary>
    internal static void Build(string source, string output, string recovery, string library, CartridgeSetupProfile selection)
    {
        PlayerDataFormat.Identifier(library);
        using var sourceLease = new PlayerDataDirectoryLease(source, false);
        // Opened files are collected in files and stay open until the finally block disposes them
        // in reverse order.
        using var snapshot = File.Exists(Path.Combine(source, "profiles.sqlite")) ? new MigrationReadFile(Path.Combine(source, "profiles.sqlite")) : null;var files = new List<MigrationReadFile>();
        var legacyLibrary = new PlaythroughLibrary(source); var revisions = legacyLibrary.Scan();
        // Run here and again after all writes. Together with the rescan at the end, this brackets
        // the export so that legacy changes made during it are detected.
        AuditUnfinished(legacyLibrary.Root);
        // ToDictionary throws if two scanned revisions share an id.
        var sourceRecords = revisions.ToDictionary(p => p.Revision.Id, p => p, StringComparer.Ordinal);
        var owners = new Dictionary<string, (string FinalName, string Name)>(StringComparer.Ordinal);
        // Every profile read from the database is flagged true. Only a profile created here from
        // the selection is flagged false, and it starts with activity 0.
        var profiles = ReadProfiles(source, recovery);
        if (selection.Create && profiles.All(p => p.Profile.Id != selection.Id)) profiles.Add((new(PlayerDataFormat.Version, selection.Id, selection.Name, 0), false));
        if (profiles.Count == 0) throw new InvalidDataException("Opret eller vælg en profil først.");
        // Keyed by owner id. AddOwner creates each empty list, so the later lookups by owner id
        // rely on that owner being registered.
        var settings = new Dictionary<string, List<SelectedPlaythrough>>(StringComparer.Ordinal);
        try
        {

            foreach (var scanned in revisions)
            {
                var revision = scanned.Revision;
                var revisionPath = Path.Combine(scanned.Folder, "revision.json");
                files.Add(new MigrationReadFile(revisionPath));
                // Re-reads each revision file through the strict reader and compares its
                // serialized form with the scanned copy. Any edit made since Scan is caught.
                if (JsonSerializer.Serialize(ReadLegacy<PlaythroughRevision>(revisionPath)) != JsonSerializer.Serialize(revision))
                    throw new IOException("Legacyoversigten er ændret under klargøringen.");
            }
            // Only the top level of each folder is opened. Subfolders are not searched.
            foreach (var dir in new[] { "playthrough-state", "player-groups" })
            {
                var stateDir = Path.Combine(source, dir);
                PlaythroughLibrary.CheckPath(stateDir);
                if (Directory.Exists(stateDir))
                    foreach (var f in Directory.EnumerateFiles(stateDir, "*.json"))
                        files.Add(new MigrationReadFile(f));
            }
            // Profiles are registered before groups so that group members can be checked against
            // them.
            foreach (var p in profiles)
            {
                var profile = p.Profile;
                AddOwner(profile.Id, profile.Name, false, null, profile.LastActive);
            }
            var groups = new Dictionary<string, CartridgeProfile[]>(StringComparer.Ordinal);
            var playerGroups = Path.Combine(source, "player-groups");
            if (Directory.Exists(playerGroups)) foreach (var file in Directory.GetFiles(playerGroups, "*.json"))
            {
                var saved = ReadLegacy<CartridgeProfile[]>(file);
                var identity = PlayerGroups.Identity(saved);
                // A group file is accepted only when its stored identity is a group id and its
                // file name equals the settings-store key of that id.
                if (!PlayerGroups.IsGroup(identity.Id) || Path.GetFileNameWithoutExtension(file) != GameSaveSettingsStore.Key(identity.Id))
                    throw new InvalidDataException("Spillergruppens gemte identitet kræver gennemgang.");
                groups.Add(identity.Id, saved);
            }
            // Each group-owned revision must have the same member set as the saved group, compared
            // as sorted ids. The revision's players then replace the stored entry. Every later
            // revision of that group is therefore compared against the previous one, and groups
            // that appear only in revisions are added too.
            foreach (var scanned in revisions.Where(p => PlayerGroups.IsGroup(p.Revision.ProfileId)))
            {
                if (groups.TryGetValue(scanned.Revision.ProfileId, out var saved)
                    && !saved.Select(p => p.Id).Order().SequenceEqual(scanned.Revision.Players.Select(p => p.Id).Order())) throw new InvalidDataException("Spillergruppens historiske ejerskab kræver gennemgang.");
                groups[scanned.Revision.ProfileId] = scanned.Revision.Players;
            }
            foreach (var group in groups)
            {
                // Members must already be registered owners, so a group naming an unknown player
                // stops the export.
                if (group.Value.Any(p => !owners.ContainsKey(p.Id))) throw new InvalidDataException("En bevaret spillergruppe mangler et medlem.");
                AddOwner(group.Key, PlayerGroups.Identity(group.Value).Name, true, [.. group.Value.Select(p => p.Id).Order(StringComparer.Ordinal)]);
            }

            // One playthrough is identified by owner, game and playthrough id together. All
            // revisions sharing those three values form one output folder.
            foreach (var group in revisions.GroupBy(p => (p.Revision.ProfileId, p.Revision.GameKey, p.Revision.PlaythroughId)))
            {
                if (!owners.TryGetValue(group.Key.ProfileId, out var owner)) throw new InvalidDataException("En bevaret gennemspilning mangler sin spillerprofil.");
                // The heads are the branches to keep. Sorting by id makes branches[0], which
                // supplies the folder names and metadata, the same on every run.
                var branches = PlaythroughLibrary.Heads(group.Select(p => p.Revision)).OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
                var conflictCount = branches.Length;
                // Allows 1 to 32 branches. Zero heads or 33 and more throw.
                if (conflictCount is < 1 or > 32) throw new InvalidDataException("Gennemspilningens konfliktgrene kræver gennemgang.");
                var first = branches[0];
                var title = owner.FinalName + "/Spil/" + PlayerDataFormat.Named(first.GameName, first.GameKey) + "/" + PlayerDataFormat.Named(first.Name, first.PlaythroughId);
                var progress = new List<CurrentProgress>();
                foreach (var r in branches)
                {
                    // A single branch goes straight to "Saves". With two branches, each goes to
                    // its own "Konflikter/<device>/Saves" folder, and "Saves" is left for a live
                    // copy chosen below.
                    var relative = conflictCount == 1 ? "Saves" : $"Konflikter/{PlayerDataFormat.Named(r.DeviceName, r.Id)}/Saves";
                    var copied = CopyInventory(r, title + "/" + relative);
                    progress.Add(new(r.Id, r.DeviceName, r.CreatedUtc, relative, copied));
                }
                // Accept live copies only when they match a preserved revision exactly.
                string? selectedLive = null;
                // Each live location is two folder levels above a revision folder, plus its
                // "Aktuelt" subfolder. Distinct collapses revisions that share a profile folder.
                foreach (var profileDir in group.Select(p => Path.GetDirectoryName(Path.GetDirectoryName(p.Folder)!)!).Distinct(StringComparer.Ordinal).ToArray())
                    foreach (var live in new[] { profileDir, Path.Combine(profileDir, "Aktuelt") })
                    {
                        var marker = Path.Combine(live, ".current.json");
                        if (!File.Exists(marker))
                        {
                            // A save folder without its marker cannot be matched to a revision, so
                            // that case throws. A location with neither a marker nor a save folder
                            // is skipped.
                            if (Directory.Exists(Path.Combine(live, "Ludusavi"))) throw new InvalidDataException("En aktuel legacykopi mangler sin publiceringsjournal.");
                            continue;
                        }
                        var current = ReadLegacy<PlaythroughRevision>(marker);
                        // The marker must name a preserved revision and serialize identically to
                        // it. It must also belong to this same owner, game and playthrough.
                        if (!sourceRecords.TryGetValue(current.Id, out var preserved)
                            || JsonSerializer.Serialize(current) != JsonSerializer.Serialize(preserved.Revision)
                            || current.ProfileId != first.ProfileId || current.GameKey != first.GameKey || current.PlaythroughId != first.PlaythroughId)
                            throw new InvalidDataException("Den sidst publicerede savekopi stemmer ikke med den bevarede historik.");
                        // The live folder is only audited against the marker's file list. The data
                        // that CopyInventory copies comes from the preserved revision's own
                        // archive.
                        AuditLegacyInventory(current, Path.Combine(live, "Ludusavi"));
                        // The live copy fills "Saves" only when branches conflict. A second marker
                        // with the same id is accepted, while one with a different id throws. With
                        // a single branch, live copies are audited but not copied, and
                        // selectedLive stays null.
                        if (conflictCount > 1 && selectedLive is null)
                        {
                            CopyInventory(current, title + "/Saves");
                            selectedLive = current.Id;
                        }
                        else if (conflictCount > 1 && selectedLive != current.Id) throw new InvalidDataException("To forskellige aktuelle legacykopier kræver gennemgang.");
                    }

                var item = new PlayerPlaythroughDocument(PlayerDataFormat.Version, first.PlaythroughId, first.ProfileId, first.GameKey, first.Name, first.GameName,
                    conflictCount == 1 ? "current" : "conflict", [.. progress], selectedLive);
                // The serialized document is first parsed back under its target path, so a
                // document the new format would reject is never written.
                var gameJson = title + "/gennemspilning.json"; PlayerDataFormat.Parse(gameJson, PlayerDataFormat.Serialize(item));
                Write(gameJson, PlayerDataFormat.Serialize(item));
                // Records this playthrough in the owner's settings when the legacy library marks
                // it as the selected one for that profile and game.
                if (legacyLibrary.Selected(first.ProfileId, first.GameKey) == first.PlaythroughId) settings[first.ProfileId].Add(new(first.GameKey, first.PlaythroughId));
            }

            foreach (var owner in owners) Write(owner.Value.FinalName + "/indstillinger.json", PlayerDataFormat.Serialize(new PlayerSettingsDocument(PlayerDataFormat.Version, owner.Key, [.. settings[owner.Key]])));
            // Without an explicit player list, the library document holds only the selected
            // player's id.
            string[] playerIds = selection.PlayerIds ?? [selection.Id];
            // Every listed player must be a registered owner that is not a group.
            if (playerIds.Any(p => !owners.ContainsKey(p) || PlayerGroups.IsGroup(p))) throw new InvalidDataException("De bevarede spillere findes ikke i eksporten.");
            Write("cartridge.json", PlayerDataFormat.Serialize(new PlayerLibraryDocument(PlayerDataFormat.Version, library, playerIds)));
            AuditUnfinished(legacyLibrary.Root);
            if (JsonSerializer.Serialize(legacyLibrary.Scan().Select(p => p.Revision).OrderBy(p => p.Id)) != JsonSerializer.Serialize(revisions.Select(p => p.Revision).OrderBy(p => p.Id)))
                throw new IOException("Legacydata blev ændret under eksporten. Ingen destination er aktiveret.");
        }
        finally { foreach (var file in files.AsEnumerable().Reverse()) file.Dispose(); }
        // Audits the revision's archive against its recorded file list, then copies each progress
        // file to the same relative path under the given output folder. It returns the records
        // with lowercase hashes.
        CurrentSaveFile[] CopyInventory(PlaythroughRevision revision, string relative)
        {
            var archive = Path.Combine(sourceRecords[revision.Id].Folder, "Ludusavi"); AuditLegacyInventory(revision, archive);
            var result = new List<CurrentSaveFile>();
            foreach (var progress in revision.Progress)
            {
                PlayerDataFormat.RelativePath(progress.Path); var dest = PlaythroughLibrary.SafeChild(output, relative + "/" + progress.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                Copy(archive, revision.Files, progress, dest, files);
                result.Add(new(progress.Path, progress.Hash.ToLowerInvariant(), progress.Length));
            }
            return [.. result];
        }
        void AddOwner(string id, string name, bool group, string[]? players = null, long activity = 0)
        {
            // Folder names come from the display name and id, for example "Profiler/<named>". Two
            // owners producing the same name collide when the second document is created.
            var folder = (group ? "Spillergrupper/" : "Profiler/") + PlayerDataFormat.Named(name, id);
            // Dictionary.Add throws on a duplicate id, for example a profile id that also appears
            // as a group.
            owners.Add(id, (folder, name)); settings.Add(id, []);
            Write(folder + (group ? "/gruppe.json" : "/profil.json"), group ? PlayerDataFormat.Serialize(new PlayerGroupDocument(PlayerDataFormat.Version, id, name, players)) : PlayerDataFormat.Serialize(new PlayerProfileDocument(PlayerDataFormat.Version, id, name, activity)));
        }
        void Write(string relative, string json)
        {
            // The path is resolved through SafeChild under output, and its parent folders are
            // created on demand.
            var path = PlaythroughLibrary.SafeChild(output, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var buffer = Encoding.UTF8.GetBytes(json);
            if (buffer.Length > PlayerDataFormat.MaximumDocumentBytes) throw new InvalidDataException("En spillerdatafil er for stor.");
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // Flush(true) also flushes the operating system buffers to disk.
            stream.Write(buffer); stream.Flush(true);
        }
    }

    /// <summary>
    /// Streams the input through SHA-256 and stops as soon as the byte count passes the expected
    /// length. A ZIP member whose header understates its size is therefore never read to the end.
    /// </summary>
    static bool Matches(Stream input, ProgressFile expected)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0; int read;
        while ((read = input.Read(buffer)) != 0)
        {
            total += read; if (total > expected.Length) return false;
            digest.AppendData(buffer, 0, read);
        }
        // ToHexString returns uppercase, so the comparison ignores case.
        return total == expected.Length && Convert.ToHexString(digest.GetHashAndReset()).Equals(expected.Hash, StringComparison.OrdinalIgnoreCase);
    }

    static T ReadLegacy<T>(string path)
    {
        // Reads the text under the 8_000_000 limit that CartridgeSetup.Read enforces, then parses
        // it with a depth limit of 16. Duplicate property names are rejected first, and the strict
        // deserializer then rejects unknown properties.
        var text = CartridgeSetup.Read(path, 8_000_000);
        using (var document = JsonDocument.Parse(text, new() { MaxDepth = 16 })) AuditKnownJson<T>(document.RootElement);
        var value = JsonSerializer.Deserialize<T>(text, new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16 });
        // A file containing only JSON null deserializes to null and is rejected here.
        return value ?? throw new InvalidDataException("Legacyfilen er tom.");
    }

    /// <summary>
    /// Copies the live database into the recovery folder with SQLite's backup API. It then reads
    /// only that snapshot, so the live file is opened read-only and never modified. Pooling is off
    /// so that each connection's file handle is released on dispose.
    /// </summary>
    static List<(PlayerProfileDocument Profile, bool Retired)> ReadProfiles(string source, string recovery)
    {
        var values = new List<(PlayerProfileDocument Profile, bool Retired)>();
        var path = Path.Combine(source, "profiles.sqlite");
        if (!File.Exists(path)) return values;
        using var sourceLease = new PlayerDataDirectoryLease(source, false);
        Directory.CreateDirectory(recovery);
        using var live = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        live.Open();
        var snapshotFile = Path.Combine(recovery, "profiles.sqlite");
        // An existing snapshot is kept untouched and stops the run, so a second run cannot
        // overwrite an earlier one.
        if (File.Exists(snapshotFile)) throw new IOException("Migrationssnapshot findes allerede og er bevaret.");
        using (var backup = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = snapshotFile, Pooling = false }.ToString()))
        { backup.Open(); live.BackupDatabase(backup); }
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = snapshotFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check"; if (command.ExecuteScalar() as string != "ok") throw new InvalidDataException("Profilernes migrationssnapshot kunne ikke verificeres.");
        command.CommandText = "SELECT name FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%'";
        // The schema checks admit only the "profiles" table. It must have "id" and "name" and
        // nothing beyond "last_active" and "pin_hash". The "pin_hash" column is tolerated but
        // never read.
        using (var tables = command.ExecuteReader()) while (tables.Read()) if (tables.GetString(0) != "profiles") throw new InvalidDataException("En ekstra profiltabel kræver en kendt migrationsregel.");
        command.CommandText = "PRAGMA table_info(profiles)"; var columns = new HashSet<string>(StringComparer.Ordinal);
        using (var schema = command.ExecuteReader()) while (schema.Read()) columns.Add(schema.GetString(1));
        if (!columns.Contains("id") || !columns.Contains("name") || columns.Except(["id", "name", "last_active", "pin_hash"]).Any()) throw new InvalidDataException("Profilformatet kræver en kendt migrationsregel.");
        // Asks for one row more than the 25,000 allowed. If 25,001 rows come back, the check below
        // throws. A missing "last_active" column is read as the literal 0.
        command.CommandText = "SELECT id,name," + (columns.Contains("last_active") ? "last_active" : "0") + " FROM profiles ORDER BY rowid LIMIT 25001";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var profile = new PlayerProfileDocument(PlayerDataFormat.Version, reader.GetString(0), reader.GetString(1), reader.GetInt64(2));
            // Round-trips each profile through the format parser under a placeholder path. A name
            // or id the new format would refuse fails here, before any output is written.
            PlayerDataFormat.Parse("Profiler/Review/profil.json", PlayerDataFormat.Serialize(profile));
            values.Add((profile, true));
        }
        if (values.Count > 25_000) throw new InvalidDataException("Migrationssnapshot har for mange profiler.");
        return values;
    }

    /// <summary>
    /// Walks exactly four levels under the root: player, game, playthrough and its saves, each held
    /// under a lease.
    /// </summary>
    static void AuditUnfinished(string root)
    {
        if (!Directory.Exists(root)) return;
        PlaythroughLibrary.CheckPath(root);
        using var rootLease = new PlayerDataDirectoryLease(root, false);
        foreach (var player in Directory.EnumerateDirectories(root))
        {
            using var playerLease = new PlayerDataDirectoryLease(player, false);
            foreach (var game in Directory.EnumerateDirectories(player))
            {
                using var gameLease = new PlayerDataDirectoryLease(game, false);
                foreach (var saves in Directory.EnumerateDirectories(game))
                {
                    using var savesLease = new PlayerDataDirectoryLease(saves, false);
                    // These prefixes mark leftovers of an interrupted publish. ".current.json"
                    // passes, because it does not begin with ".current-".
                    if (Directory.EnumerateFileSystemEntries(saves).Any(p => new[] { ".publish", ".flat-", ".previous", ".current-" }.Any(prefix => Path.GetFileName(p).StartsWith(prefix, StringComparison.Ordinal))))
                        throw new IOException("En afbrudt legacypublicering kræver gennemgang. Filerne er bevaret.");
                    // Every folder under "Versions" or ".versions" must contain a revision.json. A
                    // folder without one is a transfer that never finished.
                    foreach (var archiveName in new[] { "Versions", ".versions" })
                    {
                        var archiveRoot = Path.Combine(saves, archiveName); PlaythroughLibrary.CheckPath(archiveRoot);
                        if (Directory.Exists(archiveRoot))
                            using (new PlayerDataDirectoryLease(archiveRoot, false))
                                foreach (var version in Directory.EnumerateDirectories(archiveRoot))
                                    if (!File.Exists(PlaythroughLibrary.SafeChild(version, "revision.json"))) throw new IOException("En uafsluttet legacyoverførsel kræver gennemgang.");
                    }
                }
            }
        }
    }

    internal static void AuditLegacyInventory(PlaythroughRevision revision, string archive)
    {
        // A revision that lists no files may lack an archive folder. Otherwise the folder's
        // contents must match the list exactly.
        if (revision.Files.Length == 0 && !Directory.Exists(archive)) return;
        var actual = Inventory(archive).ToArray();
        // Listed entries are normalized to forward slashes and lowercase hashes, then sorted
        // ordinally, to line up with Inventory's output.
        var listed = revision.Files.Select(p => new CurrentSaveFile(p.Path.Replace('\\', '/'), p.Hash.ToLowerInvariant(), p.Length)).OrderBy(p => p.Path, StringComparer.Ordinal).ToArray();
        if (!actual.AsSpan().SequenceEqual(listed)) throw new IOException("Et legacyarkiv stemmer ikke med sine kontrolsummer. Arkivet er bevaret.");
    }

    /// <summary>
    /// Recursively rejects duplicate property names in every object at any depth. T plays no part
    /// in the check.
    /// </summary>
    internal static void AuditKnownJson<T>(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var members = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in node.EnumerateObject()) { if (!members.Add(property.Name)) throw new InvalidDataException("Legacyfilen indeholder gentagne felter."); AuditKnownJson<T>(property.Value); }
        }
        else if (node.ValueKind == JsonValueKind.Array) foreach (var item in node.EnumerateArray()) AuditKnownJson<T>(item);
    }

    /// <summary>
    /// Searches the revision's archive for a source whose bytes match the expected progress file. A
    /// whole archive file can match directly, or a member inside a ZIP file can. Each opened
    /// archive file is added to Build's list and stays open until Build ends.
    /// </summary>
    static void Copy(string archive, ArchiveFile[] entries, ProgressFile expected, string target, List<MigrationReadFile> files)
    {
        foreach (var entry in entries)
        {
            var file = PlaythroughLibrary.SafeChild(archive, entry.Path);
            // The file must first match its own archive entry. When it also matches the expected
            // file itself, it is copied as is.
            var stream = new MigrationReadFile(file); files.Add(stream); if (stream.Stream.Length != entry.Length || Hash(stream.Stream) != entry.Hash.ToLowerInvariant()) throw new IOException("Legacyarkivet er ændret."); if (stream.Stream.Length == expected.Length && Hash(stream.Stream) == expected.Hash.ToLowerInvariant()) { WriteTarget(stream.Stream); return; }
            if (!Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase)) continue;
            // leaveOpen is true because Build's list still owns the underlying stream.
            stream.Stream.Position = 0; using var zip = new ZipArchive(stream.Stream, ZipArchiveMode.Read, true);
            if (zip.Entries.Count > 100_000) throw new InvalidDataException("Legacyarkivet har for mange ZIP-filer.");
            // Only non-directory members whose declared length equals the expected length are
            // candidates.
            foreach (var member in zip.Entries.Where(p => !p.FullName.EndsWith('/') && p.Length == expected.Length))
            {
                // The high 16 bits of the external attributes hold Unix mode bits, and the file
                // type 0xA000 denotes a symbolic link.
                if ((member.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Legacyarkivet indeholder et filsystemlink.");
                // A member's decompressed stream cannot be rewound, so it is opened once to test
                // and again to copy. The first matching member wins.
                using var test = member.Open(); if (!Matches(test, expected)) continue;
                using var input = member.Open(); WriteTarget(input);
                return;
            }
        }
        throw new IOException("En aktuel savefil kunne ikke verificeres i legacyarkivet. Begge grundlag er bevaret.");
        void WriteTarget(Stream input)
        {
            // Seekable inputs were already read while hashing, so they are rewound before copying.
            if (input.CanSeek) input.Position = 0;
            // The target is opened for both reading and writing so that the written copy can be
            // hashed again.
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None); input.CopyTo(output); output.Flush(true);
            if (output.Length != expected.Length || Hash(output) != expected.Hash.ToLowerInvariant()) throw new IOException("Savekopien kunne ikke verificeres.");
        }
    }
}
