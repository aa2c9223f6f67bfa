/*
 * Stores game metadata in a SQLite file and maps forum post ids onto game records. Every public
 * method opens its own short-lived connection through Open, which also makes sure the schema
 * exists. Save is the central write path: inside one transaction it picks a game id, stores each
 * provider's contribution, merges all stored contributions, and updates the games, references,
 * post map and full-text name rows. NextChecks, Fresh and RetryAfter use the post map's checked
 * time and the retry table to schedule refreshes. ImportProvider and MatchProvider keep a separate
 * title-keyed table per provider, and MigrationDataRead hashes or copies streams in 128 KiB chunks
 * with cancellation checks.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace LorroVel;

public sealed class MetadataCatalog
{
    /// <summary>
    /// Folder holding information.sqlite; Open recreates it on every call if it is missing.
    /// </summary>
    readonly string _metadataRoot;

    public MetadataCatalog(string root) => _metadataRoot = CartridgeRuntimeData.Root(root);

    SqliteConnection Open()
    {
        Directory.CreateDirectory(_metadataRoot);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_metadataRoot, "information.sqlite"),
            Pooling = false
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000;
CREATE TABLE IF NOT EXISTS games(id TEXT PRIMARY KEY,data TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS references_map(provider TEXT NOT NULL,external_id TEXT NOT NULL,game_id TEXT NOT NULL,PRIMARY KEY(provider,external_id));
CREATE TABLE IF NOT EXISTS post_map(post_id INTEGER PRIMARY KEY,game_id TEXT NOT NULL,checked TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS refresh_retry(post_id INTEGER PRIMARY KEY,due TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS contributions(game_id TEXT NOT NULL,provider TEXT NOT NULL,data TEXT NOT NULL,PRIMARY KEY(game_id,provider));
CREATE TABLE IF NOT EXISTS local_providers(provider TEXT NOT NULL,id TEXT NOT NULL,title_key TEXT NOT NULL,data TEXT NOT NULL,PRIMARY KEY(provider,id));
CREATE INDEX IF NOT EXISTS provider_title ON local_providers(provider,title_key);
CREATE VIRTUAL TABLE IF NOT EXISTS names USING fts5(game_id UNINDEXED,title,aliases,tokenize='unicode61 remove_diacritics 2');
""";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// The inner join returns null both when the post has no mapping and when its game row is
    /// absent.
    /// </summary>
    public GameInformation? ForPost(long postId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT g.data FROM games g JOIN post_map p ON p.game_id=g.id WHERE p.post_id=$id";
        command.Parameters.AddWithValue("$id", postId);
        return command.ExecuteScalar() is string json ? JsonSerializer.Deserialize<GameInformation>(json) : null;
    }

    public GameInformation? Find(string id)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "SELECT data FROM games WHERE id=$id"; command.Parameters.AddWithValue("$id", id);
        return command.ExecuteScalar() is string json ? JsonSerializer.Deserialize<GameInformation>(json) : null;
    }

    /// <summary>
    /// All game rows are buffered and the reader is disposed before the names table is cleared and
    /// refilled. Doing the work in one transaction means the emptied index is never committed on
    /// its own.
    /// </summary>
    internal void RebuildSearchIndex()
    {
        using var connection=Open();using var tx=connection.BeginTransaction();var games=new List<GameInformation>();
        using(var query=connection.CreateCommand()){query.Transaction=tx;query.CommandText="SELECT data FROM games";using var reader=query.ExecuteReader();while(reader.Read())games.Add(JsonSerializer.Deserialize<GameInformation>(reader.GetString(0))!);}
        using var write=connection.CreateCommand();write.Transaction=tx;write.CommandText="DELETE FROM names";write.ExecuteNonQuery();
        // The same command is reused for each row, so parameters are cleared first. Aliases are
        // joined with spaces into a single FTS column.
        foreach(var game in games){write.Parameters.Clear();write.CommandText="INSERT INTO names VALUES($id,$title,$aliases)";write.Parameters.AddWithValue("$id",game.Id);write.Parameters.AddWithValue("$title",game.Title);write.Parameters.AddWithValue("$aliases",string.Join(' ',game.Aliases));write.ExecuteNonQuery();}
        tx.Commit();
    }

    /// <summary>
    /// Returns false when there is no row, when the checked value does not parse, or when it is 30
    /// days old or more. Unchecked saves store DateTimeOffset.MinValue, so those posts always count
    /// as stale.
    /// </summary>
    public bool Fresh(long postId, DateTimeOffset now)
    {
        using var connection = Open();using var command = connection.CreateCommand();
        command.CommandText = "SELECT checked FROM post_map WHERE post_id=$id"; command.Parameters.AddWithValue("$id", postId);
        return command.ExecuteScalar() is string text && DateTimeOffset.TryParse(text, out var checkedAt) && now - checkedAt < TimeSpan.FromDays(30);
    }

    /// <summary>
    /// Gives each post its next due time. Games with EnrichmentRevision below 2 get MinValue, which
    /// makes them due at once. Otherwise a parsable retry date wins, and failing that the date is
    /// checked plus 30 days. Posts with an unparsable checked value are left out. A game that
    /// deserializes to null compares false against 2 and falls through to the date rules.
    /// </summary>
    public IReadOnlyDictionary<long,DateTimeOffset> NextChecks()
    {
        using var connection=Open();using var command=connection.CreateCommand();
        command.CommandText="SELECT p.post_id,p.checked,r.due,g.data FROM post_map p LEFT JOIN refresh_retry r ON r.post_id=p.post_id JOIN games g ON g.id=p.game_id";
        using var reader=command.ExecuteReader();var values=new Dictionary<long,DateTimeOffset>();
        while(reader.Read()){
            if(DateTimeOffset.TryParse(reader.GetString(1),out var checkedAt))
                values[reader.GetInt64(0)]=JsonSerializer.Deserialize<GameInformation>(reader.GetString(3))?.EnrichmentRevision<2?DateTimeOffset.MinValue:!reader.IsDBNull(2)&&DateTimeOffset.TryParse(reader.GetString(2),out var retry)?retry:checkedAt.AddDays(30);
        }
        return values;
    }

    /// <summary>
    /// Upserts a due time of now plus the delay in round-trip ("O") form. A checked Save deletes
    /// the row again.
    /// </summary>
    public void RetryAfter(long postId, TimeSpan delay)
    {
        using var connection=Open();using var command=connection.CreateCommand();
        command.CommandText="INSERT INTO refresh_retry VALUES($id,$due) ON CONFLICT(post_id) DO UPDATE SET due=$due";
        command.Parameters.AddWithValue("$id",postId);command.Parameters.AddWithValue("$due",(DateTimeOffset.UtcNow+delay).ToString("O"));command.ExecuteNonQuery();
    }

    /// <summary>
    /// Finds the game id first from the post's existing mapping. If the post has no mapping, it
    /// looks up every non-FitGirl contribution's external ids, plus the contribution's own provider
    /// and source id, in references_map. Exactly one distinct match reuses that game; zero or
    /// several matches create a new GUID.
    /// </summary>
    public GameInformation Save(long postId, string fallback, IEnumerable<MetadataContribution> values, bool checkedSources = true)
    {
        using var connection = Open();using var tx=connection.BeginTransaction();
        string? Scalar(string sql,params (string,object?)[] args){using var c=connection.CreateCommand();c.Transaction=tx;c.CommandText=sql;foreach(var(name,value)in args)c.Parameters.AddWithValue(name,value);return c.ExecuteScalar() as string;}
        void Exec(string sql,params (string,object?)[] args){using var c=connection.CreateCommand();c.Transaction=tx;c.CommandText=sql;foreach(var(name,value)in args)c.Parameters.AddWithValue(name,value);c.ExecuteNonQuery();}
        var id=Scalar("SELECT game_id FROM post_map WHERE post_id=$id",("$id",postId));
        var contributions=values.ToArray();
        var existing=contributions.Where(v=>v.Provider!="FitGirl").SelectMany(v=>(v.ExternalIds??new())
            .Append(new KeyValuePair<string,string>(v.Provider,v.SourceId))).Select(v=>Scalar(
                "SELECT game_id FROM references_map WHERE provider=$p AND external_id=$id",("$p",v.Key),("$id",v.Value)))
                .OfType<string>().Distinct().ToArray();
        id??=existing.Length==1?existing[0]:Guid.NewGuid().ToString("N");
        // Drops a contribution whose references already belong to a different game, unless it
        // comes from FitGirl or its title exactly matches the fallback. Example: a reference
        // mapped to game A while id is B, with a non-matching title, is discarded.
        contributions=contributions.Where(v=>v.Provider=="FitGirl"||GameInformationMerge.Exact(fallback,v.Title,v.Aliases)||!(v.ExternalIds??new()).Append(new(v.Provider,v.SourceId)).Select(p=>Scalar("SELECT game_id FROM references_map WHERE provider=$p AND external_id=$id",("$p",p.Key),("$id",p.Value))).OfType<string>().Any(other=>other!=id)).ToArray();
        // Each game keeps one contribution per provider, and a newer one replaces the old. A
        // missing RetrievedUtc is stamped with the current time.
        foreach(var v in contributions) Exec("INSERT INTO contributions VALUES($id,$p,$data) ON CONFLICT(game_id,provider) DO UPDATE SET data=$data",("$id",id),("$p",v.Provider),("$data",JsonSerializer.Serialize(v with { RetrievedUtc=v.RetrievedUtc??DateTimeOffset.UtcNow })));
        using var readContributions=connection.CreateCommand();readContributions.Transaction=tx;
        readContributions.CommandText="SELECT data FROM contributions WHERE game_id=$id";readContributions.Parameters.AddWithValue("$id",id);
        // The merge reads every contribution stored for the game, including ones from earlier
        // saves, not only the values passed in.
        var stored=new List<MetadataContribution>();using(var reader=readContributions.ExecuteReader())while(reader.Read())stored.Add(JsonSerializer.Deserialize<MetadataContribution>(reader.GetString(0))!);
        var merged=GameInformationMerge.Merge(id, fallback, stored);
        // When sources were not checked, the stored EnrichmentRevision is kept if it is higher, so
        // an unchecked save never lowers it.
        if(!checkedSources)
        {
            var prior=Scalar("SELECT data FROM games WHERE id=$id",("$id",id));
            if(prior!=null)merged=merged with{EnrichmentRevision=Math.Max(merged.EnrichmentRevision,JsonSerializer.Deserialize<GameInformation>(prior)?.EnrichmentRevision??0)};
        }
        Exec("INSERT INTO games VALUES($id,$data) ON CONFLICT(id) DO UPDATE SET data=$data",("$id",id),("$data",JsonSerializer.Serialize(merged)));
        // INSERT OR IGNORE means the first game to claim a provider/external id pair keeps it.
        foreach(var v in merged.ExternalIds)Exec("INSERT OR IGNORE INTO references_map VALUES($p,$external,$id)",("$p",v.Key),("$external",v.Value),("$id",id));
        // A checked save sets checked to now. An unchecked save writes MinValue only for a new row
        // and leaves an existing row's checked value untouched.
        Exec("INSERT INTO post_map VALUES($post,$id,$now) ON CONFLICT(post_id) DO UPDATE SET game_id=$id"+(checkedSources?",checked=$now":""),("$post",postId),("$id",id),("$now",(checkedSources?DateTimeOffset.UtcNow:DateTimeOffset.MinValue).ToString("O")));
        // Replaces the game's single FTS row so searches follow the merged title and aliases.
        Exec("DELETE FROM names WHERE game_id=$id",("$id",id));Exec("INSERT INTO names VALUES($id,$title,$aliases)",("$id",id),("$title",merged.Title),("$aliases",string.Join(' ',merged.Aliases)));
        if(checkedSources)Exec("DELETE FROM refresh_retry WHERE post_id=$id",("$id",postId));
        tx.Commit();return merged;
    }

    /// <summary>
    /// Replaces the provider's whole local table in one transaction. Each entry gets one row per
    /// distinct title key across its aliases and title. The row id is SourceId plus ":" plus the
    /// key, so an entry with two different title keys is stored twice. Null aliases are treated as
    /// empty.
    /// </summary>
    public void ImportProvider(string provider, IEnumerable<MetadataContribution> entries)
    {
        using var connection = Open();using var tx=connection.BeginTransaction();
        using(var delete=connection.CreateCommand()){delete.Transaction=tx;delete.CommandText="DELETE FROM local_providers WHERE provider=$p";delete.Parameters.AddWithValue("$p",provider);delete.ExecuteNonQuery();}
        foreach(var entry in entries)foreach(var title in (entry.Aliases??Array.Empty<string>()).Append(entry.Title).DistinctBy(GameTitleMatch.Key)){
            using var command=connection.CreateCommand();command.Transaction=tx;
            command.CommandText="INSERT INTO local_providers VALUES($p,$id,$key,$data) ON CONFLICT(provider,id) DO UPDATE SET title_key=$key,data=$data";
            command.Parameters.AddWithValue("$p",provider);command.Parameters.AddWithValue("$id",entry.SourceId+":"+GameTitleMatch.Key(title));
            command.Parameters.AddWithValue("$key",GameTitleMatch.Key(title));command.Parameters.AddWithValue("$data",JsonSerializer.Serialize(entry with { RetrievedUtc=entry.RetrievedUtc??DateTimeOffset.UtcNow }));command.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Matches on the key of the broadened title. Returns the contribution only when exactly one
    /// distinct SourceId is found; no match or an ambiguous match gives null.
    /// </summary>
    public MetadataContribution? MatchProvider(string provider,string title)
    {
        using var connection=Open();using var command=connection.CreateCommand();
        command.CommandText="SELECT data FROM local_providers WHERE provider=$p AND title_key=$key";command.Parameters.AddWithValue("$p",provider);command.Parameters.AddWithValue("$key",GameTitleMatch.Key(GameTitleMatch.Broaden(title)));
        using var reader=command.ExecuteReader();var rows=new List<MetadataContribution>();
        while(reader.Read())rows.Add(JsonSerializer.Deserialize<MetadataContribution>(reader.GetString(0))!);
        return rows.DistinctBy(v=>v.SourceId).ToArray() is [var only]?only:null;
    }
}

internal static class MigrationDataRead
{
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the stream from its current position to the end. A
    /// token that cannot be canceled takes the one-call path. Otherwise the stream is hashed in 128
    /// KiB chunks, with cancellation checked between reads.
    /// </summary>
    public static string Hash(Stream stream, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if(!ct.CanBeCanceled)
            return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
        using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var data=new byte[128*1024];int read;
        while((read=stream.Read(data))!=0){ct.ThrowIfCancellationRequested();hash.AppendData(data,0,read);}
        ct.ThrowIfCancellationRequested();
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Reads until Read returns 0. Cancellation is checked before the first read, between chunks
    /// and after the last one, so a canceled copy leaves the target holding the chunks written so
    /// far.
    /// </summary>
    public static void Copy(Stream source,Stream target,CancellationToken ct=default)
    {
        var b=new byte[128*1024];
        ct.ThrowIfCancellationRequested();
        int n;
        while((n=source.Read(b))!=0){ct.ThrowIfCancellationRequested();target.Write(b,0,n);}
        ct.ThrowIfCancellationRequested();
    }
}
