/*
 * Journals actions in a SQLite table. Begin writes an 'intent' row and returns its new id, and
 * Complete later marks that id as 'sent' or 'failed' with an end time. Each call opens its own
 * connection and creates the table if it is missing, so either method works on a fresh path.
 */
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed class CartridgeActionJournal(string databasePath)
{
    private SqliteConnection Open()
    {
        // SQLite does not create missing folders, so the parent directory must exist before
        // opening the connection.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // With pooling off, disposing the connection really closes it rather than keeping it in a
        // pool.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS actions (
              id TEXT PRIMARY KEY, kind TEXT NOT NULL, state TEXT NOT NULL,
              started_utc TEXT NOT NULL, ended_utc TEXT);
            """;
        command.ExecuteNonQuery();
        return connection;
    }

    public string Begin(string kind)
    {
        // Format "N" gives 32 hex digits with no hyphens, and this value is the primary key.
        var id = Guid.NewGuid().ToString("N");
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO actions VALUES ($id,$kind,'intent',$started,NULL)";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$kind", kind);
        // Timestamps are stored in round-trip "O" text form, in UTC.
        command.Parameters.AddWithValue("$started", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        return id;
    }

    public void Complete(string id, bool success)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE actions SET state=$state,ended_utc=$ended WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$state", success ? "sent" : "failed");
        command.Parameters.AddWithValue("$ended", DateTimeOffset.UtcNow.ToString("O"));
        // Zero updated rows means Begin never issued this id.
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("unknown_action");
    }
}
