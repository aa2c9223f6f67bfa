/*
 * Keeps a SQLite journal of game sessions, the effects run within them, and playtime intervals, so
 * that a later run can see what an earlier one left unfinished. Each writer takes the one lock on
 * _gate, opens a fresh unpooled connection through Open, runs its statement (recovery runs three
 * statements in one transaction), then disposes the connection. Timestamps come from the injected
 * TimeProvider and are stored as round-trip "O" strings, which readers parse back and which SQL
 * compares as text. RequiresMigrationReview and ReadPlaytime open read-only connections outside
 * the lock and never create the file or the schema.
 */
using Microsoft.Data.Sqlite;

using System.Text;

namespace LorroVel;

/// <summary>
/// When clock is null the system clock is used; tests can pass their own TimeProvider to fix every
/// stamp written here.
/// </summary>
public sealed class SessionJournal(string databasePath, TimeProvider? clock = null)
{
    private string _path = databasePath;
    private readonly object _gate = new();
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Read and set only inside Open, which only lock-holding methods call, so the flag is always
    /// touched under _gate.
    /// </summary>
    private bool _schemaReady;

    private SqliteConnection Open()
    {
        // The full path is resolved only to create the parent folder, so SQLite can create the
        // file on first open; SQLite itself gets _path as passed.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString());
        connection.Open();
        // synchronous is a per-connection setting, so it is applied on every open, even after the
        // schema script has run once.
        using (var durability = connection.CreateCommand())
        {
            durability.CommandText = "PRAGMA synchronous=FULL";
            durability.ExecuteNonQuery();
        }
        if (_schemaReady) return connection;
        var command = connection.CreateCommand();
        try
        {
            // Every CREATE uses IF NOT EXISTS, so rerunning the script on an existing file changes
            // nothing; no foreign keys are declared, so effects.session_id and playtime.session_id
            // are not checked against sessions.
            command.CommandText = """
PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;
CREATE TABLE IF NOT EXISTS sessions (
  id TEXT PRIMARY KEY, game_id TEXT NOT NULL, state TEXT NOT NULL,
  detail_code TEXT NOT NULL, started_utc TEXT NOT NULL, ended_utc TEXT);
CREATE TABLE IF NOT EXISTS effects (
  id TEXT PRIMARY KEY, session_id TEXT NOT NULL, kind TEXT NOT NULL,
  state TEXT NOT NULL, detail_code TEXT NOT NULL,
  started_utc TEXT NOT NULL, ended_utc TEXT);
CREATE TABLE IF NOT EXISTS playtime (
  session_id TEXT PRIMARY KEY, game_id TEXT NOT NULL, profile_id TEXT NOT NULL,
  playthrough_id TEXT, started_utc TEXT NOT NULL, observed_utc TEXT NOT NULL, ended_utc TEXT);
""";
            command.ExecuteNonQuery();
            // Set only after the script succeeds; if it throws, the flag stays false and the next
            // Open runs the script again.
            _schemaReady = true;
            return connection;
        }
        finally { command.Dispose(); }
    }

    /// <summary>
    /// Inserts a new session in state "preparing" with an empty detail code and no end time, and
    /// returns the same values it wrote; the id is a GUID as 32 hex digits.
    /// </summary>
    public SessionRecord Begin(string gameId)
    {
        lock (_gate)
        {
            using var connection = Open();
            var record = new SessionRecord(Guid.NewGuid().ToString("N"), gameId, "preparing", "", _clock.GetUtcNow(), null);
            var command = connection.CreateCommand();
            try
            {
                // The positional VALUES list depends on the column order in the sessions CREATE
                // TABLE.
                command.CommandText = "INSERT INTO sessions VALUES ($id,$game,$state,$detail,$started,NULL)";
                command.Parameters.AddWithValue("$id", record.Id);
                command.Parameters.AddWithValue("$game", record.GameId);
                command.Parameters.AddWithValue("$state", record.State);
                command.Parameters.AddWithValue("$detail", record.DetailCode);
                command.Parameters.AddWithValue("$started", record.StartedUtc.ToString("O"));
                command.ExecuteNonQuery();
                return record;
            }
            finally { command.Dispose(); }
        }
    }

    /// <summary>
    /// Writes the effect as 'intent' before the caller performs it; a row still in 'intent' when
    /// RecoverUnfinished runs becomes 'unknown'. The session id is not checked.
    /// </summary>
    public string BeginEffect(string sessionId, string kind)
    {
        lock (_gate)
        {
            using var connection = Open();
            var id = Guid.NewGuid().ToString("N");
            var command = connection.CreateCommand();
            try
            {
                command.CommandText = "INSERT INTO effects VALUES ($id,$session,$kind,'intent','',$started,NULL)";
                command.Parameters.AddWithValue("$id", id);
                command.Parameters.AddWithValue("$session", sessionId);
                command.Parameters.AddWithValue("$kind", kind);
                command.Parameters.AddWithValue("$started", _clock.GetUtcNow().ToString("O"));
                command.ExecuteNonQuery();
                return id;
            }
            finally { command.Dispose(); }
        }
    }

    /// <summary>
    /// Overwrites state, detail and end time whatever the current state is, so a repeat call
    /// restamps ended_utc; only a missing id throws.
    /// </summary>
    public void CompleteEffect(string id, string state, string detailCode)
    {
        lock (_gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE effects SET state=$state,detail_code=$detail,ended_utc=$ended WHERE id=$id";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$state", state);
            command.Parameters.AddWithValue("$detail", detailCode);
            command.Parameters.AddWithValue("$ended", _clock.GetUtcNow().ToString("O"));
            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("unknown_effect");
        }
    }

    public void SetState(string id, string state, string detailCode)
    {
        lock (_gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
UPDATE sessions SET state=$state,detail_code=$detail,
  ended_utc=CASE WHEN $terminal=1 THEN $ended ELSE ended_utc END WHERE id=$id
""";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$state", state);
            command.Parameters.AddWithValue("$detail", detailCode);
            // Only these four states stamp ended_utc; any other state keeps the existing value, so
            // SetState(id, "running", "") neither sets nor clears it. RecoverUnfinished treats the
            // same four as finished.
            command.Parameters.AddWithValue("$terminal", state is "completed" or "failed" or "unknown" or "unknown_acknowledged" ? 1 : 0);
            command.Parameters.AddWithValue("$ended", _clock.GetUtcNow().ToString("O"));
            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("unknown_session");
        }
    }

    /// <summary>
    /// Picks the newest session for the game by string order of started_utc, or returns null when
    /// the game has none.
    /// </summary>
    public SessionRecord? Latest(string gameId)
    {
        lock (_gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT id,game_id,state,detail_code,started_utc,ended_utc FROM sessions
WHERE game_id=$game ORDER BY started_utc DESC LIMIT 1
""";
            command.Parameters.AddWithValue("$game", gameId);
            using var reader = command.ExecuteReader();
            return reader.Read()
                ? new SessionRecord(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    reader.GetString(3), DateTimeOffset.Parse(reader.GetString(4)),
                    reader.IsDBNull(5) ? null : DateTimeOffset.Parse(reader.GetString(5)))
                : null;
        }
    }
    /// <summary>
    /// All three updates share one transaction, so either every unfinished row is settled or none
    /// is.
    /// </summary>
    public void RecoverUnfinished()
    {
        lock (_gate)
        {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
        command.Transaction = transaction;
        // Open intervals are closed at their last observed time, not now, so time when nothing was
        // observing is not counted as play.
        command.CommandText = "UPDATE playtime SET ended_utc=observed_utc WHERE ended_utc IS NULL";
        command.ExecuteNonQuery();
        }
        using (var command = connection.CreateCommand())
        {
        command.Transaction = transaction;
        command.CommandText = "UPDATE effects SET state='unknown',detail_code='previous_execution_unknown',ended_utc=$now WHERE state='intent'";
        command.Parameters.AddWithValue("$now", _clock.GetUtcNow().ToString("O"));
        command.ExecuteNonQuery();
        }
        using (var command = connection.CreateCommand())
        {
        command.Transaction = transaction;
        // Sessions already 'unknown' are left alone, so running recovery twice does not restamp
        // them.
        command.CommandText = """
UPDATE sessions SET state='unknown',detail_code='previous_execution_unknown',ended_utc=$now
WHERE state NOT IN ('completed','failed','unknown','unknown_acknowledged')
""";
        command.Parameters.AddWithValue("$now", _clock.GetUtcNow().ToString("O"));
        command.ExecuteNonQuery();
        }
        transaction.Commit();
        }
    }

    /// <summary>
    /// Returns false when the file does not exist; otherwise opens read-only with a one-second busy
    /// timeout and does not take _gate.
    /// </summary>
    public bool RequiresMigrationReview()
    {
        if (!File.Exists(_path)) return false;
        var builder = new SqliteConnectionStringBuilder
        { DataSource = _path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 1 };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // Unlike SetState's terminal list, 'unknown' counts as needing review here: a recovered
        // session keeps this true until it is set to 'unknown_acknowledged'. Effects count only
        // through the inner join, so one whose session row is missing is ignored.
        command.CommandText = """
SELECT EXISTS(SELECT 1 FROM sessions WHERE state NOT IN ('completed','failed','unknown_acknowledged'))
OR EXISTS(SELECT 1 FROM effects e JOIN sessions s ON s.id=e.session_id
  WHERE e.state IN ('intent','unknown') AND s.state <> 'unknown_acknowledged')
""";
        // The OR of two EXISTS yields 0 or 1.
        return Convert.ToInt32(command.ExecuteScalar()) != 0;
    }

    public void StartPlaytime(string sessionId, string gameId, string profileId, string? playthroughId)
    {
        lock (_gate)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // session_id is the primary key, so a second call for the same session is ignored and
        // keeps the first row's start time. Started and observed both begin at now.
        command.CommandText = "INSERT OR IGNORE INTO playtime VALUES ($session,$game,$profile,$run,$now,$now,NULL)";
        command.Parameters.AddWithValue("$session", sessionId); command.Parameters.AddWithValue("$game", gameId);
        // A null playthrough id is stored as NULL, and BindPlaytime can fill it in later.
        command.Parameters.AddWithValue("$profile", profileId); command.Parameters.AddWithValue("$run", (object?)playthroughId ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", _clock.GetUtcNow().ToString("O")); command.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Only open rows change, and an unknown session id updates nothing without error. SQLite
    /// evaluates both CASEs against the old observed_utc, so ended_utc gets the same value
    /// observed_utc is set to. Example: observed 10:00, now 10:05, ended=true, confirmed=false
    /// gives ended_utc 10:00 with observed unchanged; confirmed=true gives 10:05 for both.
    /// </summary>
    public void ObservePlaytime(string sessionId, bool ended = false, bool confirmed = true)
    {
        lock (_gate)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE playtime SET observed_utc=CASE WHEN $confirmed=1 AND observed_utc<$now THEN $now ELSE observed_utc END,
  ended_utc=CASE WHEN $ended=1 THEN CASE WHEN $confirmed=1 AND observed_utc<$now THEN $now ELSE observed_utc END ELSE NULL END
  WHERE session_id=$session AND ended_utc IS NULL
""";
        command.Parameters.AddWithValue("$session", sessionId); command.Parameters.AddWithValue("$now", _clock.GetUtcNow().ToString("O"));
        command.Parameters.AddWithValue("$ended", ended ? 1 : 0); command.Parameters.AddWithValue("$confirmed", confirmed ? 1 : 0);
        command.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Sums whole seconds per row, truncating fractions and clamping negatives to zero; open rows
    /// run to the current time. Example: a closed 10:00–10:30 row plus an open 11:00 row at 11:10
    /// gives 1800 + 600 = 2400 seconds, last played 11:10. No rows gives 0 and null.
    /// </summary>
    public PlaytimeSummary Playtime(string gameId, string profileId, string? playthroughId = null)
    {
        lock (_gate)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT started_utc,observed_utc,ended_utc FROM playtime
  WHERE game_id=$game AND profile_id=$profile AND ($run IS NULL OR playthrough_id=$run)
""";
        command.Parameters.AddWithValue("$game", gameId); command.Parameters.AddWithValue("$profile", profileId);
        command.Parameters.AddWithValue("$run", (object?)playthroughId ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        long total = 0; DateTimeOffset? last = null;
        while (reader.Read())
        {
            var start = DateTimeOffset.Parse(reader.GetString(0));
            var observed = DateTimeOffset.Parse(reader.GetString(1));
            var end = reader.IsDBNull(2) ? _clock.GetUtcNow() : DateTimeOffset.Parse(reader.GetString(2));
            total += (long)Math.Max(0, (end - start).TotalSeconds);
            var candidate = end > observed ? end : observed;
            if (last is null || candidate > last) last = candidate;
        }
        return new PlaytimeSummary(total, last);
        }
    }
    /// <summary>
    /// Fills the playthrough only while it is NULL, so a row once bound keeps its first
    /// playthrough; an unknown session is a no-op.
    /// </summary>
    public void BindPlaytime(string sessionId, string playthroughId)
    {
        lock (_gate)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE playtime SET playthrough_id=$run WHERE session_id=$session AND playthrough_id IS NULL";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$run", playthroughId);
        command.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Makes two separate locked queries: PlayedSeconds and LastPlayedUtc cover rows bound to
    /// choice.Id, while TotalPlayedSeconds covers all of the profile's rows for the game.
    /// </summary>
    public SavedGameChoice WithPlaytime(string gameId, SavedGameChoice choice)
    {
        var run = Playtime(gameId, choice.ProfileId, choice.Id);
        var owner = Playtime(gameId, choice.ProfileId);
        return choice with { PlayedSeconds = run.Seconds, TotalPlayedSeconds = owner.Seconds, LastPlayedUtc = run.LastPlayedUtc };
    }

    /// <summary>
    /// Reads every playtime row for the game in one pass, totalling per profile and per (profile,
    /// playthrough); rows with no playthrough add only to the profile total. A missing file yields
    /// two empty maps.
    /// </summary>
    internal SessionPlaytimeView ReadPlaytime(string game)
    {
        var owners = new Dictionary<string, PlaytimeSummary>(StringComparer.Ordinal);
        var runs = new Dictionary<(string Owner, string Run), PlaytimeSummary>();
        if (!File.Exists(_path)) return new SessionPlaytimeView(owners, runs);
        var builder = new SqliteConnectionStringBuilder
        { DataSource = _path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 1 };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var transaction = connection.BeginTransaction(deferred: true);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT profile_id,playthrough_id,started_utc,observed_utc,ended_utc FROM playtime WHERE game_id=$game";
        command.Parameters.AddWithValue("$game", game);
        using var reader = command.ExecuteReader();
        // The clock is read once, so all open rows are measured to the same instant, unlike
        // Playtime, which reads it per open row.
        var now = _clock.GetUtcNow();
        while (reader.Read())
        {
            var profile = reader.GetString(0);
            var run = reader.IsDBNull(1) ? null : reader.GetString(1);
            var start = DateTimeOffset.Parse(reader.GetString(2));
            var observed = DateTimeOffset.Parse(reader.GetString(3));
            var end = reader.IsDBNull(4) ? now : DateTimeOffset.Parse(reader.GetString(4));
            var seconds = (long)Math.Max(0, (end - start).TotalSeconds);
            var last = end > observed ? end : observed;
            owners[profile] = Add(owners.GetValueOrDefault(profile), seconds, last);
            if (run is not null) runs[(profile, run)] = Add(runs.GetValueOrDefault((profile, run)), seconds, last);
        }
        return new SessionPlaytimeView(owners, runs);
    }

    /// <summary>
    /// A null previous summary starts from zero, and the later of the two last-played times is
    /// kept. Example: (600, 10:00) plus 300 seconds at 09:00 gives (900, 10:00).
    /// </summary>
    private static PlaytimeSummary Add(PlaytimeSummary? previous, long seconds, DateTimeOffset last) =>
        new((previous?.Seconds ?? 0) + seconds, previous?.LastPlayedUtc is { } prior && prior > last ? prior : last);
}

/// <summary>
/// Seconds is a total of whole seconds; LastPlayedUtc is null only when no rows matched.
/// </summary>
public sealed record PlaytimeSummary(long Seconds, DateTimeOffset? LastPlayedUtc);
/// <summary>
/// Owners is keyed by profile id with ordinal comparison; Runs is keyed by (profile, playthrough)
/// and holds only bound rows.
/// </summary>
internal sealed record SessionPlaytimeView(Dictionary<string, PlaytimeSummary> Owners,
    Dictionary<(string Profile, string Run), PlaytimeSummary> Runs);
