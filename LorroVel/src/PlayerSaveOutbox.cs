/*
 * Keeps a device-local, crash-tolerant outbox of captured save sets. Each operation gets a folder
 * under operations/ holding an intent.json file and a Saves copy of the files. Persist always
 * rewrites the intent file first, and only then does Project mirror it into a SQLite index
 * (save_outbox plus save_local_heads), so RebuildIndex can rebuild the index from the files alone.
 * Intents move through capturing, queued, publishing, needs_review, acknowledged and superseded,
 * and each one points to the one before it through PreviousLocalOperationId. Every state-changing
 * method except the constructor first takes WriteLease, an exclusive lock on write.lock.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace LorroVel;

public sealed class PlayerSaveOutbox
{
    /// <summary>
    /// Reads the counts without building an outbox, so no tables or folders are created. The four
    /// numbers are, in order: open operations (any state other than acknowledged or superseded),
    /// needs_review operations, local heads, and operations still capturing.
    /// </summary>
    public static PlayerSaveQueueCounts ReadCounts(string deviceRoot)
    {
        var path = Path.Combine(CartridgeRuntimeData.Root(deviceRoot), "current-player-data", "outbox.sqlite");
        PlaythroughLibrary.CheckPath(path);
        var libraryId = PlayerDataBinding.Location(deviceRoot)?.LibraryId;
        // A read-only connection fails on a missing file, so an unbound device or an outbox that
        // was never created reports four zeros instead.
        if (libraryId is null || !File.Exists(path))
        {
            return new(0, 0, 0, 0);
        }
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 1
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT (SELECT COUNT(*) FROM save_outbox WHERE library_id=$lib AND state NOT IN ('acknowledged','superseded')),
    (SELECT COUNT(*) FROM save_outbox WHERE library_id=$lib AND state='needs_review'),
    (SELECT COUNT(*) FROM save_local_heads WHERE library_id=$lib),
    (SELECT COUNT(*) FROM save_outbox WHERE library_id=$lib AND state='capturing')
""";
        command.Parameters.AddWithValue("$lib", libraryId);
        using var reader = command.ExecuteReader();
        // Each column is a scalar COUNT subquery, so the query always yields exactly one row, with
        // zeros for a library that has no rows.
        reader.Read();
        return new(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3));
    }

    public string Root { get; }
    public string DatabasePath { get; }
    /// <summary>
    /// Optional callback that receives a fixed checkpoint name right after each durable step, for
    /// example "capture_intent_persisted". When it is null, nothing happens at those points.
    /// </summary>
    internal Action<string>? Boundary { get; set; }

    /// <summary>
    /// Rejects relative paths and network locations, then creates the schema. The directory lease
    /// is held while the file is opened and the tables are created.
    /// </summary>
    public PlayerSaveOutbox(string deviceRoot)
    {
        if (!Path.IsPathFullyQualified(deviceRoot))
            throw new ArgumentException("Vælg en absolut lokal arbejdsmappe.");
        Root = Path.Combine(CartridgeRuntimeData.Root(deviceRoot), "current-player-data");
        DatabasePath = Path.Combine(Root, "outbox.sqlite");
        // Three separate rejections: a UNC URI, a raw leading double backslash, and, only on
        // Windows, a mapped drive whose DriveType is Network.
        if (new Uri(DatabasePath).IsUnc || DatabasePath.StartsWith("\\\\", StringComparison.Ordinal) ||
            OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(DatabasePath)!).DriveType == DriveType.Network)
            throw new ArgumentException("Aktuelle arbejdsfiler og outbox skal ligge på denne pc.");
        PlaythroughLibrary.CheckPath(DatabasePath);
        using (new PlayerDataDirectoryLease(Root, true))
        using (var db = Open())
        {
            using var command = db.CreateCommand();
            // The WAL journal with synchronous FULL makes each committed transaction durable. The
            // intent column stores the full serialized intent. save_local_heads holds at most one
            // row per (library_id, run_id), naming the newest local operation, and the index
            // serves the per-library state filters.
            command.CommandText = """
PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;
CREATE TABLE IF NOT EXISTS save_outbox(operation_id TEXT PRIMARY KEY,library_id TEXT NOT NULL,run_id TEXT NOT NULL,
    state TEXT NOT NULL,intent TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS save_local_heads(library_id TEXT NOT NULL,run_id TEXT NOT NULL,
    operation_id TEXT NOT NULL,PRIMARY KEY(library_id,run_id));
CREATE INDEX IF NOT EXISTS save_outbox_state ON save_outbox(library_id,state);
""";
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// With pooling off, disposing the connection releases the database file. DefaultTimeout of 1
    /// means a locked database fails after about one second instead of waiting longer.
    /// </summary>
    private SqliteConnection Open(bool read = false)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = read ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 1
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    private string Operation(string id)
    {
        // The "N" format accepts only 32 hex digits, without dashes or braces. An id therefore
        // can't contain separators or "..", and a dashed GUID string is rejected.
        if (!Guid.TryParseExact(id, "N", out _))
            throw new ArgumentException("Vælg en kendt saveændring.");
        var path = PlaythroughLibrary.SafeChild(Root, "operations/" + id);
        PlaythroughLibrary.CheckPath(path);
        return path;
    }
    private string IntentPath(string id) => Path.Combine(Operation(id), "intent.json");
    public string PayloadRoot(string id) => Path.Combine(Operation(id), "Saves");

    /// <summary>
    /// Callers hold this lease for the whole of a state change, so two writers can't interleave
    /// intent and index updates.
    /// </summary>
    private WriteLease Lease() => new(Root);
    private sealed class WriteLease : IDisposable
    {
        private readonly PlayerDataDirectoryLease _directories;
        private readonly FileStream _file;
        /// <summary>
        /// Takes the lease on the operations directory first, then opens write.lock with
        /// FileShare.None. A second opener of write.lock gets an IOException at once instead of
        /// waiting.
        /// </summary>
        public WriteLease(string root)
        {
            _directories = new PlayerDataDirectoryLease(Path.Combine(root, "operations"), true);
            // If the lock file can't be opened, Dispose is never reached, so the directory lease
            // acquired just before is released here before the exception is rethrown.
            try
            {
                _file = new FileStream(Path.Combine(root, "write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch { _directories.Dispose(); throw; }
        }
        /// <summary>
        /// Releases in the reverse order of acquisition: the file lock first, then the directory
        /// lease.
        /// </summary>
        public void Dispose() { _file.Dispose(); _directories.Dispose(); }
    }

    /// <summary>
    /// Structural check shared by every read and write path; any failure throws
    /// InvalidDataException. The payload must parse as "playthrough" metadata whose hash equals
    /// PayloadHash, and an intent may not name itself as its predecessor.
    /// </summary>
    internal static void Validate(PendingCurrentSave intent)
    {
        if (intent is null || intent.Payload is null || intent.RelativePath is null ||
            intent.Files is null || intent.Files.Length > 100_000 || intent.Files.Any(p => p is null))
            throw new InvalidDataException("Savejournalens indhold er ufuldstændigt.");
        // Both calls are made only for their validation; their return values are discarded.
        PlayerDataFormat.Format(intent.FormatVersion);
        PlayerDataFormat.Identifier(intent.LibraryId);
        if (!Guid.TryParseExact(intent.OperationId, "N", out _) ||
            intent.PreviousLocalOperationId is { } old && (!Guid.TryParseExact(old, "N", out _) || old == intent.OperationId) ||
            intent.State is not ("capturing" or "queued" or "publishing" or "needs_review" or "acknowledged" or "superseded"))
            throw new InvalidDataException("Savejournalens identitet eller fase er ukendt.");
        var metadata = PlayerDataFormat.Parse(intent.RelativePath, intent.Payload);
        if (metadata.Kind != "playthrough" || metadata.Sha256 != intent.PayloadHash)
            throw new InvalidDataException("Savejournalens metadata stemmer ikke.");
        var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(intent.Payload);
        // The run must be "current", with exactly one progress entry at "Saves" whose files have
        // the same fingerprint as intent.Files. ExpectedRemoteHash must be null or 64 hex digits:
        // with null, the ?.Any yields null, which is not true, so it passes; a 64-character value
        // containing a 'g' fails.
        if (run.State == "current" && run.Progress.Length == 1 && run.Progress[0].SavePath == "Saves" &&
            SameFiles(intent.Files, run.Progress[0].Files) && intent.ExpectedRemoteHash is null or { Length: 64 } &&
            intent.ExpectedRemoteHash?.Any(p => !char.IsAsciiHexDigit(p)) != true) return;
        throw new InvalidDataException("Savejournalen kræver ét komplet aktuelt savesæt.");
    }

    /// <summary>
    /// Fills an empty index from imported intents, where inventory pairs one BackupLocalHead with
    /// each intent by OperationId. All checks run before anything is written, and the inserts
    /// happen in a single transaction.
    /// </summary>
    internal void RestoreProjection(
        string libraryId, IReadOnlyList<PendingCurrentSave> values, IReadOnlyList<BackupLocalHead> inventory)
    {
        PlayerDataFormat.Identifier(libraryId);
        // Caps the import at 25,000 entries and requires the two lists to be the same length with
        // unique operation ids. Duplicate ids in inventory make ToDictionary throw instead.
        if (values.Count > 25_000 || values.Count != inventory.Count ||
            values.Select(p => p.OperationId).Distinct(StringComparer.Ordinal).Count() != values.Count)
            throw new InvalidDataException("Importens lokale saveoversigt er ukendt.");
        using var _ = Lease();
        var byId = inventory.ToDictionary(p => p.OperationId, StringComparer.Ordinal);
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        foreach (var intent in values)
        {
            Validate(intent);
            var playthroughId = PlayerDataFormat.Parse(intent.RelativePath, intent.Payload).Id;
            // The inventory's playthrough must match the parsed payload. A head may not be
            // journal-only, capturing or superseded, and candidates.Add allows only one head per
            // playthrough. Journal-only entries must be superseded or acknowledged.
            if (intent.LibraryId != libraryId || !byId.TryGetValue(intent.OperationId, out var head) ||
                head.PlaythroughId != playthroughId || head.IsHead && (head.JournalOnly ||
                intent.State is "capturing" or "superseded" || !candidates.Add(playthroughId)) ||
                head.JournalOnly && intent.State is not ("superseded" or "acknowledged"))
                throw new InvalidDataException("Importen tilhører andre fremskridt eller spillerdata.");
            // Journal-only and capturing entries skip payload verification; every other entry must
            // have a Saves copy that matches its file list.
            if (!head.JournalOnly && intent.State != "capturing") VerifyPayload(intent);
        }
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT (SELECT count(*) FROM save_outbox)+(SELECT count(*) FROM save_local_heads)";
        // The emptiness check runs inside the transaction. Throwing here disposes the transaction
        // uncommitted, so nothing is inserted into an outbox that already has rows.
        if (Convert.ToInt64(command.ExecuteScalar()) != 0)
            throw new InvalidOperationException("En import må kun opbygge en ny isoleret outbox.");
        foreach (var intent in values)
        {
            var head = byId[intent.OperationId];
            // Parameters are cleared for each intent because the head insert below reuses the
            // $lib, $run and $op values bound for the outbox row.
            command.Parameters.Clear();
            command.CommandText = "INSERT INTO save_outbox VALUES($op,$lib,$run,$state,$json)";
            command.Parameters.AddWithValue("$op", intent.OperationId);
            command.Parameters.AddWithValue("$lib", libraryId);
            command.Parameters.AddWithValue("$run", head.PlaythroughId);
            command.Parameters.AddWithValue("$state", intent.State);
            command.Parameters.AddWithValue("$json", PlayerDataFormat.Serialize(intent));
            command.ExecuteNonQuery();
            if (head.IsHead)
            {
                command.CommandText = "INSERT INTO save_local_heads VALUES($lib,$run,$op)";
                command.ExecuteNonQuery();
            }
        }
        transaction.Commit();
    }

    /// <summary>
    /// Caps intent.json at 2 MiB before parsing and validates the result. It also requires the
    /// stored OperationId to equal the folder id, so an intent file copied into another operation's
    /// folder is rejected.
    /// </summary>
    private PendingCurrentSave ReadIntent(string id)
    {
        using var stream = new FileStream(IntentPath(id), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 2 * 1024 * 1024) throw new InvalidDataException("Savejournalen er for stor.");
        using var reader = new StreamReader(stream);
        var value = PlayerDataFormat.Deserialize<PendingCurrentSave>(reader.ReadToEnd());
        Validate(value);
        if (value.OperationId != id) throw new InvalidDataException("Savejournalen tilhører en anden ændring.");
        return value;
    }

    /// <summary>
    /// Returns null for the first operation of a chain; otherwise reads the predecessor from disk,
    /// not from the index.
    /// </summary>
    internal PendingCurrentSave? Previous(PendingCurrentSave current)
        => current.PreviousLocalOperationId is null ? null : ReadIntent(current.PreviousLocalOperationId);

    /// <summary>
    /// Writes to a uniquely named .pending file, flushes it through to the disk, then renames it
    /// onto intent.json, so that file only ever changes by a rename of fully written content. With
    /// replace false, as on first capture, an existing intent makes the move throw.
    /// </summary>
    private void Persist(PendingCurrentSave intent, bool replace)
    {
        Validate(intent);
        var path = IntentPath(intent.OperationId);
        using var _ = new PlayerDataDirectoryLease(Path.GetDirectoryName(path)!, true);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(System.Text.Encoding.UTF8.GetBytes(PlayerDataFormat.Serialize(intent)));
            stream.Flush(true);
        }
        PlaythroughLibrary.CheckPath(path);
        File.Move(temporary, path, replace);
    }

    /// <summary>
    /// Reads the head from the index only and deserializes it without re-validating it against the
    /// intent file. Returns null when the run has no head.
    /// </summary>
    public PendingCurrentSave? Current(string libraryId, string runId)
    {
        using var db = Open(true);
        using var command = db.CreateCommand();
        command.CommandText = "SELECT o.intent FROM save_local_heads h JOIN save_outbox o ON o.operation_id=h.operation_id WHERE h.library_id=$lib AND h.run_id=$run";
        command.Parameters.AddWithValue("$lib", libraryId); command.Parameters.AddWithValue("$run", runId);
        return command.ExecuteScalar() is string json ? PlayerDataFormat.Deserialize<PendingCurrentSave>(json) : null;
    }

    /// <summary>
    /// Returns every intent that hasn't reached acknowledged or superseded. Ids are random GUIDs,
    /// so ordering by operation_id gives a stable order but not the capture order.
    /// </summary>
    public PendingCurrentSave[] Pending(string libraryId)
    {
        using var db = Open(true);
        using var command = db.CreateCommand();
        command.CommandText = "SELECT intent FROM save_outbox WHERE library_id=$lib AND state IN ('capturing','queued','publishing','needs_review') ORDER BY operation_id";
        command.Parameters.AddWithValue("$lib", libraryId);
        using var reader = command.ExecuteReader();
        var values = new List<PendingCurrentSave>();
        while (reader.Read()) values.Add(PlayerDataFormat.Deserialize<PendingCurrentSave>(reader.GetString(0)));
        return values.ToArray();
    }

    internal PendingCurrentSave[] Heads(string libraryId)
    {
        using var db = Open(true);
        using var command = db.CreateCommand();
        // Asking for 25,001 rows is enough to detect that the 25,000 limit is exceeded without
        // reading an unbounded result.
        command.CommandText = "SELECT o.intent FROM save_local_heads h JOIN save_outbox o ON o.operation_id=h.operation_id WHERE h.library_id=$lib LIMIT $limit";
        command.Parameters.AddWithValue("$lib", libraryId);
        command.Parameters.AddWithValue("$limit", 25_001);
        using var reader = command.ExecuteReader();
        var values = new List<PendingCurrentSave>();
        while (reader.Read()) values.Add(PlayerDataFormat.Deserialize<PendingCurrentSave>(reader.GetString(0)));
        if (values.Count > 25_000) throw new InvalidDataException("Den lokale oversigt kræver afgrænset genoprettelse.");
        return values.ToArray();
    }

    /// <summary>
    /// Mirrors one intent into the index inside one transaction. A row that already exists may
    /// change only its state and JSON; its library, payload hash and predecessor must stay the
    /// same.
    /// </summary>
    private void Project(PendingCurrentSave intent, bool advanceHead)
    {
        Validate(intent);
        var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(intent.Payload);
        using var db = Open(); using var tx = db.BeginTransaction(); using var command = db.CreateCommand(); command.Transaction = tx;
        command.CommandText = "SELECT intent FROM save_outbox WHERE operation_id=$op";
        command.Parameters.AddWithValue("$op", intent.OperationId);
        if (command.ExecuteScalar() is string existing)
        {
            var prior = PlayerDataFormat.Deserialize<PendingCurrentSave>(existing);
            if (prior.LibraryId != intent.LibraryId || prior.PayloadHash != intent.PayloadHash ||
                prior.PreviousLocalOperationId != intent.PreviousLocalOperationId)
                throw new InvalidDataException("Saveændringens identitet er allerede brugt til andre data.");
        }
        command.CommandText = "INSERT INTO save_outbox VALUES($op,$lib,$run,$state,$json) ON CONFLICT(operation_id) DO UPDATE SET state=excluded.state,intent=excluded.intent";
        command.Parameters.AddWithValue("$lib", intent.LibraryId); command.Parameters.AddWithValue("$run", run.Id);
        command.Parameters.AddWithValue("$state", intent.State); command.Parameters.AddWithValue("$json", PlayerDataFormat.Serialize(intent));
        command.ExecuteNonQuery();
        // The head may advance only from the operation's own predecessor, or from itself when an
        // operation is re-projected. Example: with head A, an intent B whose predecessor is A
        // moves the head to B. With head C, it throws and the rollback also undoes the outbox
        // upsert above.
        if (advanceHead)
        {
            command.CommandText = "SELECT operation_id FROM save_local_heads WHERE library_id=$lib AND run_id=$run";
            var head = command.ExecuteScalar() as string;
            // On a run's first capture, both the missing head and PreviousLocalOperationId are
            // null, so they compare equal and the head row is created.
            if (head != intent.OperationId && head != intent.PreviousLocalOperationId)
                throw new IOException("Der findes andre lokale fremskridt. Begge ændringer er bevaret.");
            command.CommandText = "INSERT INTO save_local_heads VALUES($lib,$run,$op) ON CONFLICT(library_id,run_id) DO UPDATE SET operation_id=excluded.operation_id";
            command.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Capture runs under the write lease in this order: confirm the head is unchanged, hash the
    /// sources, persist a "capturing" intent, copy the files, verify the copy, persist "queued",
    /// project and advance the head, then retire the predecessor. A crash between steps leaves an
    /// intent on disk that RecoverLocal or RebuildIndex can act on.
    /// </summary>
    public async Task<PendingCurrentSave> CaptureAsync(
        string libraryId,
        string relative,
        PlayerPlaythroughDocument run,
        IReadOnlyList<PlayerSaveInput> sources,
        string? expectedRemoteHash,
        string? previousLocalOperationId,
        CancellationToken ct = default)
    {
        using var _ = Lease();
        // The caller's prepared predecessor must still be the head (null when the run has none),
        // so two captures built from the same head can't both advance it.
        if (Current(libraryId, run.Id)?.OperationId != previousLocalOperationId)
            throw new IOException("De lokale fremskridt er ændret siden klargøringen. Ingen filer er erstattet.");
        // Paths are compared ignoring case, so "Slot1.sav" and "slot1.sav" count as a duplicate.
        if (sources.Count > 100_000 || sources.Select(p => p.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != sources.Count)
            throw new InvalidDataException("Savefilerne har gentagne placeringer.");
        var files = new List<CurrentSaveFile>();
        foreach (var source in sources)
        {
            PlayerDataFormat.RelativePath(source.Path);
            var safeSource = ProfileSaveWorkspace.Validate(source.Source);
            await using var input = new FileStream(safeSource, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 81920, options: FileOptions.Asynchronous);
            // This first pass only records the SHA-256 as lowercase hex and the length of each
            // source. Nothing has been written yet, so a failure here leaves no trace.
            files.Add(new(source.Path, Convert.ToHexString(await SHA256.HashDataAsync(input, ct)).ToLowerInvariant(), input.Length));
        }
        if (run.State != "current" || run.Progress.Length != 1 || run.Progress[0].SavePath != "Saves")
            throw new ArgumentException("Vælg ét aktuelt forløb.");
        // The progress entry's file list is replaced with the hashes just taken and
        // LastPublishedProgressId is cleared, which gives the shape Validate requires.
        run = run with
        {
            Progress = [run.Progress[0] with { Files = files.ToArray() }],
            LastPublishedProgressId = null
        };
        var serialized = PlayerDataFormat.Serialize(run);
        var metadata = PlayerDataFormat.Parse(relative, serialized);
        var intent = new PendingCurrentSave(PlayerDataFormat.Version, Guid.NewGuid().ToString("N"), libraryId, relative,
            serialized, metadata.Sha256, expectedRemoteHash, previousLocalOperationId, "capturing", files.ToArray());
        // replace is false because the id is a fresh GUID. If the process stops after this point,
        // the intent stays in "capturing" until RecoverLocal verifies and queues it.
        Persist(intent, false);
        Boundary?.Invoke("capture_intent_persisted");
        foreach (var source in sources)
        {
            var safeSource = ProfileSaveWorkspace.Validate(source.Source);
            var target = PlaythroughLibrary.SafeChild(PayloadRoot(intent.OperationId), source.Path);
            using var _targetLock = new PlayerDataDirectoryLease(Path.GetDirectoryName(target)!, true);
            // Source paths are unique even ignoring case, so Single finds exactly one match.
            var expected = files.Single(p => p.Path == source.Path);
            await using var input = new FileStream(safeSource, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 81920, options: FileOptions.Asynchronous);
            // CreateNew never overwrites a file already in the payload folder.
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 81920, options: FileOptions.Asynchronous);
            await input.CopyToAsync(output, ct);
            await output.FlushAsync(ct);
            output.Flush(true);
            // The source is rewound and hashed again. A different length or hash means the game
            // changed the file during the copy; the exception leaves the partial copy in place and
            // the intent in "capturing".
            input.Position = 0;
            if (input.Length != expected.Bytes ||
                Convert.ToHexString(await SHA256.HashDataAsync(input, ct)).ToLowerInvariant() != expected.Sha256)
                throw new IOException("Spillet ændrer stadig saves. Den ufuldstændige kopi er bevaret til kontrol.");
        }
        // VerifyPayload walks the whole Saves folder under its lease, so missing, changed or extra
        // files all fail it.
        using (var _payloadLock = new PlayerDataDirectoryLease(PayloadRoot(intent.OperationId), true))
            VerifyPayload(intent);
        Boundary?.Invoke("capture_bytes_verified");
        intent = intent with { State = "queued" };
        Persist(intent, true);
        Boundary?.Invoke("queue_intent_persisted");
        Project(intent, true);
        Boundary?.Invoke("queue_index_committed");
        RetirePrevious(intent);
        return intent;
    }

    /// <summary>
    /// Marks the predecessor superseded once the new head is in place. Capturing, publishing and
    /// needs_review predecessors are left unchanged, so their outcome can still be settled. The
    /// head is not moved.
    /// </summary>
    private void RetirePrevious(PendingCurrentSave current)
    {
        if (current.PreviousLocalOperationId is null) return;
        var old = ReadIntent(current.PreviousLocalOperationId);
        if (old.LibraryId != current.LibraryId || PlayerDataFormat.Parse(old.RelativePath, old.Payload).Id != PlayerDataFormat.Parse(current.RelativePath, current.Payload).Id)
            throw new InvalidDataException("Saveændringens tidligere sæt tilhører andre data.");
        if (old.State is not ("queued" or "acknowledged" or "superseded")) return;
        var value = old with { State = "superseded" };
        Persist(value, true);
        Project(value, false);
    }

    /// <summary>
    /// Resumes an interrupted capture or re-projects a settled intent. Publishing and needs_review
    /// are refused, because they would need the outcome of the publication first.
    /// </summary>
    public void RecoverLocal(string operationId)
    {
        using var _ = Lease();
        var intent = ReadIntent(operationId);
        if (intent.State is "publishing" or "needs_review")
            throw new InvalidOperationException("Publiceringens udfald skal afklares; fremskridtene gentages ikke automatisk.");
        // Capturing and queued intents follow the same tail as CaptureAsync: verify, mark queued,
        // advance the head, retire the predecessor. Project accepts a head that already points at
        // this operation, so repeating the call is harmless.
        if (intent.State is "capturing" or "queued")
        {
            VerifyPayload(intent);
            intent = intent with { State = "queued" };
            Persist(intent, true);
            Project(intent, true);
            RetirePrevious(intent);
            return;
        }
        // Acknowledged and superseded intents are only written back into the index; the head is
        // left untouched.
        Project(intent, false);
    }

    /// <summary>
    /// Walks the predecessor links from current, reading each intent from disk, and returns true
    /// when old is reached. Example: for the chain C→B→A, KnownAncestor(C, A) reads B, finds that
    /// its predecessor is A, and returns true. A repeated id or more than 25,000 steps throws.
    /// </summary>
    private bool KnownAncestor(PendingCurrentSave current, PendingCurrentSave old)
    {
        var playthroughId = PlayerDataFormat.Parse(old.RelativePath, old.Payload).Id;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ancestorId = current.PreviousLocalOperationId;
        while (ancestorId is not null)
        {
            if (ancestorId == old.OperationId) return true;
            if (!seen.Add(ancestorId) || seen.Count > 25_000) throw new InvalidDataException("Savejournalens relationer er ugyldige.");
            current = ReadIntent(ancestorId);
            if (current.LibraryId != old.LibraryId ||
                PlayerDataFormat.Parse(current.RelativePath, current.Payload).Id != playthroughId)
                throw new InvalidDataException("Savejournalens relation tilhører andre data.");
            ancestorId = current.PreviousLocalOperationId;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the index from the intent files alone: loads every intent, checks that each
    /// predecessor exists, finds one head per playthrough, marks older queued or acknowledged links
    /// superseded on disk, then replaces all index rows in one transaction.
    /// </summary>
    public void RebuildIndex()
    {
        using var _ = Lease();
        var operations = Path.Combine(Root, "operations");
        PlaythroughLibrary.CheckPath(operations);
        var values = new List<PendingCurrentSave>();
        long indexedBytes = 0;
        if (Directory.Exists(operations))
            foreach (var directory in Directory.EnumerateDirectories(operations))
            {
                PlaythroughLibrary.CheckPath(directory);
                var id = Path.GetFileName(directory);
                var path = IntentPath(id);
                // FileInfo.Length throws FileNotFoundException when a folder has no intent.json,
                // which stops the rebuild. The running total caps intent data at 128 MiB.
                indexedBytes += new FileInfo(path).Length;
                // The check runs before the add, so the 25,001st operation folder throws.
                if (values.Count >= 25_000 || indexedBytes > 128L * 1024 * 1024)
                    throw new InvalidDataException("Savejournalen kræver afgrænset genoprettelse.");
                values.Add(ReadIntent(id));
            }
        var byId = values.ToDictionary(p => p.OperationId, StringComparer.Ordinal);
        foreach (var value in values)
        {
            if (value.PreviousLocalOperationId is { } previous &&
                (!byId.TryGetValue(previous, out var prior) || prior.LibraryId != value.LibraryId ||
                 PlayerDataFormat.Parse(prior.RelativePath, prior.Payload).Id != PlayerDataFormat.Parse(value.RelativePath, value.Payload).Id))
                throw new InvalidDataException("En nødvendig relation mangler i savejournalen. Ingen kopi er valgt.");
        }
        var heads = new List<PendingCurrentSave>();
        // Capturing intents are left out of head selection but are still written to the outbox
        // table below. Groups are formed by library and parsed playthrough id.
        foreach (var group in values.Where(p => p.State != "capturing")
            .GroupBy(p => (p.LibraryId, PlayerDataFormat.Parse(p.RelativePath, p.Payload).Id)))
        {
            var parents = group.Select(p => p.PreviousLocalOperationId).OfType<string>().ToHashSet(StringComparer.Ordinal);
            // The head is the member that no other member names as its predecessor. Example: with
            // A, B (after A) and C (after B), the parents are {A, B} and the head is C. Adding D
            // (after A) gives two heads and the rebuild throws.
            var head = group.Where(p => !parents.Contains(p.OperationId)).ToArray();
            if (head.Length != 1 || head[0].State == "superseded")
                throw new InvalidDataException("Der findes flere eller ukendte lokale fremskridt. Alle kopier er bevaret.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Follows the predecessor links from the head to the root. The earlier check
            // guarantees each link resolves in byId, and repeats or more than 25,000 steps throw.
            for (var step = head[0]; ; step = byId[step.PreviousLocalOperationId!])
            {
                if (!seen.Add(step.OperationId) || seen.Count > 25_000) throw new InvalidDataException("Savejournalens relationer er ugyldige.");
                if (step.PreviousLocalOperationId is null) break;
            }
            // Every non-capturing intent in the group must lie on the head's single chain;
            // otherwise the rebuild refuses to choose between branches.
            if (seen.Count != group.Count()) throw new InvalidDataException("En separat savegren kræver gennemgang.");
            VerifyPayload(head[0]); heads.Add(head[0]);
        }
        foreach (var head in heads)
        {
            var step = head;
            while (step.PreviousLocalOperationId is { } previousId)
            {
                var previous = byId[previousId];
                // Only queued and acknowledged ancestors are rewritten as superseded; publishing
                // and needs_review ones keep their state. byId is updated so the rows inserted
                // below use the new state.
                if (previous.State is "queued" or "acknowledged")
                {
                    previous = previous with { State = "superseded" };
                    Persist(previous, true); byId[previousId] = previous;
                }
                step = previous;
            }
        }
        values = values.Select(p => byId[p.OperationId]).ToList();
        using var db = Open(); using var tx = db.BeginTransaction(); using var command = db.CreateCommand();
        command.Transaction = tx;
        // The wipe and all inserts share one transaction, so any failure before Commit leaves the
        // previous index intact.
        command.CommandText = "DELETE FROM save_local_heads; DELETE FROM save_outbox";
        command.ExecuteNonQuery();
        foreach (var value in values)
        {
            command.Parameters.Clear();
            command.CommandText = "INSERT INTO save_outbox VALUES($op,$lib,$run,$state,$json)";
            command.Parameters.AddWithValue("$op", value.OperationId); command.Parameters.AddWithValue("$lib", value.LibraryId);
            command.Parameters.AddWithValue("$run", PlayerDataFormat.Parse(value.RelativePath, value.Payload).Id);
            command.Parameters.AddWithValue("$state", value.State); command.Parameters.AddWithValue("$json", PlayerDataFormat.Serialize(value));
            command.ExecuteNonQuery();
        }
        foreach (var value in heads)
        {
            command.Parameters.Clear();
            command.CommandText = "INSERT INTO save_local_heads VALUES($lib,$run,$op)";
            command.Parameters.AddWithValue("$op", value.OperationId); command.Parameters.AddWithValue("$lib", value.LibraryId);
            command.Parameters.AddWithValue("$run", PlayerDataFormat.Parse(value.RelativePath, value.Payload).Id);
            command.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Deletes the Saves copies of superseded operations and returns how many folders were removed;
    /// on systems other than Windows it does nothing and returns 0. The intent files and index rows
    /// stay.
    /// </summary>
    public int PruneSuperseded()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        using var leaseProbe = Lease();
        using var db = Open(true);
        using var query = db.CreateCommand();
        query.CommandText = "SELECT intent FROM save_outbox WHERE state='superseded' ORDER BY operation_id";
        using var reader = query.ExecuteReader();
        var candidates = new List<PendingCurrentSave>();
        while (reader.Read()) candidates.Add(PlayerDataFormat.Deserialize<PendingCurrentSave>(reader.GetString(0)));
        // All candidates are buffered and the reader closed before any removal starts.
        reader.Close();
        var removed = 0;
        foreach (var listed in candidates)
        {
            var value = ReadIntent(listed.OperationId);
            var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(value.Payload);
            // The index row is only a hint: the intent file must still say superseded and carry
            // the same payload hash.
            if (value.State != "superseded" || value.PayloadHash != listed.PayloadHash)
                throw new IOException("Savejournalen er ændret før oprydning.");
            // A candidate is removed only when its run has a different head, that head's payload
            // verifies, and the candidate lies on the head's predecessor chain.
            var current = Current(value.LibraryId, run.Id);
            if (current is null || current.OperationId == value.OperationId)
                throw new IOException("Den aktuelle lokale kopi skal bevares.");
            VerifyPayload(current);
            if (!KnownAncestor(current, value))
                throw new IOException("Savekopien har ingen kendt erstatning.");
            var payload = PayloadRoot(value.OperationId);
            // A candidate whose payload folder is already gone is skipped and not counted.
            if (!Directory.Exists(payload)) continue;
            // The removal receives the intent's file list. Boundary checkpoints fire once the
            // removal is set up and again from its per-file callback.
            using var removal = new VerifiedLocalSaveRemoval(payload, value.Files);
            Boundary?.Invoke("superseded_payload_frozen");
            removal.Remove(() => Boundary?.Invoke("superseded_file_removed"));
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// Only a queued intent can start publishing, and its payload is verified first. The intent
    /// file becomes publishing before the index does, with a checkpoint between the two steps.
    /// </summary>
    public PendingCurrentSave BeginPublication(string operationId, string libraryId)
    {
        using var _ = Lease();
        var intent = ReadIntent(operationId);
        if (intent.LibraryId != libraryId || intent.State != "queued") throw new InvalidOperationException("Vælg en kendt ventende ændring for dette bibliotek.");
        VerifyPayload(intent);
        intent = intent with { State = "publishing" };
        Persist(intent, true);
        Boundary?.Invoke("publication_intent_persisted");
        Project(intent, false);
        return intent;
    }

    /// <summary>
    /// Moves a publishing intent to needs_review when the outcome is unknown. An already
    /// acknowledged or superseded intent returns without change; any other state throws.
    /// </summary>
    public void MarkUncertain(string operationId, string libraryId)
    {
        using var _ = Lease();
        var intent = ReadIntent(operationId);
        if (intent.LibraryId != libraryId) throw new InvalidOperationException("Ukendt savepublicering.");
        if (intent.State is "acknowledged" or "superseded") return;
        if (intent.State != "publishing") throw new InvalidOperationException("Ukendt savepublicering.");
        intent = intent with { State = "needs_review" };
        Persist(intent, true);
        Project(intent, false);
    }

    /// <summary>
    /// Unlike MarkUncertain, this also accepts queued and needs_review intents, and throws for
    /// every other state.
    /// </summary>
    public void RequireReview(string operationId, string libraryId)
    {
        using var _ = Lease();
        var intent = ReadIntent(operationId);
        if (intent.LibraryId != libraryId || intent.State is not ("queued" or "publishing" or "needs_review"))
            throw new InvalidOperationException("Ukendt saveændring.");
        intent = intent with { State = "needs_review" };
        Persist(intent, true);
        Project(intent, false);
    }

    /// <summary>
    /// The receipt must match library, playthrough, payload hash, progress id and file fingerprint,
    /// and the intent must have reached publishing or later. A superseded intent is accepted
    /// without change.
    /// </summary>
    public void Acknowledge(CurrentSaveReceipt receipt)
    {
        using var _ = Lease();
        var intent = ReadIntent(receipt.OperationId);
        var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(intent.Payload);
        if (intent.LibraryId != receipt.LibraryId || run.Id != receipt.PlaythroughId ||
            intent.PayloadHash != receipt.PayloadHash || run.Progress[0].Id != receipt.ProgressId ||
            FilesFingerprint(intent.Files) != receipt.FilesFingerprint ||
            intent.State is not ("publishing" or "needs_review" or "acknowledged" or "superseded"))
            throw new InvalidDataException("Kvitteringen tilhører ikke disse komplette fremskridt. Filer og kø er bevaret.");
        if (intent.State == "superseded") return;
        VerifyPayload(intent);
        intent = intent with { State = "acknowledged" };
        Persist(intent, true);
        Boundary?.Invoke("receipt_persisted");
        Project(intent, false);
        // If a newer local head descends from this operation, the acknowledged intent is
        // superseded at once. Example: acknowledging A while the head is B, whose predecessor is
        // A, leaves A superseded.
        var current = Current(intent.LibraryId, run.Id);
        if (current is not null && current.OperationId != intent.OperationId && KnownAncestor(current, intent))
        {
            intent = intent with { State = "superseded" };
            Persist(intent, true);
            Project(intent, false);
        }
    }

    /// <summary>
    /// Sorts entries by ordinal path and hashes one line per file, "path\0sha\0bytes", joined with
    /// '\n'. Input order therefore doesn't matter, hex case is normalized, and byte counts are
    /// formatted with the invariant culture.
    /// </summary>
    public static string FilesFingerprint(IEnumerable<CurrentSaveFile> files) => PlayerDataFormat.Hash(string.Join('\n',
        files.OrderBy(p => p.Path, StringComparer.Ordinal)
            .Select(p => p.Path + "\0" + p.Sha256.ToLowerInvariant() + "\0" + p.Bytes.ToString(System.Globalization.CultureInfo.InvariantCulture))));
    /// <summary>
    /// Paths are compared exactly, so entries that differ only in case do not match.
    /// </summary>
    private static bool SameFiles(IEnumerable<CurrentSaveFile> a, IEnumerable<CurrentSaveFile> b) => FilesFingerprint(a) == FilesFingerprint(b);

    /// <summary>
    /// Walks the Saves folder with an explicit stack, hashing every file, and compares the result
    /// with intent.Files by fingerprint. Empty directories add nothing to the fingerprint, but they
    /// count toward the 100,000-entry cap along with files. A missing Saves folder makes the
    /// enumeration throw.
    /// </summary>
    public void VerifyPayload(PendingCurrentSave intent)
    {
        Validate(intent); var root = PayloadRoot(intent.OperationId); PlaythroughLibrary.CheckPath(root);
        var actual = new List<CurrentSaveFile>();
        var pending = new Stack<string>([root]);
        var entries = 0;
        while (pending.TryPop(out var directory))
        {
            PlaythroughLibrary.CheckPath(directory);
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++entries > 100_000) throw new InvalidDataException("Savesættet er for stort.");
                PlaythroughLibrary.CheckPath(path);
                // Separators are normalized to '/' so that relative paths on Windows match the
                // stored file paths.
                var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                PlayerDataFormat.RelativePath(relative);
                if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) pending.Push(path);
                else
                {
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    actual.Add(new(relative, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), stream.Length));
                }
            }
        }
        if (!SameFiles(actual, intent.Files))
            throw new IOException("Den lokale kopi er ændret eller ufuldstændig. Alle fremskridt er bevaret.");
    }
}
