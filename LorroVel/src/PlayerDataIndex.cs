/*
 * Keeps a local SQLite index of player documents (profiles, groups, settings, playthroughs and one
 * library document) and answers read queries over it. Publish applies a snapshot in one
 * transaction: tombstones first, then upserts of every document not deleted, then a bump of the
 * generation counter. ConfirmedMissing notes documents that a snapshot lacks and returns
 * tombstones only for ones an earlier call already saw missing under the same fingerprint.
 * ProjectLocal and RemoveLocal keep per-library local copies of runs, MarkSynchronized records
 * save witnesses, and SavedGames merges all of these with the published runs. The constructor must
 * have run with initialize true before the other calls, because it creates the schema and the
 * single state row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed class PlayerDataIndex
{
    /// <summary>
    /// Absolute path resolved once in the constructor; every connection opened by this class uses
    /// it.
    /// </summary>
    private readonly string _database;

    public string DatabasePath => _database;

    /// <summary>
    /// With initialize false only the path checks run, and no directory, file or schema is created.
    /// </summary>
    public PlayerDataIndex(string database, bool initialize = true)
    {
        _database = Path.GetFullPath(database);
        // Both tests are applied, so a path such as \\host\share\index.db is rejected even if one
        // of them misses it.
        if (new Uri(_database).IsUnc || _database.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Spillerdataindekset skal ligge på denne pc.", nameof(database));
        // DriveInfo is consulted only on Windows; on other systems a network mount is not detected
        // here.
        if (OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(_database)!).DriveType == DriveType.Network)
            throw new ArgumentException("Spillerdataindekset må ikke ligge på et netværksdrev.", nameof(database));

        PlaythroughLibrary.CheckPath(_database);
        if (!initialize)
            return;

        // The directory has to exist before SQLite can create the file in ReadWriteCreate mode.
        Directory.CreateDirectory(Path.GetDirectoryName(_database)!);
        using var db = Open(false);
        using var command = db.CreateCommand();
        // WAL lets read-only connections read while a writer holds a transaction, and synchronous
        // FULL syncs each commit. Every statement uses IF NOT EXISTS or INSERT OR IGNORE, so
        // rerunning on an existing index keeps its data. The CHECK limits player_state to the row
        // singleton=1, which starts at generation 0, status not_indexed and no bound library.
        command.CommandText = """
PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;
CREATE TABLE IF NOT EXISTS player_objects(kind TEXT NOT NULL,id TEXT NOT NULL,path TEXT NOT NULL,json TEXT NOT NULL,hash TEXT NOT NULL,PRIMARY KEY(kind,id));
CREATE TABLE IF NOT EXISTS player_state(singleton INTEGER PRIMARY KEY CHECK(singleton=1),generation INTEGER NOT NULL,status TEXT NOT NULL,library_id TEXT);
INSERT OR IGNORE INTO player_state VALUES(1,0,'not_indexed',NULL);
CREATE TABLE IF NOT EXISTS player_missing(kind TEXT NOT NULL,id TEXT NOT NULL,witness TEXT NOT NULL,PRIMARY KEY(kind,id));
CREATE TABLE IF NOT EXISTS player_tombstones(kind TEXT NOT NULL,id TEXT NOT NULL,operation_id TEXT NOT NULL,PRIMARY KEY(kind,id));
CREATE TABLE IF NOT EXISTS player_game_ids(device_id TEXT PRIMARY KEY,game_id TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS player_runs(id TEXT PRIMARY KEY,owner_id TEXT NOT NULL,game_id TEXT NOT NULL,json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS player_local_runs(id TEXT PRIMARY KEY,library_id TEXT NOT NULL,owner_id TEXT NOT NULL,game_id TEXT NOT NULL,json TEXT NOT NULL,state TEXT NOT NULL,operation_id TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS player_save_witnesses(id TEXT PRIMARY KEY,library_id TEXT NOT NULL,hash TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS player_runs_game ON player_runs(game_id,owner_id);
CREATE TABLE IF NOT EXISTS player_selections(owner_id TEXT NOT NULL,game_id TEXT NOT NULL,run_id TEXT NOT NULL,PRIMARY KEY(owner_id,game_id));
CREATE INDEX IF NOT EXISTS player_object_kind ON player_objects(kind);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Each call gets a fresh connection with pooling off, so the file is not held open between
    /// calls. Read mode opens ReadOnly, which never creates the file; DefaultTimeout 1 sets a
    /// one-second command timeout.
    /// </summary>
    private SqliteConnection Open(bool read)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _database, Mode = read ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false, DefaultTimeout = 1
        }.ToString());
        db.Open();
        return db;
    }

    public PlayerDataState State()
    {
        using var db = Open(true);
        return State(db);
    }

    /// <summary>
    /// One query returns the state row together with a count of all indexed objects. It relies on
    /// the singleton row that the constructor inserts.
    /// </summary>
    private static PlayerDataState State(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT generation,status,library_id,(SELECT count(*) FROM player_objects) FROM player_state WHERE singleton=1";
        using var reader = command.ExecuteReader(); reader.Read();
        return new PlayerDataState(reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetInt32(3));
    }

    public PlayerDataDocument[] Documents(string kind = null)
    {
        using var db = Open(true);
        return Documents(db, kind);
    }

    /// <summary>
    /// The WHERE clause is added only when kind is given, and kind is bound as a parameter; null
    /// returns every kind. Ordering by kind, then id, keeps the output order stable.
    /// </summary>
    private static PlayerDataDocument[] Documents(SqliteConnection db, string kind)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT kind,id,path,json,hash FROM player_objects" + (kind == null ? "" : " WHERE kind=$kind") + " ORDER BY kind,id";
        if (kind != null) command.Parameters.AddWithValue("$kind", kind);
        using var reader = command.ExecuteReader();
        var result = new List<PlayerDataDocument>();
        while (reader.Read()) result.Add(new PlayerDataDocument(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4)));
        return result.ToArray();
    }

    /// <summary>
    /// Returns null when no row matches. At most one row can match, because (kind, id) is the
    /// primary key.
    /// </summary>
    public PlayerDataDocument Find(string kind, string id)
    {
        using var db = Open(true);
        using var command = db.CreateCommand();
        command.CommandText = "SELECT path,json,hash FROM player_objects WHERE kind=$kind AND id=$id";
        command.Parameters.AddWithValue("$kind", kind); command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? new PlayerDataDocument(kind, id, reader.GetString(0), reader.GetString(1), reader.GetString(2)) : null;
    }

    internal PlayerTombstone[] Tombstones()
    {
        using var db = Open(true);
        using var command = db.CreateCommand();
        command.CommandText = "SELECT kind,id,operation_id FROM player_tombstones ORDER BY kind,id";
        using var reader = command.ExecuteReader();
        var result = new List<PlayerTombstone>();
        while (reader.Read()) result.Add(new PlayerTombstone(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return result.ToArray();
    }

    /// <summary>
    /// Most recently active profiles come first, then the name under the current culture, then the
    /// id compared ordinally, which fixes the order of ties.
    /// </summary>
    public CartridgeProfile[] Profiles() => Documents("profile").Select(p => PlayerDataFormat.Deserialize<PlayerProfileDocument>(p.Json))
        .OrderByDescending(p => p.LastActive).ThenBy(p => p.Name, StringComparer.CurrentCulture)
        .ThenBy(p => p.Id, StringComparer.Ordinal).Select(p => new CartridgeProfile(p.Id, p.Name)).ToArray();

    public PlayerGroupDocument[] Groups() => Documents("group").Select(p => PlayerDataFormat.Deserialize<PlayerGroupDocument>(p.Json)).ToArray();

    /// <summary>
    /// Settings documents are keyed by owner id, so the owner is used directly as the document id.
    /// </summary>
    public PlayerSettingsDocument Settings(string owner)
    {
        var document = Find("settings", owner);
        return document == null ? null : PlayerDataFormat.Deserialize<PlayerSettingsDocument>(document.Json);
    }

    /// <summary>
    /// The deferred transaction makes the library and profile reads in Players see the same
    /// database state.
    /// </summary>
    public CartridgeProfile ActiveOwner()
    {
        using var db = Open(true);
        using var transaction = db.BeginTransaction(deferred: true);
        return ActiveOwner(db);
    }

    private static CartridgeProfile ActiveOwner(SqliteConnection db)
    {
        var players = Players(db);
        return players.Length == 0 ? null : PlayerGroups.Identity(players);
    }

    public CartridgeProfile[] Players()
    {
        using var db = Open(true);
        using var transaction = db.BeginTransaction(deferred: true);
        return Players(db);
    }

    /// <summary>
    /// Players follow the order of the library document's PlayerIds. SingleOrDefault throws if more
    /// than one library document is indexed. The result is all or nothing: PlayerIds [a, b] with
    /// only profile a indexed gives an empty array.
    /// </summary>
    private static CartridgeProfile[] Players(SqliteConnection db)
    {
        var library = Documents(db, "library").SingleOrDefault();
        if (library == null) return Array.Empty<CartridgeProfile>();
        var selected = PlayerDataFormat.Deserialize<PlayerLibraryDocument>(library.Json).PlayerIds;
        var profiles = Documents(db, "profile")
            .Select(p => PlayerDataFormat.Deserialize<PlayerProfileDocument>(p.Json))
            .ToDictionary(p => p.Id, p => new CartridgeProfile(p.Id, p.Name), StringComparer.Ordinal);
        return selected.Length == 0 || selected.Any(p => !profiles.ContainsKey(p))
            ? Array.Empty<CartridgeProfile>() : selected.Select(p => profiles[p]).ToArray();
    }

    /// <summary>
    /// Both ids are validated with a limit of 512 before any database work. ON CONFLICT DO NOTHING
    /// keeps the first binding, so a later call that maps the same device to a different portable
    /// id has no effect.
    /// </summary>
    public void BindGame(string deviceId, string portableId)
    {
        PlayerDataFormat.Identifier(deviceId, 512); PlayerDataFormat.Identifier(portableId, 512);
        using var db = Open(false); using var command = db.CreateCommand();
        command.CommandText = "INSERT INTO player_game_ids VALUES($device,$portable) ON CONFLICT(device_id) DO NOTHING";
        command.Parameters.AddWithValue("$device", deviceId); command.Parameters.AddWithValue("$portable", portableId);
        command.ExecuteNonQuery();
    }

    public string GameId(string deviceId) { using var db = Open(true); return GameId(db, deviceId); }

    /// <summary>
    /// ExecuteScalar yields null when the device has no row, so unbound devices return null.
    /// </summary>
    private static string GameId(SqliteConnection db, string deviceId)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT game_id FROM player_game_ids WHERE device_id=$device";
        command.Parameters.AddWithValue("$device", deviceId);
        return command.ExecuteScalar() as string;
    }

    public SavedGameChoice[] SavedGames(string deviceId, string owner = null, bool selectedOnly = false)
    {
        using var db = Open(true);
        using var transaction = db.BeginTransaction(deferred: true);
        return SavedGames(db, deviceId, owner, selectedOnly);
    }

    /// <summary>
    /// An unbound device id is used as the game id itself. Group names overwrite profile names that
    /// share the same id. Owners found in neither fall back to their raw id as the display name.
    /// </summary>
    private static SavedGameChoice[] SavedGames(SqliteConnection db, string deviceId, string owner, bool selectedOnly)
    {
        var gameId = GameId(db, deviceId) ?? deviceId;
        var profiles = Documents(db, "profile").Select(p => PlayerDataFormat.Deserialize<PlayerProfileDocument>(p.Json)).ToDictionary(p => p.Id, p => p.Name);
        foreach (var group in Documents(db, "group").Select(p => PlayerDataFormat.Deserialize<PlayerGroupDocument>(p.Json))) profiles[group.Id] = group.Name;
        using var command = db.CreateCommand();
        // The runs CTE takes published runs that have no local row with the same id (of any
        // library) and labels each one synchronized when a witness for the bound library matches
        // the playthrough's current object hash, otherwise source_known. It adds the bound
        // library's local runs with their stored state. A run is dropped if it is tombstoned
        // itself or if its owner is tombstoned as a profile or group.
        command.CommandText = """
WITH runs AS (
    SELECT r.id,r.owner_id,r.game_id,r.json,CASE WHEN EXISTS (
        SELECT 1 FROM player_save_witnesses w JOIN player_objects o ON o.kind='playthrough' AND o.id=w.id AND o.hash=w.hash
        WHERE w.id=r.id AND w.library_id=(SELECT library_id FROM player_state WHERE singleton=1))
        THEN 'synchronized' ELSE 'source_known' END AS sync_state FROM player_runs r
    WHERE id NOT IN (SELECT id FROM player_local_runs)
    UNION ALL SELECT id,owner_id,game_id,json,state FROM player_local_runs
    WHERE library_id=(SELECT library_id FROM player_state WHERE singleton=1)
)
SELECT r.json,CASE WHEN s.run_id=r.id THEN 1 ELSE 0 END,r.sync_state FROM runs r
LEFT JOIN player_selections s ON s.owner_id=r.owner_id AND s.game_id=r.game_id
WHERE r.game_id=$game AND ($owner IS NULL OR r.owner_id=$owner) AND ($selected=0 OR s.run_id=r.id)
  AND NOT EXISTS (SELECT 1 FROM player_tombstones t WHERE (t.kind='playthrough' AND t.id=r.id)
      OR (t.kind IN ('profile','group') AND t.id=r.owner_id))
""";
        command.Parameters.AddWithValue("$game", gameId);
        // A NULL $owner turns the owner filter off through the "$owner IS NULL" test.
        command.Parameters.AddWithValue("$owner", owner == null ? DBNull.Value : owner);
        command.Parameters.AddWithValue("$selected", selectedOnly ? 1 : 0);
        using var reader = command.ExecuteReader();
        var items = new List<SavedGameChoice>();
        while (reader.Read())
        {
            var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(reader.GetString(0));
            // Column 1 is the selection flag from the LEFT JOIN; it is 1 only when the owner's
            // selected run for this game is this run.
            items.Add(new SavedGameChoice(run.Id, run.Name, run.OwnerId, profiles.GetValueOrDefault(run.OwnerId, run.OwnerId), reader.GetInt32(1) == 1,
                run.Progress.Select(b => new ProgressChoice(b.Id, b.Device, b.SavedUtc, b.Files.Length)).ToArray(),
                run.LastPlayedUtc, run.PlayedSeconds, 0, reader.GetString(2)));
        }
        // Descending on a bool puts the requested owner's runs first; with owner null every key is
        // false unless ProfileId is null, so only the name sorts apply.
        return items.OrderByDescending(p => p.ProfileId == owner).ThenBy(p => p.ProfileName, StringComparer.CurrentCulture)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture).ToArray();
    }

    /// <summary>
    /// All reads share one deferred transaction. The owner is the requested one or else the active
    /// owner. Saved games are loaded only when a game id is given and, with selectedOnly, only when
    /// an owner is known. Without selectedOnly the owner is not passed on, so every owner's runs
    /// are listed.
    /// </summary>
    public PlayerDataView View(string gameId = null, string requestedOwner = null, bool selectedOnly = false)
    {
        using var db = Open(true);
        using var transaction = db.BeginTransaction(deferred: true);
        var state = State(db);
        var active = ActiveOwner(db);
        var profiles = Documents(db, "profile")
            .Select(p => PlayerDataFormat.Deserialize<PlayerProfileDocument>(p.Json))
            .OrderByDescending(p => p.LastActive)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .ThenBy(p => p.Id, StringComparer.Ordinal)
            .Select(p => new CartridgeProfile(p.Id, p.Name))
            .ToArray();
        var groups = Documents(db, "group").Select(p =>
            PlayerDataFormat.Deserialize<PlayerGroupDocument>(p.Json)).ToArray();
        var owner = requestedOwner ?? active?.Id;
        PlayerDataDocument settingsDocument = owner == null ? null
            : Documents(db, "settings").FirstOrDefault(p => p.Id == owner);
        var selected = settingsDocument == null ? null
            : PlayerDataFormat.Deserialize<PlayerSettingsDocument>(settingsDocument.Json);
        var saved = gameId != null && (!selectedOnly || owner != null) ? SavedGames(db, gameId, selectedOnly ? owner : null, selectedOnly) : Array.Empty<SavedGameChoice>();
        return new PlayerDataView(state, profiles, groups, active, selected, saved);
    }

    /// <summary>
    /// Library documents are never treated as missing. Example: document X is absent under
    /// fingerprint F1; the first call stores F1 and returns nothing, and a second call with F1
    /// returns a tombstone with a new operation id. A call under F2 in between overwrites the
    /// witness and restarts the process. Tombstones are only returned here, not written.
    /// </summary>
    internal PlayerTombstone[] ConfirmedMissing(PlayerDataSnapshot snapshot)
    {
        using var db = Open(false); using var transaction = db.BeginTransaction();
        var found = snapshot.Documents.Select(p => (p.Kind, p.Id)).ToHashSet();
        var confirmed = new List<PlayerTombstone>();
        foreach (var missing in Documents(db, null).Where(p => !found.Contains((p.Kind, p.Id)) && p.Kind != "library"))
        {
            using var command = db.CreateCommand(); command.Transaction = transaction;
            command.CommandText = "SELECT witness FROM player_missing WHERE kind=$kind AND id=$id";
            command.Parameters.AddWithValue("$kind", missing.Kind); command.Parameters.AddWithValue("$id", missing.Id);
            if (command.ExecuteScalar() as string == snapshot.Fingerprint)
                confirmed.Add(new PlayerTombstone(missing.Kind, missing.Id, Guid.NewGuid().ToString("N")));
            else
            {
                // The same command is reused, so $kind and $id stay bound and only $witness is
                // added.
                command.CommandText = "INSERT INTO player_missing VALUES($kind,$id,$witness) ON CONFLICT(kind,id) DO UPDATE SET witness=$witness";
                command.Parameters.AddWithValue("$witness", snapshot.Fingerprint); command.ExecuteNonQuery();
            }
        }
        transaction.Commit(); return confirmed.ToArray();
    }

    /// <summary>
    /// The first publish binds the index to the snapshot's library, and a snapshot from any other
    /// library throws before anything changes. Indexed documents that the snapshot lacks and that
    /// are not tombstoned stay in place. All writes commit together, so readers see either the old
    /// state or the new one.
    /// </summary>
    internal void Publish(PlayerDataSnapshot snapshot, string status = "ready")
    {
        using var db = Open(false); using var transaction = db.BeginTransaction(); using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT library_id FROM player_state WHERE singleton=1";
        var boundLibraryId = command.ExecuteScalar() as string;
        if (boundLibraryId != null && boundLibraryId != snapshot.LibraryId) throw new InvalidOperationException("Denne pc er knyttet til andre spillerdata. Vælg bevidst den nye placering.");
        // Parameters are cleared before each statement because this one command runs every
        // statement.
        void Execute(string sql, params (string, object)[] args)
        { command.Parameters.Clear(); command.CommandText = sql; foreach (var arg in args) command.Parameters.AddWithValue(arg.Item1, arg.Item2); command.ExecuteNonQuery(); }
        using var tombstoned = db.CreateCommand();
        tombstoned.Transaction = transaction;
        tombstoned.CommandText = "SELECT kind,id FROM player_tombstones";
        // Stored tombstones are added to the snapshot's own, so a document deleted in an earlier
        // publish is not reinserted when a later snapshot contains it again.
        var deleted = snapshot.Tombstones.Entries.Select(p=>(p.Kind,p.Id)).ToHashSet();
        using (var reader = tombstoned.ExecuteReader())
            while (reader.Read()) deleted.Add((reader.GetString(0), reader.GetString(1)));
        foreach (var tombstone in snapshot.Tombstones.Entries)
        {
            // OR IGNORE keeps the operation id of the first tombstone recorded for a key.
            Execute("INSERT OR IGNORE INTO player_tombstones VALUES($kind,$id,$op)", ("$kind",tombstone.Kind),("$id",tombstone.Id),("$op",tombstone.OperationId));
            Execute("DELETE FROM player_objects WHERE kind=$kind AND id=$id", ("$kind",tombstone.Kind),("$id",tombstone.Id));
            Execute("DELETE FROM player_missing WHERE kind=$kind AND id=$id", ("$kind",tombstone.Kind),("$id",tombstone.Id));
            if (tombstone.Kind == "playthrough") Execute("DELETE FROM player_runs WHERE id=$id", ("$id",tombstone.Id));
            // Settings tombstones carry the owner id, so all of that owner's selections are
            // removed with them.
            if (tombstone.Kind == "settings") Execute("DELETE FROM player_selections WHERE owner_id=$id", ("$id",tombstone.Id));
        }
        foreach (var document in snapshot.Documents.Where(p => !deleted.Contains((p.Kind,p.Id))))
        {
            Execute("INSERT INTO player_objects VALUES($kind,$id,$path,$json,$hash) ON CONFLICT(kind,id) DO UPDATE SET path=$path,json=$json,hash=$hash",
                ("$kind", document.Kind), ("$id", document.Id), ("$path", document.RelativePath), ("$json", document.Json), ("$hash", document.Sha256));
            // A document present in the snapshot clears any missing witness, so a later absence
            // starts a fresh count in ConfirmedMissing.
            Execute("DELETE FROM player_missing WHERE kind=$kind AND id=$id", ("$kind", document.Kind), ("$id", document.Id));
            if (document.Kind == "playthrough")
            {
                var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
                Execute("INSERT INTO player_runs VALUES($id,$owner,$game,$json) ON CONFLICT(id) DO UPDATE SET owner_id=$owner,game_id=$game,json=$json",
                    ("$id", run.Id), ("$owner", run.OwnerId), ("$game", run.GameId), ("$json", document.Json));
            }
            if (document.Kind == "settings")
            {
                var selected = PlayerDataFormat.Deserialize<PlayerSettingsDocument>(document.Json);
                // The owner's selections are replaced wholesale. Two entries for the same game
                // would break the (owner_id, game_id) key and roll back the whole publish.
                Execute("DELETE FROM player_selections WHERE owner_id=$owner", ("$owner", selected.OwnerId));
                foreach (var item in selected.SelectedPlaythroughs)
                    Execute("INSERT INTO player_selections VALUES($owner,$game,$run)", ("$owner",selected.OwnerId),("$game",item.GameId),("$run",item.PlaythroughId));
            }
        }
        // Generation rises by one per committed publish, for example from 0 to 1 on the first.
        Execute("UPDATE player_state SET generation=generation+1,status=$status,library_id=$library WHERE singleton=1", ("$status",status),("$library",snapshot.LibraryId));
        transaction.Commit();
    }

    /// <summary>
    /// Only status changes; generation, the bound library and all indexed data stay as they are.
    /// </summary>
    internal void Unavailable(string status)
    {
        using var db = Open(false); using var command = db.CreateCommand();
        command.CommandText = "UPDATE player_state SET status=$status WHERE singleton=1"; command.Parameters.AddWithValue("$status", status);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A witness is written only when the playthrough is indexed, the receipt names the bound
    /// library, and a progress entry matches both its id and its file fingerprint. The witness
    /// stores the document's current hash, and SavedGames reports synchronized only while the
    /// indexed hash still equals it.
    /// </summary>
    internal void MarkSynchronized(CurrentSaveReceipt receipt)
    {
        var document=Find("playthrough",receipt.PlaythroughId);
        if(document==null||State().LibraryId!=receipt.LibraryId)return;
        var run=PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
        if(!run.Progress.Any(p=>p.Id==receipt.ProgressId&&PlayerSaveOutbox.FilesFingerprint(p.Files)==receipt.FilesFingerprint))return;
        using var db=Open(false);using var command=db.CreateCommand();
        command.CommandText="INSERT INTO player_save_witnesses VALUES($id,$lib,$hash) ON CONFLICT(id) DO UPDATE SET library_id=$lib,hash=$hash";
        command.Parameters.AddWithValue("$id",run.Id);command.Parameters.AddWithValue("$lib",receipt.LibraryId);command.Parameters.AddWithValue("$hash",document.Sha256);command.ExecuteNonQuery();
    }

    /// <summary>
    /// The combined document takes precedence over the pending payload. Its serialized form is what
    /// gets stored.
    /// </summary>
    internal void ProjectLocal(PendingCurrentSave pending,PlayerPlaythroughDocument combined=null)
    {
        var local=combined??PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(pending.Payload);
        // Parse's result is not kept; the call runs on the serialized JSON before the database is
        // opened.
        var combinedJson=PlayerDataFormat.Serialize(local);PlayerDataFormat.Parse(pending.RelativePath,combinedJson);
        using var db=Open(false);using var transaction=db.BeginTransaction();using var command=db.CreateCommand();command.Transaction=transaction;
        command.CommandText="SELECT library_id FROM player_state WHERE singleton=1";
        // This also throws when no library is bound yet, because null differs from any non-null
        // pending library id.
        if(command.ExecuteScalar() as string!=pending.LibraryId)throw new InvalidDataException("Den lokale saveændring tilhører andre spillerdata.");
        command.CommandText="INSERT INTO player_local_runs VALUES($id,$lib,$owner,$game,$json,$state,$op) ON CONFLICT(id) DO UPDATE SET library_id=$lib,owner_id=$owner,game_id=$game,json=$json,state=$state,operation_id=$op";
        command.Parameters.AddWithValue("$id",local.Id);
        command.Parameters.AddWithValue("$lib",pending.LibraryId);
        command.Parameters.AddWithValue("$owner",local.OwnerId);
        command.Parameters.AddWithValue("$game",local.GameId);
        command.Parameters.AddWithValue("$json",combinedJson);
        // Any state other than needs_review is stored as local_pending.
        command.Parameters.AddWithValue("$state",pending.State=="needs_review"?"needs_review":"local_pending");
        command.Parameters.AddWithValue("$op",pending.OperationId);
        command.ExecuteNonQuery();transaction.Commit();
    }

    /// <summary>
    /// A row is deleted only when run, library and operation all match, so a newer projection of
    /// the same run with another operation id stays. No matching row is not an error.
    /// </summary>
    internal void RemoveLocal(string library,string run,string operation)
    {
        using var db=Open(false);using var command=db.CreateCommand();
        command.CommandText="DELETE FROM player_local_runs WHERE id=$id AND library_id=$lib AND operation_id=$op";
        command.Parameters.AddWithValue("$id",run); command.Parameters.AddWithValue("$lib",library); command.Parameters.AddWithValue("$op",operation);
        command.ExecuteNonQuery();
    }
}
