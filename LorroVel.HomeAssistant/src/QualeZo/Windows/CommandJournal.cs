/*
 * Keeps a durable SQLite record of agent commands so that each command ID is run at most once and
 * its outcome can be listed later. ClaimAsync records a new ID as claimed, or reports the stored
 * row for an ID it has seen before. CompleteAsync then moves a claimed row to its final state and
 * detail code. FailInterruptedClaimsAsync turns every row still claimed into a failure. Each
 * method opens its own connection through Open, and they share only the connection string.
 */
using QualeZo.Contracts;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace QualeZo.Windows;

public sealed class CommandJournal : ICommandHistory
{
    private readonly string _connectionString;

    public CommandJournal(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // A relative Agent:Database path is resolved against the current directory, so the stored
        // connection string always holds a full path.
        var path = Path.GetFullPath(configuration["Agent:Database"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".homelab", "QualeZo", "agent.sqlite"));
        // ReadWriteCreate can create the database file but not its folders, so the directory must
        // exist before the first Open.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true
        }.ToString();

        using var connection = Open();
        using var command = connection.CreateCommand();
        // CREATE TABLE IF NOT EXISTS makes construction repeatable and keeps the existing rows.
        command.CommandText = """
        PRAGMA journal_mode=WAL;
        PRAGMA synchronous=FULL;
        CREATE TABLE IF NOT EXISTS commands (
            command_id TEXT PRIMARY KEY,
            action TEXT NOT NULL,
            state TEXT NOT NULL,
            detail_code TEXT NOT NULL,
            received_at TEXT NOT NULL,
            completed_at TEXT
        );
        """;
        command.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Each new connection waits up to 5000 ms for a lock held by another connection instead of
        // failing at once as busy.
        command.CommandText = "PRAGMA busy_timeout=5000;";
        command.ExecuteNonQuery();
        return connection;
    }

    public async Task<ClaimResult> ClaimAsync(AgentCommand command, DateTimeOffset now, CancellationToken ct)
    {
        // The action is stored as its JSON text with the quotes trimmed, so a value serialized as
        // "x" is stored and compared as x.
        return await ClaimAsync(command.CommandId, System.Text.Json.JsonSerializer.Serialize(command.Action, ProtocolJson.Options).Trim('"'), now, ct);
    }

    public async Task<ClaimResult> ClaimAsync(Guid commandId, string actionKey,
        DateTimeOffset now, CancellationToken ct)
    {
        await using var connection = Open();
        // The lookup and the insert run in one transaction. A second insert of the same ID would
        // break the primary key and throw.
        await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);
        await using var select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = "SELECT action,state,detail_code FROM commands WHERE command_id=$id";
        select.Parameters.AddWithValue("$id", commandId.ToString("D"));
        await using (var reader = await select.ExecuteReaderAsync(ct))
        {
            if (await reader.ReadAsync(ct))
            {
                // An ID seen before is not claimed again: the result carries the stored state and
                // detail, and whether the stored action equals actionKey.
                var result = new ClaimResult(false, reader.GetString(1), reader.GetString(2),
                    reader.GetString(0) == actionKey);
                await transaction.CommitAsync(ct);
                return result;
            }
        }

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
        INSERT INTO commands(command_id,action,state,detail_code,received_at)
        VALUES($id,$action,'claimed','accepted',$at)
        """;
        insert.Parameters.AddWithValue("$id", commandId.ToString("D"));
        insert.Parameters.AddWithValue("$action", actionKey);
        // Times are kept as UTC round-trip strings, so text order matches time order in
        // ListHistoryAsync and they parse back exactly.
        insert.Parameters.AddWithValue("$at", now.ToUniversalTime().ToString("O"));
        await insert.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
        return new ClaimResult(true, "claimed",
            "accepted", true);
    }

    public async Task CompleteAsync(Guid commandId, string state, string detailCode,
        DateTimeOffset now, CancellationToken ct)
    {
        await using var connection = Open();
        await using var command = connection.CreateCommand();
        // Only a row still claimed is updated, so a command can be completed just once.
        command.CommandText =
            "UPDATE commands SET state=$state,detail_code=$detail,completed_at=$at WHERE command_id=$id AND state='claimed'";
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$detail", detailCode);
        command.Parameters.AddWithValue("$at", now.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$id", commandId.ToString("D"));
        // Zero rows means the ID is unknown or was already completed.
        if (await command.ExecuteNonQueryAsync(ct) != 1)
            throw new InvalidOperationException("command_not_claimed");
    }

    public async Task<int> FailInterruptedClaimsAsync(DateTimeOffset now, CancellationToken ct)
    {
        await using var connection = Open();
        await using var command = connection.CreateCommand();
        command.CommandText = """
        UPDATE commands
        SET state='failed', detail_code='previous_execution_unknown', completed_at=$at
        WHERE state='claimed'
        """;
        command.Parameters.AddWithValue("$at", now.ToUniversalTime().ToString("O"));
        // Returns how many claimed rows were marked as failed, which is 0 when none were left.
        return await command.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<CommandHistoryEntry>> ListHistoryAsync(CancellationToken ct)
    {
        var history = new List<CommandHistoryEntry>();
        await using var connection = Open();
        await using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT command_id,action,state,detail_code,received_at,completed_at
        FROM commands
        ORDER BY received_at DESC, rowid DESC
        """;
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            history.Add(new CommandHistoryEntry(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                reader.IsDBNull(5)
                    ? null
                    : DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind)));
        }

        return history;
    }
}
