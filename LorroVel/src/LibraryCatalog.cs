/*
 * Stores uploaded library games and their artwork in a per-user SQLite database under the runtime
 * metadata root, separated by a scope string. Sync validates a batch of uploads, upserts each one
 * as JSON into items, then reads the rows back to build each game's state. That state draws on
 * store data, the metadata catalog and the stored artwork. SaveArtwork accepts an image only for a
 * game already stored in the same scope. It writes the image bytes once per SHA-256 hash in
 * image_blobs, and artwork rows point at them by hash; ReadArtwork joins the two tables back
 * together.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace LorroVel;

public sealed class LibraryCatalog(string root)
{
    readonly string _metadataRoot = CartridgeRuntimeData.Root(root);
    /// <summary>
    /// Released is kept only if it parses as a DateOnly, otherwise it is null. ExternalIds keeps
    /// only "Steam" entries whose value is a positive long, so "Steam" mapped to "0" or "abc" is
    /// dropped. The whole dictionary is null when Metadata or Information is null.
    /// </summary>
    public static MetadataContribution Seed(LibraryGameUpload game) => new("Library", game.Key, game.Title, game.Metadata?.Description,
        System.DateOnly.TryParse(game.Metadata?.Released, out var r) ? r : null, game.Metadata?.Genres,
        ExternalIds: game.Metadata?.Information?.ExternalIds.Where(p => p.Key == "Steam" && long.TryParse(p.Value, out var id) && id > 0).ToDictionary(),
        CoverUrl: StoreArtworkCache.Normalize(game.Metadata?.Information?.CoverUrl));
    public static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Null fails the length pattern, so ValidKey(null) is false without throwing.
    /// </summary>
    public static bool ValidKey(string value) => value is { Length: 64 } && value.All(c => char.IsAsciiHexDigitLower(c));
    /// <summary>
    /// Only a 64-character lowercase hex secret yields a scope, and the scope is its SHA-256 hex.
    /// Any other secret, including null, gives null.
    /// </summary>
    public static string? Scope(string? secret) => ValidKey(secret!) ? Hash(secret!) : null;
    /// <summary>
    /// Each call opens a new unpooled connection and runs the schema script, so every public method
    /// works on a freshly created file or directory. A busy database is retried for up to 10000 ms
    /// before failing.
    /// </summary>
    SqliteConnection Open() { Directory.CreateDirectory(_metadataRoot);
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(_metadataRoot, "library.sqlite"), Pooling = false }.ToString()); c.Open();
        using var cmd = c.CreateCommand(); cmd.CommandText = """
PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000;
CREATE TABLE IF NOT EXISTS items(id INTEGER PRIMARY KEY AUTOINCREMENT,scope TEXT NOT NULL,key TEXT NOT NULL,data TEXT NOT NULL,UNIQUE(scope,key));
CREATE TABLE IF NOT EXISTS image_blobs(hash TEXT PRIMARY KEY,media_type TEXT NOT NULL,bytes BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS artwork(scope TEXT NOT NULL,game_key TEXT NOT NULL,key TEXT NOT NULL,kind TEXT NOT NULL,hash TEXT NOT NULL,PRIMARY KEY(scope,game_key,key));
""";
        cmd.ExecuteNonQuery(); return c; }
    public LibraryGameState[] Sync(string? scope, LibraryGameUpload[] games, MetadataCatalog information, StoreCatalog store)
    {
        // Rejects the whole batch if any entry fails: at most 100 games, 64-char lowercase hex
        // keys, a non-blank title of at most 500 chars, a PostId that is null or positive, and
        // metadata whose JSON is at most 100000 chars.
        if (games is null || games.Length > 100 || games.Any(g => g is null || !ValidKey(g.Key) || string.IsNullOrWhiteSpace(g.Title) || g.Title.Length > 500 || g.PostId is <= 0 || JsonSerializer.Serialize(g.Metadata).Length > 100000))
            throw new ArgumentException("Invalid library metadata.");
        using (var db = Open())
        using (var transaction = db.BeginTransaction())
        {
            // When keys repeat, DistinctBy keeps the first upload for each key. The WHERE clause
            // skips the update when the stored JSON is already identical.
            foreach (var game in games.DistinctBy(g => g.Key))
            {
                using var c = db.CreateCommand(); c.Transaction = transaction;
                c.CommandText = "INSERT INTO items(scope,key,data) VALUES($s,$k,$d) ON CONFLICT(scope,key) DO UPDATE SET data=$d WHERE data<>$d";
                c.Parameters.AddWithValue("$s", scope);
                c.Parameters.AddWithValue("$k", game.Key);
                c.Parameters.AddWithValue("$d", JsonSerializer.Serialize(game));
                c.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        // Rows are re-read after commit so each game gets its row id. Information comes from the
        // store entry for PostId, then from the metadata catalog for the negated row id, then from
        // the upload's own metadata.
        var records = All(scope).ToDictionary(g => g.Game.Key);
        return games.DistinctBy(g => g.Key).Select(g => new LibraryGameState(g.Key,
            (g.PostId is { } id ? store.Find(id)?.Information : null) ?? information.ForPost(-records[g.Key].Id) ?? g.Metadata?.Information,
            Artwork(scope!, g.Key))).ToArray();
    }
    public LibraryWork[] All(string? scope = null) { using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT id,scope,data FROM items" + (scope is null ? "" : " WHERE scope=$s"); if (scope is not null) c.Parameters.AddWithValue("$s", scope);
        using var r = c.ExecuteReader(); var result = new List<LibraryWork>(); while (r.Read()) result.Add(new(r.GetInt64(0), r.GetString(1), JsonSerializer.Deserialize<LibraryGameUpload>(r.GetString(2))!)); return result.ToArray(); }
    public LibraryArtwork[] Artwork(string scope, string game) { using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT key,kind,hash FROM artwork WHERE scope=$s AND game_key=$g"; c.Parameters.AddWithValue("$s", scope); c.Parameters.AddWithValue("$g", game);
        using var r = c.ExecuteReader(); var result = new List<LibraryArtwork>(); while (r.Read()) result.Add(new(r.GetString(0), r.GetString(1), r.GetString(2))); return result.ToArray(); }
    public const int MaxArtworkBytes = 64_000_000;
    public void SaveArtwork(string scope, string game, string key, string kind, byte[] bytes)
    {
        var type = ImageType(bytes);
        // Type detection runs before validation, so a null type is rejected here together with bad
        // keys, an unknown kind or more than MaxArtworkBytes.
        if (!ValidKey(game) || !ValidKey(key) || kind is not ("cover" or "background" or "gallery") || bytes.Length > MaxArtworkBytes || type is null)
            throw new ArgumentException("Invalid library image.");
        using var db = Open(); using var transaction = db.BeginTransaction(); using var c = db.CreateCommand(); c.Transaction = transaction;
        c.CommandText = "SELECT count(*) FROM items WHERE scope=$s AND key=$g";
        c.Parameters.AddWithValue("$s", scope); c.Parameters.AddWithValue("$g", game);
        // UNIQUE(scope,key) means the count is 0 or 1, so artwork can only attach to a game
        // already synced into this scope.
        if ((long)c.ExecuteScalar()! != 1) throw new ArgumentException("Unknown library game.");
        // $s and $g are still bound from the existence check. Identical bytes hash the same, so
        // INSERT OR IGNORE stores each image once. Re-saving a key repoints it to the new hash and
        // kind.
        c.CommandText = "INSERT OR IGNORE INTO image_blobs VALUES($h,$type,$b); INSERT INTO artwork VALUES($s,$g,$k,$kind,$h) ON CONFLICT(scope,game_key,key) DO UPDATE SET kind=$kind,hash=$h";
        c.Parameters.AddWithValue("$k", key); c.Parameters.AddWithValue("$kind", kind); c.Parameters.AddWithValue("$h", Convert.ToHexStringLower(SHA256.HashData(bytes))); c.Parameters.AddWithValue("$type", type); c.Parameters.AddWithValue("$b", bytes);
        c.ExecuteNonQuery(); transaction.Commit();
    }
    public (byte[] Bytes, string Type)? ReadArtwork(string scope, string game, string key)
    {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT b.bytes,b.media_type FROM artwork a JOIN image_blobs b ON b.hash=a.hash WHERE a.scope=$s AND a.game_key=$g AND a.key=$k";
        c.Parameters.AddWithValue("$s", scope); c.Parameters.AddWithValue("$g", game); c.Parameters.AddWithValue("$k", key);
        // Returns null when the key has no artwork row or its blob is missing from the join.
        using var r = c.ExecuteReader(); return r.Read() ? ((byte[])r[0], r.GetString(1)) : null;
    }
    /// <summary>
    /// Classifies by leading signature bytes only. Fewer than 12 bytes returns null because the
    /// WebP test reads bytes 8 to 11.
    /// </summary>
    public static string? ImageType(ReadOnlySpan<byte> bytes) => bytes.Length < 12 ? null
        : bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? "image/png"
        : bytes[..3].SequenceEqual(new byte[] { 255, 216, 255 }) ? "image/jpeg"
        : bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8) ? "image/webp"
        : bytes[..6].SequenceEqual("GIF87a"u8) || bytes[..6].SequenceEqual("GIF89a"u8) ? "image/gif"
        : bytes[..2].SequenceEqual("BM"u8) ? "image/bmp" : null;
}
