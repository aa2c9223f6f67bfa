/*
 * Stores catalog entries, game links and miscellaneous state in a SQLite file under the data root,
 * with each row holding a JSON-serialized value under a text or numeric id. Batch merges incoming
 * entries over stored ones, refreshes their trigram search rows and bumps an in-memory revision
 * that invalidates the post list ReadPosts caches. Publish copies entries, stripped of library
 * fields, into an export table where each changed row takes a new number from an autoincrement
 * sequence. FeedState reports the newest number, and Feed pages rows between a cursor and a
 * target. Browse filters visible entries by title, genre and year, orders them and returns pages
 * of 40.
 */
using System.Collections;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed partial class StoreCatalog(string dataRoot)
{
    /// <summary>
    /// Decoded posts, tagged with the _postRevision value that was current when they were loaded.
    /// </summary>
    sealed record PostView(long Revision, IReadOnlyList<StoreEntry> Entries);
    readonly string _metadataRoot = CartridgeRuntimeData.Root(dataRoot);
    PostView? _postView;
    /// <summary>
    /// Incremented after Batch and Release commit; the cached view is reused only while its
    /// revision still equals this counter.
    /// </summary>
    long _postRevision;

    /// <summary>
    /// Called first by Publish, FeedState and Feed. The epoch is a random 32-hex-digit string
    /// stored as JSON; INSERT OR IGNORE keeps the first one, so it stays fixed while the state row
    /// exists.
    /// </summary>
    void ExportSchema()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS export_sequence(id INTEGER PRIMARY KEY AUTOINCREMENT);
            CREATE TABLE IF NOT EXISTS export_posts(id INTEGER PRIMARY KEY,revision INTEGER NOT NULL,data TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS export_revision ON export_posts(revision);
            INSERT OR IGNORE INTO state(id,data) VALUES('export-epoch',json_quote(lower(hex(randomblob(16)))));
            """;
        cmd.ExecuteNonQuery();
    }

    public void Publish(IEnumerable<StoreEntry> entries)
    {
        ExportSchema();
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var entry in entries)
        {
            // Library fields are blanked so the exported JSON does not depend on local library
            // state, which keeps the comparison below stable.
            var presented = entry with { LibraryGameId = null, LibraryInstalled = false, DisplayTitle = null };
            var data = JsonSerializer.Serialize(presented);
            using var existing = db.CreateCommand();
            existing.Transaction = tx;
            existing.CommandText = "SELECT data FROM export_posts WHERE id=$id";
            existing.Parameters.AddWithValue("$id", entry.Id);
            // Unchanged entries keep their old revision, so they are not sent to feed readers
            // again.
            if (existing.ExecuteScalar() is string row && row == data)
                continue;
            using var sequence = db.CreateCommand();
            sequence.Transaction = tx;
            // Each changed entry draws a fresh sequence id; AUTOINCREMENT never reuses ids, so
            // revisions only grow. Publishing three entries with one changed adds exactly one
            // revision.
            sequence.CommandText = "INSERT INTO export_sequence DEFAULT VALUES; SELECT last_insert_rowid();";
            var revision = (long)sequence.ExecuteScalar()!;
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // The upsert moves an existing post to its new revision, so a post appears in the feed
            // once, at its latest change.
            cmd.CommandText = "INSERT INTO export_posts VALUES($id,$revision,$data) ON CONFLICT(id) DO UPDATE SET revision=$revision,data=$data";
            cmd.Parameters.AddWithValue("$id", entry.Id);
            cmd.Parameters.AddWithValue("$revision", revision);
            cmd.Parameters.AddWithValue("$data", data);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// The head revision is the largest sequence id, or 0 before anything was published. The
    /// enriched count covers visible entries whose information lists a source other than the one
    /// named in the filter.
    /// </summary>
    public CatalogFeedState FeedState(string? message = null)
    {
        ExportSchema();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT coalesce(max(id),0) FROM export_sequence";
        var all = VisibleEntries();
        var enrichedCount = all.Count(e => e.Information?.Sources.Any(s => s.Name != "FitGirl") == true);
        return new CatalogFeedState(Read<string>("state", "export-epoch"), (long)cmd.ExecuteScalar()!, all.Count, enrichedCount, State().Complete, message,
            Rankings(), ExcludedUrls(), ActiveSourceStatuses());
    }

    /// <summary>
    /// Reads at most 100 rows with after &lt; revision &lt;= target, in revision order; a negative
    /// after is treated as 0. With target 250 and rows 1 to 250, calls return cursors 100, 200,
    /// then 250 marked terminal.
    /// </summary>
    public CatalogFeedBatch Feed(long after, long target)
    {
        ExportSchema();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT revision,data FROM export_posts WHERE revision>$after AND revision<=$target ORDER BY revision LIMIT 100";
        cmd.Parameters.AddWithValue("$after", Math.Max(0, after));
        cmd.Parameters.AddWithValue("$target", target);
        using var reader = cmd.ExecuteReader();
        var entries = new List<StoreEntry>();
        var cursor = after;
        while (reader.Read())
        {
            cursor = reader.GetInt64(0);
            entries.Add(JsonSerializer.Deserialize<StoreEntry>(reader.GetString(1))!);
        }
        // A short page means nothing is left below the target, so the cursor jumps to target.
        // Exactly 100 remaining rows give one more, empty call that is terminal.
        var terminal = entries.Count < 100;
        return new(Read<string>("state", "export-epoch"), target, terminal ? target : cursor, terminal, entries.ToArray());
    }

    /// <summary>
    /// Every call returns a new unpooled connection that the caller disposes; the schema statements
    /// are idempotent, so any method can be the first to touch a fresh file.
    /// </summary>
    SqliteConnection Open()
    {
        Directory.CreateDirectory(_metadataRoot);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_metadataRoot, "store.sqlite"),
            Pooling = false
        }.ToString());
        connection.Open();
        using var cmd = connection.CreateCommand();
        // busy_timeout makes a locked database wait up to ten seconds before failing. The trigram
        // tokenizer matches substrings of three or more characters, which is why SearchIds skips
        // shorter keys.
        cmd.CommandText = """
            PRAGMA busy_timeout=10000;
            CREATE TABLE IF NOT EXISTS posts(id INTEGER PRIMARY KEY, title TEXT NOT NULL, data TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS state(id TEXT PRIMARY KEY, data TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS sources(id TEXT PRIMARY KEY, data TEXT NOT NULL);
            CREATE VIRTUAL TABLE IF NOT EXISTS store_search USING fts5(id UNINDEXED,names,tokenize='trigram');
            """;
        cmd.ExecuteNonQuery();
        return connection;
    }

    public IReadOnlyList<StoreEntry> Search(string query = "", int page = 1, string? genre = null, string? language = null) =>
        Browse(query, page, genre, language).Entries;

    /// <summary>
    /// Loads the whole visible catalog, using the cached post list when it is current.
    /// </summary>
    public int Count => VisibleEntries().Count;

    /// <summary>
    /// The same exclusion rule VisibleEntries applies, for a single entry, re-reading the URL list
    /// on each call.
    /// </summary>
    public bool Excluded(StoreEntry entry) =>
        entry.NotGame || entry.Hypervisor || StorePresentation.HypervisorTitle(entry.Title) ||
        (Read<string[]>("state", "hypervisor-urls") ?? []).Contains(entry.Url, StringComparer.OrdinalIgnoreCase);

    public void Hypervisors(string[] urls) => Write("state", "hypervisor-urls", urls);

    public void Ranking(StoreRanking ranking) => Write("state", "ranking-" + ranking.Period, ranking);

    /// <summary>
    /// Only the week, month and year rankings, in that order; periods with no stored ranking are
    /// left out.
    /// </summary>
    public IReadOnlyList<StoreRanking> Rankings() => new[] { "week", "month", "year" }.Select(p => Read<StoreRanking>("state", "ranking-" + p)).OfType<StoreRanking>().ToArray();

    public IReadOnlyList<StoreEntry> VisibleEntries()
    {
        // The URL list is read once into a case-insensitive set rather than once per entry.
        var excluded = (Read<string[]>("state", "hypervisor-urls") ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Entries().Where(e => !e.NotGame && !e.Hypervisor && !StorePresentation.HypervisorTitle(e.Title) && !excluded.Contains(e.Url)).ToArray();
    }

    public StoreBrowseResult Browse(string query = "", int page = 1, string? genre = null, string? language = null,
        int? year = null, string sort = "newest", string? period = null, Func<StoreEntry, StoreEntry>? presentation = null)
    {
        var rankings = Rankings();
        // The presentation runs before filtering, so matching, sorting and the option lists all
        // see presented entries.
        var all = presentation is null ? VisibleEntries() : VisibleEntries().Select(presentation).ToArray();
        var searchIds = SearchIds(query);
        // Genre and year options come from all visible entries, not the filtered set, so the
        // choices do not shrink as filters are applied.
        var options = new StoreBrowseOptions(all.SelectMany(e => e.Genres ?? []).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray(),
            all.Where(e => e.ReleaseDate is not null).Select(e => e.ReleaseDate!.Value.Year).Distinct().OrderDescending().ToArray());
        // Follows the ranking's URL order, since Join keeps outer order, and drops URLs that have
        // no visible entry.
        IEnumerable<StoreEntry> Ranked(string p) =>
            (rankings.FirstOrDefault(r => r.Period == p)?.Urls ?? []).Join(all, u => u, e => e.Url, (_, e) => e, StringComparer.OrdinalIgnoreCase);
        IEnumerable<StoreEntry> ranked = period is "week" or "month" or "year"
            ? Ranked(period)
            : all;
        var filtered = ranked.Where(e => Matches(e, query, genre, language, year, searchIds)).ToArray();
        // Unknown sort values fall to newest first. Popular with a period keeps ranking order;
        // without one, week positions come first and unranked entries follow, ordered by highest
        // id.
        IEnumerable<StoreEntry> ordered = sort switch
        {
            "title" => filtered.OrderBy(StorePresentation.Title, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Id),
            "oldest" => filtered.OrderBy(e => e.PublishedUtc ?? e.ModifiedUtc).ThenBy(e => e.Id),
            "updated" => filtered.OrderByDescending(e => e.ModifiedUtc).ThenByDescending(e => e.Id),
            "popular" when period is "week" or "month" or "year" => filtered,
            "popular" => filtered.OrderBy(WeeklyRank).ThenByDescending(e => e.Id),
            _ => filtered.OrderByDescending(e => e.PublishedUtc ?? e.ModifiedUtc).ThenByDescending(e => e.Id)
        };
        int WeeklyRank(StoreEntry e)
        {
            var index = Array.FindIndex(rankings.FirstOrDefault(r => r.Period == "week")?.Urls ?? [], u => u == e.Url);
            // Unranked entries get int.MaxValue, so they sort after every ranked one.
            return index < 0 ? int.MaxValue : index;
        }
        bool Matches(StoreEntry e, string query, string? genre, string? language, int? year, HashSet<long>? searchIds)
        {
            // A match on the displayed title admits the entry even when the search index did not
            // return it.
            var exact = e.DisplayTitle is { } displayed && Title(displayed);
            // With no index result, the query has fewer than three key characters, so aliases, the
            // raw title and the presented title are checked directly. An empty query matches every
            // entry because every string contains the empty string.
            if (!exact && searchIds is null && !(e.Information?.Aliases ?? []).Append(e.Title).Append(StorePresentation.Title(e)).Any(Title)) return false;
            if (!exact && searchIds is not null && !searchIds.Contains(e.Id)) return false;
            return (genre is null || (e.Genres ?? []).Contains(genre, StringComparer.OrdinalIgnoreCase)) &&
                   (year is null || e.ReleaseDate?.Year == year);
            // Tries a case-insensitive substring match on the trimmed query, then a match on
            // normalized keys when the query's key is not empty.
            bool Title(string t) => t.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                    (GameTitleMatch.Key(query) is var key && key.Length > 0 && GameTitleMatch.Key(t).Contains(key, StringComparison.Ordinal));
        }
        // Page is clamped to 1..10000 with 40 per page, so page 3 skips 80 entries.
        var result = ordered.Skip((Math.Clamp(page, 1, 10000) - 1) * 40).Take(40).ToArray();
        // The total is the filtered count before paging; the highlights are the first five visible
        // entries of the week ranking.
        return new(result, filtered.Length, options, Ranked("week").Take(5).ToArray(), rankings);
    }

    public StoreEntry? Find(long id)
    {
        // Overlays a stored release date only when the entry carries no released information, the
        // same rule ReadPosts applies.
        var entry = Read<StoreEntry>("posts", id.ToString());
        if (entry is not null && entry.Information?.Released is null &&
            Read<StoreRelease>("state", "game-release-" + ReleaseKey(entry)) is { } release)
            entry = entry with { ReleaseDate = release.Date, ReleaseSourceId = release.SourceId, ReleaseSource = release.SelectedSource };
        return entry;
    }
    /// <summary>
    /// Without a stored row, a default state starting at page 1 is returned.
    /// </summary>
    public StoreSyncState State() => Read<StoreSyncState>("state", "sync") ?? new(1, null, null, false, null, true, 0);
    public void Batch(IEnumerable<StoreEntry> entries, StoreSyncState? state = null, RemoteCatalogCheckpoint? remote = null)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var entry in entries)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO posts VALUES($id,$title,$data) ON CONFLICT(id) DO UPDATE SET title=$title,data=$data";
            using var current = db.CreateCommand();
            current.Transaction = tx;
            current.CommandText = "SELECT data FROM posts WHERE id=$id";
            current.Parameters.AddWithValue("$id", entry.Id);
            // The stored row is read inside the same transaction before the upsert overwrites it.
            var old = current.ExecuteScalar() is string data ? JsonSerializer.Deserialize<StoreEntry>(data) : null;
            // Null incoming fields keep stored values, so a listing-only entry does not erase
            // details. Without a description, the Hypervisor and NotGame flags stay set once set;
            // with one, the incoming flags replace them. DetailSchema never decreases.
            var saved = old is null ? entry : entry with
            {
                Description = entry.Description ?? old.Description,
                Sources = entry.Sources ?? old.Sources,
                Version = entry.Version ?? old.Version,
                Genres = entry.Genres ?? old.Genres,
                Language = entry.Language ?? old.Language,
                Bytes = entry.Bytes ?? old.Bytes,
                CoverUrl = entry.CoverUrl ?? old.CoverUrl,
                PublishedUtc = entry.PublishedUtc ?? old.PublishedUtc,
                Hypervisor = entry.Description is null ? entry.Hypervisor || old.Hypervisor : entry.Hypervisor,
                NotGame = entry.Description is null ? entry.NotGame || old.NotGame : entry.NotGame,
                DetailSchema = Math.Max(entry.DetailSchema, old.DetailSchema),
                CanonicalTitle = entry.CanonicalTitle ?? old.CanonicalTitle,
                Information = entry.Information ?? old.Information
            };
            cmd.Parameters.AddWithValue("$id", entry.Id);
            cmd.Parameters.AddWithValue("$title", entry.Title);
            cmd.Parameters.AddWithValue("$data", JsonSerializer.Serialize(saved));
            cmd.ExecuteNonQuery();
            // The search row is rebuilt from the merged entry, so aliases kept from the old row
            // stay searchable.
            Index(db, tx, saved);
        }
        if (state is not null) Put(db, tx, "state", "sync", state);
        if (remote is not null) Put(db, tx, "state", "remote-catalog", remote);
        tx.Commit();
        // The counter is bumped after the commit, so a reader that sees the new revision loads
        // committed rows.
        Interlocked.Increment(ref _postRevision);
    }
    static void Index(SqliteConnection db, SqliteTransaction tx, StoreEntry entry)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // FTS5 has no key to upsert on, so the row is deleted and inserted again. Names holds the
        // distinct normalized keys of the aliases, raw title and presented title, joined by
        // spaces.
        cmd.CommandText = "DELETE FROM store_search WHERE id=$id; INSERT INTO store_search(id,names) VALUES($id,$names)";
        cmd.Parameters.AddWithValue("$id", entry.Id);
        cmd.Parameters.AddWithValue("$names", string.Join(' ', (entry.Information?.Aliases ?? []).Append(entry.Title).Append(StorePresentation.Title(entry)).Select(GameTitleMatch.Key).Distinct()));
        cmd.ExecuteNonQuery();
    }
    internal void RebuildSearchIndex()
    {
        // Entries are loaded before this connection opens its transaction.
        var entries = Entries();
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var clear = db.CreateCommand()) { clear.Transaction = tx; clear.CommandText = "DELETE FROM store_search"; clear.ExecuteNonQuery(); }
        foreach (var entry in entries) Index(db, tx, entry);
        tx.Commit();
    }
    /// <summary>
    /// Returns null for keys shorter than three characters so Browse falls back to direct matching.
    /// An empty index is filled from all posts on the first search that needs it.
    /// </summary>
    HashSet<long>? SearchIds(string query)
    {
        var key = GameTitleMatch.Key(query);
        if (key.Length < 3) return null;
        using var db = Open();
        using var count = db.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM store_search";
        if (Convert.ToInt64(count.ExecuteScalar()) == 0)
        {
            using var tx = db.BeginTransaction();
            foreach (var entry in Entries()) Index(db, tx, entry);
            tx.Commit();
        }
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT id FROM store_search WHERE store_search MATCH $q";
        // The key is wrapped in double quotes so FTS5 reads it as one string rather than as query
        // syntax.
        cmd.Parameters.AddWithValue("$q", "\"" + key + "\"");
        using var reader = cmd.ExecuteReader();
        var ids = new HashSet<long>();
        while (reader.Read()) ids.Add(reader.GetInt64(0));
        return ids;
    }
    /// <summary>
    /// The page call on the URL runs first, so if it throws, no link is written. A later link for
    /// the same game id replaces the earlier one.
    /// </summary>
    public void Link(GameSource source) { StoreLinks.Page(source.Url); Write("sources", source.GameId, source); }
    public GameSource? Source(string gameId) => Read<GameSource>("sources", gameId);
    public void Unlink(string gameId) { using var db = Open(); using var cmd = db.CreateCommand(); cmd.CommandText = "DELETE FROM sources WHERE id=$id"; cmd.Parameters.AddWithValue("$id", gameId); cmd.ExecuteNonQuery(); }
    public IReadOnlyList<GameSource> Sources() => ReadAll<GameSource>("sources");
    public IReadOnlyList<StoreEntry> Entries() => ReadPosts();
    public static string ReleaseKey(StoreEntry entry) => GameTitleMatch.Key(StorePresentation.Title(entry));
    /// <summary>
    /// Bumping the revision makes the next ReadPosts reload posts so the new date is overlaid.
    /// </summary>
    public void Release(StoreRelease release) { Write("state", "game-release-" + release.TitleKey, release); Interlocked.Increment(ref _postRevision); }
    /// <summary>
    /// Keyed by each release's TitleKey; if two rows share a key, the one read last wins.
    /// </summary>
    public IReadOnlyDictionary<string, StoreRelease> Releases() { using var db = Open(); using var cmd = db.CreateCommand(); cmd.CommandText = "SELECT data FROM state WHERE id LIKE 'game-release-%'"; using var reader = cmd.ExecuteReader(); var result = new Dictionary<string, StoreRelease>(); while (reader.Read()) { var release = JsonSerializer.Deserialize<StoreRelease>(reader.GetString(0))!; result[release.TitleKey] = release; } return result; }
    public StoreRelease? FindRelease(string titleKey) => Read<StoreRelease>("state", "game-release-" + titleKey);
    IReadOnlyList<StoreEntry> ReadPosts()
    {
        // The revision is captured before loading, so a write that lands during the load leaves
        // this view tagged as stale, and the next call reloads.
        var revision = Volatile.Read(ref _postRevision); if (Volatile.Read(ref _postView) is { } cached && cached.Revision == revision) return cached.Entries;
        var releases = Releases();
        using var db = Open(); using var cmd = db.CreateCommand(); cmd.CommandText = "SELECT data FROM posts"; using var reader = cmd.ExecuteReader();
        var list = new List<StoreEntry>();
        while (reader.Read()) { var entry = JsonSerializer.Deserialize<StoreEntry>(reader.GetString(0))!; if (entry.Information?.Released is null && releases.TryGetValue(ReleaseKey(entry), out var r)) entry = entry with { ReleaseDate = r.Date, ReleaseSourceId = r.SourceId, ReleaseSource = r.SelectedSource }; list.Add(entry); }
        Volatile.Write(ref _postView, new(revision, list));
        return list;
    }
    public InstalledGameVersion? InstalledVersion(string gameId) => Read<InstalledGameVersion>("state", "game-version-" + gameId);

    internal void RecordVersion(string gameId, InstalledGameVersion version) => Write("state", "game-version-" + gameId, version);
    public IReadOnlyList<LibraryPackageVersion> LibraryVersions(string gameId) => Read<LibraryPackageVersion[]>("state", "library-version-" + gameId) ?? [];
    internal void RecordLibraryVersions(string gameId, IReadOnlyList<LibraryPackageVersion> versions) =>
        Write("state", "library-version-" + gameId, versions);
    /// <summary>
    /// Returns default when no row has the id; the table name goes straight into the SQL text.
    /// </summary>
    T? Read<T>(string table, string id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"SELECT data FROM {table} WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<T>(json) : default;
    }
    IReadOnlyList<T> ReadAll<T>(string table)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"SELECT data FROM {table}";
        using var reader = cmd.ExecuteReader();
        var list = new List<T>();
        while (reader.Read()) list.Add(JsonSerializer.Deserialize<T>(reader.GetString(0))!);
        return list;
    }
    /// <summary>
    /// Opens its own connection and writes outside any transaction.
    /// </summary>
    void Write<T>(string table, string id, T value)
    {
        using var db = Open();
        Put(db, null, table, id, value);
    }
    /// <summary>
    /// Assumes a two-column (id, data) table such as state or sources; posts has three columns and
    /// is written by Batch instead.
    /// </summary>
    static void Put<T>(SqliteConnection db, SqliteTransaction? tx, string table, string id, T value)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"INSERT INTO {table} VALUES($id,$data) ON CONFLICT(id) DO UPDATE SET data=$data";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$data", JsonSerializer.Serialize(value));
        cmd.ExecuteNonQuery();
    }
}
