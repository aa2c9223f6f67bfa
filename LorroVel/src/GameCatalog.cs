/*
 * Keeps a game catalog in a SQLite database and creates or extends the schema the first time an
 * instance opens a connection. All joins games with game_titles to get display titles, then
 * ReconcileArchives folds legacy archive entries into one matching manual install through
 * game_aliases and hides the aliased rows. Methods that take a game id pass it through ResolveId,
 * so callers may still use an aliased archive id. ResolveId calls All before its lookup, so
 * reconciliation can add aliases first. Writes go through the static Upsert, which also seeds a
 * game_titles row without touching an existing one.
 */
using System.Security.Cryptography;
using System.Text;

namespace LorroVel;

/// <summary>Centralized SQLite catalog.</summary>
public sealed class GameCatalog
{
    private string _databasePath;
    /// <summary>
    /// Guards _schemaReady, so schema setup runs at most once per instance even when connections
    /// open concurrently. Another instance on the same file repeats the setup, which is harmless
    /// because every step checks before it changes anything.
    /// </summary>
    readonly object _schemaGate = new();
    bool _schemaReady;

    /// <summary>
    /// When null, DeviceRoot falls back to DataRoot, so the archive and receipt files are read from
    /// the database's own directory.
    /// </summary>
    readonly string? _deviceRoot;

    /// <summary>
    /// The database may live in a restored runtime root; deviceRoot names the device root where
    /// ArchiveLibrary keeps game-archives.json and the legacy installations/ receipts. Without it
    /// both are read beside the database.
    /// </summary>
    public GameCatalog(string databasePath, string? deviceRoot = null) { _databasePath = databasePath; _deviceRoot = deviceRoot; }
    public string DataRoot => Path.GetDirectoryName(Path.GetFullPath(_databasePath))!;
    string DeviceRoot => _deviceRoot ?? DataRoot;

    Microsoft.Data.Sqlite.SqliteConnection Open()
    {
        // Creates the database directory so SQLite can create the file on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_databasePath))!);
        // With pooling off, disposing a connection closes it fully rather than returning it to a
        // pool.
        var c = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = _databasePath, Pooling = false }.ToString());
        try
        {
            c.Open();
            lock (_schemaGate)
            {
                // Fast path: once setup has succeeded, the connection is returned straight after
                // opening.
                if (_schemaReady) return c;
                using var command = c.CreateCommand();
                command.CommandText = @"CREATE TABLE IF NOT EXISTS games (
  id TEXT PRIMARY KEY, name TEXT NOT NULL, provider TEXT NOT NULL,
  provider_id TEXT NOT NULL, install_path TEXT NOT NULL,
  launch_reference TEXT NOT NULL, installed INTEGER NOT NULL,
  last_played_utc TEXT, save_status TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS profile_history (
  profile_id TEXT NOT NULL, game_id TEXT NOT NULL, last_played_utc TEXT NOT NULL,
  PRIMARY KEY(profile_id, game_id));
CREATE TABLE IF NOT EXISTS game_aliases (
  alias_id TEXT PRIMARY KEY, game_id TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS game_titles (
  game_id TEXT PRIMARY KEY, user_title TEXT, source_title TEXT NOT NULL, sort_name TEXT);";
                command.ExecuteNonQuery();
                using (var titles = c.CreateCommand())
                {
                    // Backfills a title row for each game that lacks one, using the stored name
                    // for both titles. OR IGNORE keeps rows that already exist.
                    titles.CommandText = "INSERT OR IGNORE INTO game_titles(game_id,user_title,source_title) SELECT id,name,name FROM games";
                    titles.ExecuteNonQuery();
                }
                using (var titleColumns = c.CreateCommand())
                {
                    titleColumns.CommandText = "PRAGMA table_info(game_titles)";
                    // game_titles tables created without sort_name get the column added here.
                    var hasSortName = false;
                    using (var reader = titleColumns.ExecuteReader())
                        while (reader.Read()) if (reader.GetString(1) == "sort_name") hasSortName = true;
                    if (!hasSortName) { using var add = c.CreateCommand(); add.CommandText = "ALTER TABLE game_titles ADD COLUMN sort_name TEXT"; add.ExecuteNonQuery(); }
                }
                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var info = c.CreateCommand())
                {
                    info.CommandText = "PRAGMA table_info(games)";
                    using var reader = info.ExecuteReader();
                    while (reader.Read()) columns.Add(reader.GetString(1));
                }
                // Adds any games column that is missing. The NOT NULL columns carry defaults
                // because SQLite rejects adding a NOT NULL column without one.
                foreach (var (columnName, definition) in new[] {
                    ("owned", "INTEGER"), ("ownership_source", "TEXT"), ("ownership_checked_utc", "TEXT"),
                    ("installation_checked_utc", "TEXT"), ("install_state", "TEXT NOT NULL DEFAULT 'idle'"),
                    ("install_requested_utc", "TEXT"), ("launch_arguments", "TEXT NOT NULL DEFAULT '[]'") })
                    if (!columns.Contains(columnName))
                    {
                        using var add = c.CreateCommand();
                        // Column names and definitions come only from the fixed list above, never
                        // from input.
                        add.CommandText = $"ALTER TABLE games ADD COLUMN {columnName} {definition}";
                        add.ExecuteNonQuery();
                    }
                // Set only after every step succeeds. If a step throws, the catch disposes the
                // connection, and the next Open retries the whole setup.
                _schemaReady = true;
                return c;
            }
        }
        catch { c.Dispose(); throw; }
    }

    /// <summary>
    /// Returns only 'manual' and 'archive' rows, passed through ReconcileArchives, so aliased rows
    /// are dropped and the result is re-sorted by name.
    /// </summary>
    public IReadOnlyList<Game> All()
    {
        using var c = Open();
        using var q = c.CreateCommand();
        // The display name is user_title if set, else source_title, else games.name. The raw
        // titles are also selected into columns 16 to 18.
        q.CommandText = @"SELECT id,COALESCE(t.user_title,t.source_title,g.name),provider,provider_id,install_path,launch_reference,installed,
       last_played_utc,save_status,owned,ownership_source,
       ownership_checked_utc,installation_checked_utc,install_state,
       install_requested_utc,launch_arguments,t.user_title,t.source_title,t.sort_name FROM games g
       LEFT JOIN game_titles t ON t.game_id=g.id WHERE provider IN ('manual','archive') ORDER BY g.rowid";
        using var r = q.ExecuteReader();
        var games = new List<Game>();
        // Columns map by position to the Game constructor. Timestamps are stored as round-trip "O"
        // strings and parsed back here.
        while (r.Read())
            games.Add(new Game(
                r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetBoolean(6),
                r.IsDBNull(7)?null:DateTimeOffset.Parse(r.GetString(7)), SaveStatusText.FromStored(r.GetString(8)),
                r.IsDBNull(9) ? null : r.GetBoolean(9), r.IsDBNull(10) ? null : r.GetString(10),
                r.IsDBNull(11) ? null : DateTimeOffset.Parse(r.GetString(11)), r.IsDBNull(12) ? null : DateTimeOffset.Parse(r.GetString(12)),
                r.GetString(13), r.IsDBNull(14) ? null : DateTimeOffset.Parse(r.GetString(14))) { LaunchArguments = r.GetString(15), UserTitle = r.IsDBNull(16) ? null : r.GetString(16), SourceTitle = r.IsDBNull(17) ? null : r.GetString(17), SortName = r.IsDBNull(18) ? null : r.GetString(18) });
        // The reader is closed before ReconcileArchives runs more commands and transactions on the
        // same connection.
        r.Close();
        return ReconcileArchives(c, games);
    }

    public void RecordPlayed(string profileId, string gameId, DateTimeOffset when)
    {
        // Resolving first puts history on the canonical game rather than on an alias. This also
        // runs a full All, which uses its own connection.
        gameId = ResolveId(gameId);
        using var c = Open();
        using var q = c.CreateCommand();
        // Each profile keeps one row per game: a repeat play overwrites last_played_utc for that
        // pair.
        q.CommandText = @"INSERT INTO profile_history VALUES ($profile,$game,$when)
ON CONFLICT(profile_id,game_id) DO UPDATE SET last_played_utc=$when";
        q.Parameters.AddWithValue("$profile", profileId);
        q.Parameters.AddWithValue("$game", gameId);
        q.Parameters.AddWithValue("$when", when.ToString("O"));
        q.ExecuteNonQuery();
    }

    /// <summary>
    /// LastPlayedUtc on each game is replaced with this profile's time, or null if the profile
    /// never played it. The value stored on the games row is ignored.
    /// </summary>
    public IReadOnlyList<Game> ForProfile(string profileId)
    {
        var games = All();
        using var c = Open();
        using var q = c.CreateCommand();
        q.CommandText = "SELECT game_id,last_played_utc FROM profile_history WHERE profile_id=$profile";
        q.Parameters.AddWithValue("$profile", profileId);
        var played = new Dictionary<string, DateTimeOffset>();
        using var r = q.ExecuteReader();
        while (r.Read()) played[r.GetString(0)] = DateTimeOffset.Parse(r.GetString(1));
        return games.Select(game => game with { LastPlayedUtc = played.TryGetValue(game.Id, out var at) ? at : null }).ToArray();
    }

    /// <summary>Links legacy archive entries to matching manual installs without overwriting user data.</summary>
    IReadOnlyList<Game> ReconcileArchives(Microsoft.Data.Sqlite.SqliteConnection connection, List<Game> games)
    {
        // Alias map from alias_id to game_id. It is updated during the loop so later checks see
        // links made in this pass.
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var qAliases = connection.CreateCommand())
        {
            qAliases.CommandText = "SELECT alias_id,game_id FROM game_aliases";
            using var r = qAliases.ExecuteReader();
            while (r.Read()) aliases[r.GetString(0)] = r.GetString(1);
        }
        var settings = new LegacyGameRegistrationStore(DeviceRoot);
        var adoptedSortNames = new Dictionary<string, string>(StringComparer.Ordinal);
        // Candidates are unaliased archive entries. Manual entries are never aliased away here.
        foreach (var legacy in games.Where(g => g.Provider == "archive" && !aliases.ContainsKey(g.Id)))
        {
            // Skips an entry that is not installed and is in one of these passive states. An
            // installed entry, or one in any other state such as a requested install, continues.
            if (!legacy.Installed && legacy.InstallState is "idle" or "available" or "needs_input" or "unsupported") continue;
            // Any recorded play, global or in any profile, disqualifies the entry, so no history
            // is merged.
            if (legacy.LastPlayedUtc is not null) continue;
            using var history = connection.CreateCommand();
            history.CommandText = "SELECT COUNT(*) FROM profile_history WHERE game_id=$id";
            history.Parameters.AddWithValue("$id", legacy.Id);
            if (Convert.ToInt64(history.ExecuteScalar()) != 0) continue;
            var root = RecordedRoot(legacy, settings);
            if (root == null) continue;
            // Needs exactly one unaliased manual game whose executable lies strictly under the
            // archive's root. Zero or several matches leave the entry alone.
            var matches = games.Where(g => g.Provider == "manual" && !aliases.ContainsKey(g.Id) && Inside(root, g.LaunchReference)).ToArray();
            if (matches.Length != 1) continue;
            var canonical = matches[0];
            // The root must also belong to exactly one unaliased archive entry, which includes
            // this one, so a shared install folder never gets linked.
            if (games.Count(g => g.Provider == "archive" && !aliases.ContainsKey(g.Id) && RecordedRoot(g, settings) is { } archiveRoot && SamePath(root, archiveRoot)) != 1) continue;
            // The link is written to the legacy store before the database transaction begins.
            settings.LinkInstallation(legacy.Id, canonical.Id);
            using var tx = connection.BeginTransaction();
            using var alias = connection.CreateCommand();
            alias.Transaction = tx;
            alias.CommandText = "INSERT OR IGNORE INTO game_aliases(alias_id,game_id) VALUES ($alias,$canonical)";
            alias.Parameters.AddWithValue("$alias", legacy.Id);
            alias.Parameters.AddWithValue("$canonical", canonical.Id);
            // Returns 1 only when the alias row is new. With an existing row, OR IGNORE affects 0
            // rows and nothing more is done for it.
            if (alias.ExecuteNonQuery() == 1)
            {
                aliases[legacy.Id] = canonical.Id;
                // AdoptArchiveSortName returns true only when the alias row has a non-null
                // sort_name. That is the value read into legacy.SortName, so the in-memory copy
                // matches the database.
                if (AdoptArchiveSortName(connection, tx, legacy.Id, canonical.Id)) adoptedSortNames[canonical.Id] = legacy.SortName!;
            }
            tx.Commit();
        }
        // Follows alias chains to their end. The seen set stops cycles: with a→b and b→a, starting
        // at a gives b, then a, then stops and returns a.
        string Canonical(string id)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (aliases.TryGetValue(id, out var next) && seen.Add(id)) id = next;
            return id;
        }
        // Every game that some alias resolves to is marked HasArchive.
        var archiveOwners = aliases.Keys.Select(Canonical).ToHashSet(StringComparer.Ordinal);
        // Groups archive records by canonical game: "downloaded" if any record in the group is
        // available, otherwise "missing". A missing or unreadable file gives an empty map.
        var packages = PackagePaths.Read<GameArchive[]>(Path.Combine(DeviceRoot, "game-archives.json"))
            ?.GroupBy(a => Canonical(a.GameId)).ToDictionary(g => g.Key, g => g.Any(a => a.Available) ? "downloaded" : "missing") ?? [];
        // Drops aliased rows, applies adopted sort names, archive flags and package states, then
        // orders by display name and then id, both ordinal.
        return games.Where(g => !aliases.ContainsKey(g.Id)).Select(g => adoptedSortNames.TryGetValue(g.Id, out var sort) ? g with { SortName = sort } : g)
            .Select(g => archiveOwners.Contains(g.Id) ? g with { HasArchive = true } : g).Select(g => packages.TryGetValue(g.Id, out var package) ? g with { PackageState = package } : g).OrderBy(g => g.Name, StringComparer.Ordinal).ThenBy(g => g.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Prefers the stored install path. Otherwise it uses the receipt's destination, and only when
    /// an install was requested does it fall back to the saved options' destination.
    /// </summary>
    static string? RecordedRoot(Game game, LegacyGameRegistrationStore settings) => !string.IsNullOrEmpty(game.InstallPath) ? game.InstallPath : settings.Receipt(game.Id)?.Destination ?? (game.InstallRequestedUtc is not null ? settings.SavedOptions(game.Id)?.Destination : null);
    /// <summary>
    /// Case-insensitive full-path comparison that ignores a trailing separator, so "C:\Games\X\"
    /// equals "c:\games\x".
    /// </summary>
    static bool SamePath(string first, string second) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True only for paths strictly below root. The appended separator keeps root "C:\Games\X" from
    /// matching "C:\Games\X2\a.exe". The root itself and an empty path give false.
    /// </summary>
    static bool Inside(string root, string path) => path.Length > 0 && Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Normalizes the title to Unicode form C before GameTitleMatch.Key.
    /// </summary>
    internal static string TitleKey(string title) => GameTitleMatch.Key(title.Normalize());
    public string ResolveId(string id)
    {
        // The result is discarded. The call is made so reconciliation can write new aliases before
        // the lookup below.
        All();
        using var connection = Open();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Follows aliases one hop per query until none is found. The seen set ends the loop if a
        // chain revisits an id.
        while (seen.Add(id))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT game_id FROM game_aliases WHERE alias_id=$id";
            command.Parameters.AddWithValue("$id", id);
            if (command.ExecuteScalar() is not string next) break;
            id = next;
        }
        return id;
    }
    /// <summary>
    /// Returns null when the resolved id is absent or its row is filtered out by All.
    /// </summary>
    public Game? Find(string id) { id = ResolveId(id); return All().FirstOrDefault(game => game.Id == id); }

    public void Upsert(Game game)
    {
        using var c = Open();
        // Runs without a transaction, so the games and title statements commit separately.
        Upsert(c, null, game);
    }

    public void Rename(string id, string name)
    {
        id = ResolveId(id);
        // The trimmed name must be 1 to 120 characters. Having no title row for the id is an
        // error.
        name = name.Trim();
        if (name.Length is < 1 or > 120) throw new ArgumentException("Ugyldigt spilnavn.");
        using var connection = Open();
        using var update = connection.CreateCommand();
        update.CommandText = "UPDATE game_titles SET user_title=$name WHERE game_id=$id"; update.Parameters.AddWithValue("$id", id); update.Parameters.AddWithValue("$name", name);
        if (update.ExecuteNonQuery() != 1) throw new ArgumentException("Spillet findes ikke.");
    }

    public void UpdateSourceTitle(string id, string name)
    {
        id = ResolveId(id);
        // The length limit applies to the untrimmed name. Unlike Rename, an id with no title row
        // is silently ignored.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 500) throw new ArgumentException("Ugyldigt spilnavn.");
        using var connection = Open();
        using var c = connection.CreateCommand();
        c.CommandText = "UPDATE game_titles SET source_title=$name WHERE game_id=$id"; c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$name", name.Trim()); c.ExecuteNonQuery();
    }

    public void SetSortName(string id, string? name)
    {
        id = ResolveId(id);
        // A null or blank name clears the sort name to NULL.
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        if (name is not null && (name.Length > 120 || name.Any(char.IsControl))) throw new ArgumentException("Sorteringsnavnet må højst være 120 tegn og må ikke indeholde linjeskift eller kontroltegn.");
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE game_titles SET sort_name=$name WHERE game_id=$id";
        command.Parameters.AddWithValue("$name", (object?)name ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", id);
        if (command.ExecuteNonQuery() != 1) throw new ArgumentException("Spillet findes ikke.");
    }

    public void ResetTitle(string id)
    {
        id = ResolveId(id);
        // With user_title cleared, the display name falls back to source_title.
        using var c = Open(); using var q = c.CreateCommand(); q.CommandText = "UPDATE game_titles SET user_title=NULL WHERE game_id=$id"; q.Parameters.AddWithValue("$id", id); q.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies the alias's sort name to the canonical game only when the canonical one is null and
    /// the alias has one. Returns whether a row changed.
    /// </summary>
    static bool AdoptArchiveSortName(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction, string aliasId, string canonicalId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE game_titles SET sort_name=(SELECT sort_name FROM game_titles WHERE game_id=$alias)\nWHERE game_id=$game AND sort_name IS NULL\n  AND EXISTS(SELECT 1 FROM game_titles WHERE game_id=$alias AND sort_name IS NOT NULL)";
        command.Parameters.AddWithValue("$alias", aliasId);
        command.Parameters.AddWithValue("$game", canonicalId);
        return command.ExecuteNonQuery() == 1;
    }

    static void Upsert(
        Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction? transaction, Game game)
    {
        using var q = connection.CreateCommand();
        q.Transaction = transaction;
        // On conflict, name, provider and provider_id keep their stored values. Only the install,
        // play, save, ownership and launch fields are overwritten.
        q.CommandText = @"INSERT INTO games (id,name,provider,provider_id,install_path,launch_reference,
  installed,last_played_utc,save_status,owned,ownership_source,
  ownership_checked_utc,installation_checked_utc,install_state,install_requested_utc,launch_arguments)
VALUES ($id,$name,$provider,$providerId,$path,$launch,$installed,$played,$save,
  $owned,$ownershipSource,$ownershipChecked,$installationChecked,$installState,$installRequested,$arguments)
ON CONFLICT(id) DO UPDATE SET install_path=$path,
  launch_reference=$launch,installed=$installed,last_played_utc=$played,save_status=$save,
  owned=$owned,ownership_source=$ownershipSource,
  ownership_checked_utc=$ownershipChecked,
  installation_checked_utc=$installationChecked,
  install_state=$installState,install_requested_utc=$installRequested,launch_arguments=$arguments";
        q.Parameters.AddWithValue("$id", game.Id);
        q.Parameters.AddWithValue("$name", game.Name);
        q.Parameters.AddWithValue("$provider", game.Provider);
        q.Parameters.AddWithValue("$providerId", game.ProviderId);
        q.Parameters.AddWithValue("$path", game.InstallPath);
        q.Parameters.AddWithValue("$launch", game.LaunchReference);
        q.Parameters.AddWithValue("$installed", game.Installed);
        // Nullable timestamps become round-trip strings or SQL NULL.
        q.Parameters.AddWithValue("$played", game.LastPlayedUtc?.ToString("O") ?? (object)DBNull.Value);
        q.Parameters.AddWithValue("$save", game.SaveStatus);
        // A bool? is stored as 1, 0 or NULL, matching the nullable read in All.
        q.Parameters.AddWithValue("$owned", game.Owned is null ? DBNull.Value : game.Owned.Value ? 1 : 0);
        q.Parameters.AddWithValue("$ownershipSource", (object?)game.OwnershipSource ?? DBNull.Value);
        q.Parameters.AddWithValue("$ownershipChecked", game.OwnershipCheckedUtc?.ToString("O") ?? (object)DBNull.Value);
        q.Parameters.AddWithValue("$installationChecked", game.InstallationCheckedUtc?.ToString("O") ?? (object)DBNull.Value);
        q.Parameters.AddWithValue("$installState", game.InstallState);
        q.Parameters.AddWithValue("$installRequested", game.InstallRequestedUtc?.ToString("O") ?? (object)DBNull.Value);
        q.Parameters.AddWithValue("$arguments", game.LaunchArguments);
        q.ExecuteNonQuery();
        using var titles = connection.CreateCommand(); titles.Transaction = transaction;
        // OR IGNORE seeds titles only for a new game. Later calls never change the stored source
        // title or sort name, so renames made in the catalog survive.
        titles.CommandText = "INSERT OR IGNORE INTO game_titles(game_id,user_title,source_title,sort_name) VALUES($id,NULL,$name,$sort)"; titles.Parameters.AddWithValue("$id", game.Id); titles.Parameters.AddWithValue("$name", game.SourceTitle ?? game.Name); titles.Parameters.AddWithValue("$sort", (object?)game.SortName ?? DBNull.Value); titles.ExecuteNonQuery();
    }

    public Game RegisterExecutable(string gameId, string path)
    {
        var game = Find(gameId) ?? throw new ArgumentException("Spillet findes ikke.", nameof(gameId));
        var fullPath = Path.GetFullPath(path);
        // The link check runs on the full path before the file checks.
        GameFilePaths.EnsureNoLinks(fullPath);
        // The file must be an existing .exe that executable discovery lists for its own directory,
        // so setup and helper files are refused.
        if (!fullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath) ||
            !GameExecutableDiscovery.Candidates(Path.GetDirectoryName(fullPath)!).Contains(fullPath, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("Vælg spillets eksisterende startfil, ikke setup eller en hjælpefil.", nameof(path));
        // An executable may be the launch target of only one game.
        if (All().Any(other => other.Id != game.Id && string.Equals(other.LaunchReference, fullPath, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Startfilen er allerede registreret til et andet spil.", nameof(path));
        // The install path becomes the executable's directory, and the check time is set to now.
        var resolved = game with { InstallPath = Path.GetDirectoryName(fullPath)!, LaunchReference = fullPath,
            Installed = true, InstallState = "installed", LaunchArguments = GameExecutableDiscovery.LaunchArguments(fullPath), InstallationCheckedUtc = DateTimeOffset.UtcNow };
        Upsert(resolved);
        return resolved;
    }

    /// <summary>Adds an executable and reconciles it with the existing catalog identity.</summary>
    public Game AddExecutable(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
            throw new ArgumentException("Vælg en eksisterende .exe-fil.", nameof(path));
        // The id is the first 16 hex characters of a SHA-256 of the uppercased full path, so paths
        // that differ only in case give the same id.
        var id = "manual:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant()))).Substring(0, 16);
        // Adding the same executable again returns the existing game unchanged.
        var games = All(); var existing = games.FirstOrDefault(game => game.Id == id ||
            string.Equals(game.LaunchReference, fullPath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;
        var settings = new LegacyGameRegistrationStore(DeviceRoot);
        // Any listed game, manual or archive, whose recorded root contains the executable. More
        // than one is ambiguous and rejected.
        Game[] archives = [.. games.Where(game =>
        { var root = RecordedRoot(game, settings); return root is not null && Inside(root, fullPath); })];
        if (archives.Length > 1)
            throw new ArgumentException("Flere spil bruger denne mappe. Vælg startfilen i det rigtige spils indstillinger.");
        if (archives.Length == 1)
        {
            var canonical = archives[0];
            var root = RecordedRoot(canonical, settings)!;
            GameFilePaths.EnsureNoLinks(fullPath);
            // The executable must be a discovery candidate under the owning game's root, not just
            // any file inside it.
            if (!GameExecutableDiscovery.Candidates(root).Contains(fullPath, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException("Vælg spillets startfil, ikke en installations- eller hjælpefil.");
            var receipt = settings.Receipt(canonical.Id);
            // Only archive games without a receipt get a new one, with the root as destination and
            // the current time.
            if (receipt is null && canonical.Provider == "archive")
                receipt = new InstallationReceipt(canonical.Id, root, fullPath, null, string.Empty,
                    DateTimeOffset.UtcNow, false, null);
            if (receipt is not null) settings.SaveReceipt(receipt with { Executable = fullPath });
            // A receipt with a maintenance warning marks the game needs_cleanup. No receipt, or
            // one without a warning, gives installed.
            var archiveState = receipt?.MaintenanceWarning is null ? "installed" : "needs_cleanup";
            var archived = canonical with { InstallPath = root, LaunchReference = fullPath,
                Installed = true, InstallState = archiveState, LaunchArguments = GameExecutableDiscovery.LaunchArguments(fullPath) };
            Upsert(archived);
            return archived;
        }
        var fileName = Path.GetFileNameWithoutExtension(fullPath);
        // The new manual game is named after the file, uses the full path as its provider id and
        // launch reference, and is marked owned, with both check times set to now.
        var game = new Game(id, fileName, "manual", fullPath, Path.GetDirectoryName(fullPath)!, fullPath,
            true, null, "Ukendt", true, "manual", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "idle");
        Upsert(game);
        return game;
    }
}
