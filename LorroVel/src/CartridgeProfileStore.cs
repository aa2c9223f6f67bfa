/*
 * Keeps the list of player profiles and hands each call to one of three backends, checked in
 * order. If a portable player-data store exists for the database path, every call goes to it. If
 * setup is still pending, reads come from the setup state and writes are refused. Otherwise a
 * local SQLite table is used. The first connection opened by an instance creates or migrates that
 * table and records its schema as ready, so later connections skip that work.
 */
using Microsoft.Data.Sqlite;

namespace LorroVel;

/// <summary>
/// Player profiles, in the cartridge's SQLite database.
/// </summary>
public sealed class CartridgeProfileStore
{
    /// <summary>
    /// When this is non-null, every public method delegates to it and the SQLite file is never
    /// opened.
    /// </summary>
    private readonly PlayerDataProfiles? _portable;
    /// <summary>
    /// These two fields make the schema work run once per instance, even when several threads open
    /// connections together. `_schemaReady` only becomes true after every step has succeeded, so a
    /// failed attempt is retried on the next open.
    /// </summary>
    private readonly object _schemaGate = new();
    private string _databasePath;
    private bool _schemaReady;

    public CartridgeProfileStore(string databasePath)
    {
        _databasePath = databasePath;
        _portable = PlayerDataBinding.ProfilesFor(_databasePath);
    }

    private string Root =>
        Path.GetDirectoryName(Path.GetFullPath(_databasePath))!;

    /// <summary>
    /// Setup counts as pending only if there is no portable store and the setup file sits in the
    /// database's own directory.
    /// </summary>
    private bool AwaitingSetup =>
        _portable is null &&
        File.Exists(Path.Combine(Root, "cartridge-setup.json"));

    private void RequireLegacyWriter()
    {
        if (AwaitingSetup)
        {
            throw new InvalidOperationException(
                "Afslut opsætningen og genstart Cartridge, før profiler ændres.");
        }
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose. The schema is guaranteed to be
    /// current before it is returned. If opening or migrating fails, the connection is disposed
    /// here and the exception is rethrown.
    /// </summary>
    private SqliteConnection Open()
    {
        Directory.CreateDirectory(
            Path.GetDirectoryName(Path.GetFullPath(_databasePath))!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath, Pooling = false,
        }.ToString());
        try
        {
            connection.Open();
            lock (_schemaGate)
            {
            if (_schemaReady)
            {
                return connection;
            }

            using var command = connection.CreateCommand();
            // Every new or upgraded database holds the 'selmenex' row; INSERT OR IGNORE keeps
            // reruns from failing on its primary key.
            command.CommandText =
                "CREATE TABLE IF NOT EXISTS profiles (\n" +
                "  id TEXT PRIMARY KEY, name TEXT NOT NULL);\n" +
                "INSERT OR IGNORE INTO profiles (id,name) VALUES ('selmenex','Selmenex');";
            command.ExecuteNonQuery();

            // A database created with the per-profile PIN column is migrated
            // in place to a table without it.
            command.CommandText = "PRAGMA table_info(profiles)";
            // The second column returned by `table_info` is the column name.
            var hasPin = false;
            using (var columns = command.ExecuteReader())
            {
                while (columns.Read())
                {
                    hasPin |= columns.GetString(1) == "pin_hash";
                }
            }
            // The table is rebuilt without the column, keeping row order. The whole copy commits
            // or rolls back as one step.
            if (hasPin)
            {
                using (var transaction = connection.BeginTransaction())
                {
                    command.Transaction = transaction;
                    command.CommandText =
                        "CREATE TABLE profiles_without_pin (id TEXT PRIMARY KEY, name TEXT NOT NULL);\n" +
                        "INSERT INTO profiles_without_pin (id,name)\n" +
                        "  SELECT id,name FROM profiles ORDER BY rowid;\n" +
                        "DROP TABLE profiles;\n" +
                        "ALTER TABLE profiles_without_pin RENAME TO profiles;";
                    command.ExecuteNonQuery();
                    transaction.Commit();
                }
                // SQLite refuses to run VACUUM inside a transaction, so the command is detached
                // from it first.
                command.Transaction = null;
                command.CommandText = "VACUUM";
                command.ExecuteNonQuery();
            }

            // Profiles predate the recency column; existing rows keep rank 0,
            // and the active profile is seeded once.
            command.CommandText = "PRAGMA table_info(profiles)";
            var hasLastActive = false;
            using (var columns = command.ExecuteReader())
            {
                while (columns.Read())
                {
                    hasLastActive |= columns.GetString(1) == "last_active";
                }
            }
            if (!hasLastActive)
            {
                command.CommandText =
                    "ALTER TABLE profiles ADD COLUMN last_active INTEGER NOT NULL DEFAULT 0";
                command.ExecuteNonQuery();
            }
            // The recency rank is seeded from the JSON string in active-profile.json, which sits
            // next to the database. The update matches nothing if any row already has a positive
            // rank, so it takes effect at most once. A missing file, an unreadable file or
            // malformed JSON just leaves every rank at 0.
            try
            {
                var activeText = File.ReadAllText(Path.Combine(
                    Path.GetDirectoryName(Path.GetFullPath(_databasePath))!,
                    "active-profile.json"));
                var active = System.Text.Json.JsonSerializer
                    .Deserialize<string?>(activeText);
                command.CommandText =
                    "UPDATE profiles SET last_active=1 WHERE id=$active " +
                    "AND NOT EXISTS (SELECT 1 FROM profiles WHERE last_active>0)";
                // A null id is bound as NULL, and `id=NULL` matches no row.
                command.Parameters.AddWithValue(
                    "$active", (object?)active ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException
                or System.Text.Json.JsonException)
            {
            }

            _schemaReady = true;
            }
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Profiles come back most recently selected first. Ties, such as every rank being 0 after an
    /// upgrade, fall back to insertion order by rowid.
    /// </summary>
    public IReadOnlyList<CartridgeProfile> All()
    {
        if (_portable is not null)
        {
            return _portable.Index.Profiles();
        }
        if (AwaitingSetup)
        {
            var setup = new CartridgeSetup(Root);
            // While setup is pending, the profiles come from the setup state without clearing
            // anything pending, and the database is not touched.
            return setup.ProfilesFor(setup.Status(), clearPending: false);
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,name FROM profiles ORDER BY last_active DESC,rowid";
        using var reader = command.ExecuteReader();
        var profiles = new List<CartridgeProfile>();
        while (reader.Read())
        {
            profiles.Add(new CartridgeProfile(
                reader.GetString(0),
                reader.GetString(1)));
        }

        return profiles;
    }

    /// <summary>Moves a profile to the front of the profile order.</summary>
    public void MarkSelected(string id)
    {
        if (_portable is not null)
        {
            _portable.MarkSelected(id);
            return;
        }

        RequireLegacyWriter();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The chosen row gets one more than the highest rank. For example, with ranks 0, 0 and 3
        // it gets 4, which puts it first in `All`.
        command.CommandText =
            "UPDATE profiles SET last_active=(SELECT COALESCE(MAX(last_active),0)+1 FROM profiles) WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        // An unknown id updates no rows, which is reported as a missing profile.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new ArgumentException("profile_not_found");
        }
    }

    public CartridgeProfile Create(string name)
    {
        if (_portable is not null)
        {
            return _portable.Create(name);
        }

        RequireLegacyWriter();
        // The name is trimmed before the 1–24 character check, so a name made only of spaces is
        // rejected.
        name = name.Trim();
        if (name.Length is < 1 or > 24)
        {
            throw new ArgumentException("invalid_profile_name");
        }

        // The id is a new GUID written as 32 hex digits with no dashes.
        var profile = new CartridgeProfile(Guid.NewGuid().ToString("N"), name);
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO profiles (id,name) VALUES ($id,$name)";
        command.Parameters.AddWithValue("$id", profile.Id);
        command.Parameters.AddWithValue("$name", profile.Name);
        command.ExecuteNonQuery();
        return profile;
    }

    public void Import(CartridgeProfile profile)
    {
        if (_portable is not null)
        {
            throw new InvalidOperationException(
                "Importér eksisterende spillerdata gennem den kontrollerede migration.");
        }

        RequireLegacyWriter();
        // Imports accept longer values than `Create` allows: ids up to 128 characters and names up
        // to 60.
        if (string.IsNullOrWhiteSpace(profile.Id) ||
            profile.Id.Length > 128 ||
            string.IsNullOrWhiteSpace(profile.Name) ||
            profile.Name.Length > 60)
        {
            throw new InvalidDataException("Spillerprofilen kunne ikke læses.");
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        // If a profile with the same id already exists, the import is skipped silently and the
        // existing name is left as it is.
        command.CommandText = "INSERT OR IGNORE INTO profiles (id,name) VALUES " +
            "($id,$name)";
        command.Parameters.AddWithValue("$id", profile.Id);
        command.Parameters.AddWithValue("$name", profile.Name);
        command.ExecuteNonQuery();
    }

    public void Rename(string id, string name)
    {
        if (_portable is not null)
        {
            _portable.Rename(id, name);
            return;
        }

        RequireLegacyWriter();
        name = name.Trim();
        if (name.Length is < 1 or > 24)
        {
            throw new ArgumentException("invalid_profile_name");
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE profiles SET name=$name WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$name", name);
        // Zero affected rows means the id does not exist. The new name has already been validated
        // at this point.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new ArgumentException("profile_not_found");
        }
    }
}
