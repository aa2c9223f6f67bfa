/*
 * Swaps a game's live save files and its active.json record as one recoverable operation,
 * journaled in an intent file below the device root. ReplaceAsync locks the game's workspace and
 * holds every live target open. It records before and after copies in a staging intent, copies the
 * bytes into the operation folder, marks the intent prepared and calls Apply. Apply deletes and
 * rewrites each target, then active.json, and marks the intent committed last. RecordCapturedAsync
 * uses the same journal with no files, changing only active.json, while RecoverAsync compares a
 * leftover intent with the live state and then either confirms it or rolls back through Apply.
 * Finish deletes a settled operation, and both writing methods refuse to start while any operation
 * folder remains.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
namespace LorroVel;
/// <summary>Klargør, committer og gendanner aktive savefiler atomisk med en intentjournal.</summary>
public sealed class CurrentSaveWorkspace
{
    /// <summary>
    /// A staged copy: Path is relative to the operation folder and, per Validate, must be
    /// bytes/before/i.bin or bytes/after/i.bin for item index i. Record equality lets callers
    /// compare a freshly staged Copy with the journaled one in a single test.
    /// </summary>
    sealed record Copy(string Path, string Sha256, long Bytes);
    /// <summary>
    /// One live target. Before is null when the target did not exist, and After is null when the
    /// operation leaves no file there; Apply deletes the live file and then writes whichever side
    /// applies.
    /// </summary>
    sealed record Item(string Target, Copy? Before, Copy? After);
    /// <summary>
    /// The journal stored as intent.json. State is staging while copies are written and prepared
    /// once they are complete, then committed or reverted. Before and After are the active records
    /// on each side, and MetadataOnly marks a journal that changes only active.json and so must
    /// have no items.
    /// </summary>
    sealed record Intent(int FormatVersion, string OperationId, string GameId, string State,
        ActiveCurrentSave? Before, ActiveCurrentSave After, Item[] Items, bool MetadataOnly = false);
    /// <summary>
    /// Full path of the local root; workspaces, locks and journals all live below it, and Target
    /// rejects save paths overlapping it.
    /// </summary>
    readonly string _deviceRoot;
    public CurrentSaveWorkspace(string deviceRoot)
    {
        // A relative path would resolve against the current directory, so only fully qualified
        // paths are accepted before normalizing.
        if (!Path.IsPathFullyQualified(deviceRoot)) throw new ArgumentException("Vælg en absolut lokal arbejdsmappe.");
        _deviceRoot = Path.GetFullPath(deviceRoot);
        // Both the Uri test and the literal \\ prefix catch UNC forms, and on Windows the drive
        // type of the root rejects mapped network drives.
        if (new Uri(_deviceRoot).IsUnc || _deviceRoot.StartsWith(@"\\", StringComparison.Ordinal)
            || (OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(_deviceRoot)!).DriveType
                == DriveType.Network))
            throw new ArgumentException("Aktive saves og recovery skal ligge på denne pc.");
        PlaythroughLibrary.CheckPath(_deviceRoot);
    }
    /// <summary>
    /// The game id is validated first and then turned into a folder name through
    /// GameSaveSettingsStore.Key, so the raw id is not used as a path segment here.
    /// </summary>
    string Root(string game) { PlayerDataFormat.Identifier(game, 512); return
        Path.Combine(_deviceRoot, "current-save-workspaces", GameSaveSettingsStore.Key(game)); }
    string ActivePath(string game) => Path.Combine(Root(game), "active.json");
    /// <summary>
    /// Optional callback given a fixed checkpoint name after each durable step, such as
    /// workspace_intent_persisted; null means none. An exception thrown from it propagates and
    /// stops the operation at that point, leaving the journal in the state reached.
    /// </summary>
    internal Action<string>? Boundary { get; set; }
    /// <summary>
    /// Reads a whole journal file as strict UTF-8, so invalid byte sequences throw instead of being
    /// replaced. Files over 8 MiB (8,388,608 bytes) are refused before reading.
    /// </summary>
    static string Read(string path)
    {
        PlaythroughLibrary.CheckPath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 8_388_608) throw new InvalidDataException("Save-workspacets journal kræver afgrænset gennemgang.");
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
        return reader.ReadToEnd();
    }
    /// <summary>
    /// Publishes text atomically: it goes to a uniquely named .pending sibling, is flushed to disk
    /// and is then moved onto the target. With replace false the move fails when the target exists,
    /// so a first intent or a fresh active.json never overwrites anything.
    /// </summary>
    static void Write(string path, string json, bool replace)
    {
        if (Encoding.UTF8.GetByteCount(json) > 8_388_608)
            throw new InvalidDataException("Save-skiftets journal er for stor til sikker klargøring.");
        using var parents = new PlayerDataDirectoryLease(Path.GetDirectoryName(path)!, true);
        // The GUID suffix keeps stage files from colliding, and CreateNew makes any collision
        // throw instead of reusing a file.
        string stage = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        using (var stream = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // Flush(true) pushes the bytes to the disk before the move, so the data is stored
            // before the new name becomes visible.
            stream.Write(Encoding.UTF8.GetBytes(json)); stream.Flush(true);
        }
        File.Move(stage, path, replace);
    }
    /// <summary>
    /// Returns the validated active record, or null when the file or its folder is missing.
    /// Malformed or foreign content throws instead of reading as absent.
    /// </summary>
    public ActiveCurrentSave? Active(string game)
    {
        PlayerDataFormat.Identifier(game, 512);
        try
        {
            var active = PlayerDataFormat.Deserialize<ActiveCurrentSave>(Read(ActivePath(game)));
            ValidateActive(active, game); return active;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
    /// <summary>
    /// Checks an active record against its own basis document. The basis must parse back to an
    /// equal value, and its playthrough must have the same id and owner, be in state current and
    /// carry the recorded ProgressId as its first progress entry. Operation ids must use the Guid N
    /// format of 32 hex digits.
    /// </summary>
    static void ValidateActive(ActiveCurrentSave value, string game)
    {
        PlayerDataFormat.Format(value.FormatVersion); PlayerDataFormat.Identifier(value.LibraryId, 128);
        if (value.GameId != game || !Guid.TryParseExact(value.OperationId, "N", out _))
            throw new InvalidDataException("Aktive saves tilhører et andet spil.");
        var basis = PlayerDataFormat.Parse(value.Basis.RelativePath, value.Basis.Json);
        var progress = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(basis.Json);
        if (basis != value.Basis || progress.Id != value.PlaythroughId || progress.OwnerId != value.OwnerId
            || progress.State != "current" || progress.Progress[0].Id != value.ProgressId)
            throw new InvalidDataException("De aktive saves kræver ét kendt forløb og samme spiller.");
    }
    /// <summary>
    /// Names every subfolder under operations. Any folder there counts, finished or not, and a
    /// missing operations folder yields an empty array.
    /// </summary>
    public string[] Interrupted(string game)
    {
        string root = Path.Combine(Root(game), "operations");
        PlaythroughLibrary.CheckPath(root);
        try { return Directory.GetDirectories(root).Select(Path.GetFileName).ToArray()!; }
        catch (DirectoryNotFoundException) { return []; }
    }
    /// <summary>
    /// Only an N-format GUID is accepted as id, so the id adds no separators or dots to the child
    /// path.
    /// </summary>
    string Operation(string game, string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Vælg et kendt save-skift.");
        string path = PlaythroughLibrary.SafeChild(Root(game), "operations/" + id);
        PlaythroughLibrary.CheckPath(path); return path;
    }
    /// <summary>
    /// Accepts a live save path only if it is an ordinary path strictly inside an allowed folder.
    /// Example: with folder C:\Saves, the path C:\Saves\slot1.sav passes, but C:\SavesOld\slot1.sav
    /// fails because the prefix tested is C:\Saves\ with the separator appended.
    /// </summary>
    void Target(string path, IReadOnlyList<string> folders)
    {
        path = ProfileSaveWorkspace.Validate(path);
        // Rejects device-namespace prefixes, any colon after the drive root (an alternate data
        // stream such as file.sav:extra) and control characters.
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)
            || path[Path.GetPathRoot(path)!.Length..].Contains(':') || path.Any(char.IsControl))
            throw new InvalidOperationException("Savefiler kræver almindelige filstier uden enhedsnavne eller ekstra datastrømme.");
        // Paths that overlap the device root are refused too, keeping save targets apart from the
        // workspace folders.
        if (SaveBackupSettingsStore.Overlaps(path, _deviceRoot) || !folders.Any(folder =>
            path.StartsWith(Path.TrimEndingDirectorySeparator(ProfileSaveWorkspace.Validate(folder))
                + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Savefiler må kun skiftes inden for spillets kendte saveplaceringer.");
    }
    /// <summary>
    /// Walks up from the file's folder to the nearest existing ancestor, which callers lease
    /// because the target's own folders may not exist yet. Example: for C:\Saves\a\b\x.sav with
    /// only C:\Saves present, b and a throw not-found and C:\Saves is returned. An existing
    /// ancestor that is a file, or running out of ancestors, throws IOException.
    /// </summary>
    static string Parent(string target)
    {
        string? path = Path.GetDirectoryName(target);
        while (true) try
        {
            if ((File.GetAttributes(path!) & FileAttributes.Directory) == 0)
                throw new IOException("Savefilens forælder er ikke en mappe.");
            return path!;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        { path = Path.GetDirectoryName(path) ?? throw new IOException("Save-drevet er ikke tilgængeligt."); }
    }
    /// <summary>
    /// Always hashes from position zero and leaves the stream at its end, so callers that read
    /// again must rewind first.
    /// </summary>
    static string Hash(Stream stream)
    {
        stream.Position = 0; return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Confirms a staged copy still has its journaled size and SHA-256, so a changed copy stops the
    /// restore before the target is written.
    /// </summary>
    static void Verify(Copy copy, string operation)
    {
        string path = PlaythroughLibrary.SafeChild(operation, copy.Path); PlaythroughLibrary.CheckPath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != copy.Bytes || Hash(stream) != copy.Sha256)
            throw new IOException("Save-skiftets lokale kopi er ændret. Ingen gendannelse er startet.");
    }
    /// <summary>
    /// Copies a stream into the operation folder and returns its descriptor. The input is hashed
    /// before and after the copy and the output once, so a source that changes while copying shows
    /// up as a mismatch; CreateNew refuses an existing staged file.
    /// </summary>
    static Copy Stage(Stream input, string operation, string relative)
    {
        string path = PlaythroughLibrary.SafeChild(operation, relative);
        using var parents = new PlayerDataDirectoryLease(Path.GetDirectoryName(path)!, true);
        // Hash leaves the input at its end, hence the rewind before CopyTo.
        string hash = Hash(input); long bytes = input.Length; input.Position = 0;
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        input.CopyTo(output); output.Flush(true);
        if (output.Length != bytes || Hash(output) != hash || Hash(input) != hash)
            throw new IOException("Savefilerne ændres stadig.");
        return new(relative, hash, bytes);
    }
    /// <summary>
    /// Applied both to journals about to be written and to journals read back from disk, so
    /// RecoverAsync and Finish only act on the states, items and copy paths allowed below.
    /// </summary>
    static void Validate(Intent intent, string game)
    {
        PlayerDataFormat.Format(intent.FormatVersion); ValidateActive(intent.After, game);
        var before = intent.Before; if (before is not null) ValidateActive(before, game);
        // Targets must be unique ignoring case and at most 100,000, and After must carry the
        // journal's own operation id.
        if (intent.GameId != game || intent.After.OperationId != intent.OperationId
            || !Guid.TryParseExact(intent.OperationId, "N", out _)
            || intent.State is not "staging" and not "prepared" and not "committed" and not "reverted"
            || intent.Items is null || intent.Items.Length > 100_000
            || intent.Items.Any(p => p is null)
            || intent.Items.Select(p => p.Target).Distinct(StringComparer.OrdinalIgnoreCase).Count() != intent.Items.Length)
            throw new InvalidDataException("Save-skiftets journal kunne ikke verificeres.");
        // A metadata-only journal changes only active.json, so any file item makes it invalid.
        if (intent.MetadataOnly && intent.Items.Length != 0) throw new InvalidDataException(
            "Save-ejerens journal må ikke skifte spilfiler.");
        for (int i = 0; i < intent.Items.Length; i++)
        {
            var item = intent.Items[i];
            // Copy paths are fixed by index and side, so a journal cannot point Verify or Finish
            // at another file. Item 2's after copy must be exactly bytes/after/2.bin, with a
            // 64-character hex digest and a non-negative size.
            foreach (var (copy, role) in new[] { (item.Before, "before"), (item.After, "after") })
                if (copy is not null && (copy.Path != "bytes/" + role + "/" + i + ".bin"
                    || copy.Sha256 is not { Length: 64 } || copy.Sha256.Any(p => !Uri.IsHexDigit(p)) || copy.Bytes < 0))
                    throw new InvalidDataException("Save-skiftets kopier har ukendt grundlag.");
        }
    }
    /// <summary>
    /// Runs synchronously and returns a completed task. All checks and the lock come first; only
    /// then are live files opened and held, copies staged and Apply called with the prepared
    /// intent.
    /// </summary>
    public Task ReplaceAsync(ActiveCurrentSave next, IReadOnlyList<CurrentSaveRestoreInput> incoming,
        IReadOnlyList<string> discovered, IReadOnlyList<string> allowedFolders,
        CancellationToken ct = default)
    {
        ValidateActive(next, next.GameId);
        // The lease keeps write.lock open exclusively until the method returns, so a second
        // operation on the same game fails to open it instead of interleaving.
        using var workspaceLease = new Lease(Root(next.GameId));
        // A leftover operation folder must go through RecoverAsync first, since its journal may
        // describe files that are only partly swapped.
        if (Interrupted(next.GameId).Length > 0) throw new InvalidOperationException("Et afbrudt save-skift skal gennemgås først.");
        var before = Active(next.GameId);
        // Replacing is allowed only within one library id; an active record from other player data
        // is kept.
        if (before is not null && before.LibraryId != next.LibraryId) throw new InvalidOperationException(
            "Aktive fremskridt tilhører andre spillerdata og skal bevares.");
        if (incoming.Count > 100_000 || incoming.Select(p => p.Target)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() != incoming.Count)
            throw new InvalidDataException("To saves peger på samme mål.");
        var selected = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(next.Basis.Json);
        // The incoming set must fingerprint the same as the file list of the selected
        // playthrough's first progress entry, so a record cannot be paired with unrelated files.
        if (PlayerSaveOutbox.FilesFingerprint(incoming.Select(p => new CurrentSaveFile(
                p.Path, p.Sha256, p.Bytes)))
            != PlayerSaveOutbox.FilesFingerprint(selected.Progress[0].Files))
            throw new InvalidDataException("Savesættet stemmer ikke med det valgte forløb.");
        // Discovered live files come first, then incoming targets, with case-insensitive
        // duplicates dropped. A discovered target with no incoming source gets After null, so
        // Apply deletes it.
        string[] targets = [.. discovered.Concat(incoming.Select(p => p.Target))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        if (targets.Length > 100_000)
            throw new InvalidDataException("Save-skiftet er for stort.");
        foreach (string target in targets) Target(target, allowedFolders);
        string operation = Operation(next.GameId, next.OperationId);
        var items = new List<Item>();
        var held = new List<LiveFile>(); var parents = new List<PlayerDataDirectoryLease>();
        PlayerDataDirectoryLease? outputs = null; LiveFile? activeFile = null;
        try
        {
            // active.json is opened and held, then read through that handle and compared with the
            // earlier Active result, which catches a change between the two reads.
            activeFile = new(ActivePath(next.GameId));
            if (!Same(ReadActive(activeFile, next.GameId), before))
                throw new IOException("Save-ejeren blev ændret før klargøringen.");
        // held, parents and items grow in step with one entry per target, so held[i] is the live
        // file of items[i] when Apply runs.
        for (int i = 0; i < targets.Length; i++)
        {
            ct.ThrowIfCancellationRequested(); string path = targets[i];
            // The nearest existing ancestor is leased, and the live file stays open until the
            // finally block.
            parents.Add(new(Parent(path), false)); var file = new LiveFile(path); held.Add(file);
            // An existing file gets a before descriptor hashed through the held handle; a missing
            // one gets null, so a rollback leaves no file there.
            var old = file.Stream is { } stream ? new Copy("bytes/before/" + i + ".bin", Hash(stream), stream.Length) : null;
            Copy? @new = null;
            // Targets are unique ignoring case, so at most one source can match.
            var source = incoming.SingleOrDefault(p => p.Target.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (source is not null)
                using (var input = new FileStream(ProfileSaveWorkspace.Validate(source.Source),
                    FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The source must still match the size and hash the caller declared, and the
                    // after descriptor reuses those declared values.
                    if (input.Length != source.Bytes || Hash(input) != source.Sha256)
                        throw new IOException("De valgte fremskridt er ændret under klargøringen.");
                    @new = new("bytes/after/" + i + ".bin", source.Sha256, source.Bytes);
                }
            items.Add(new(path, old, @new));
        }
        outputs = new(Path.Combine(operation, "bytes"), true);
        // The first journal is written as staging before any bytes are copied, and Write with
        // replace false fails if this operation id already has a journal.
        var intent = new Intent(PlayerDataFormat.Version, next.OperationId, next.GameId, "staging", before, next, [.. items]);
        Validate(intent, next.GameId);
        Write(Path.Combine(operation, "intent.json"), PlayerDataFormat.Serialize(intent), false);
        Boundary?.Invoke("workspace_staging_intent_persisted");
        // Before copies are staged from the held handles rather than reopened paths, so they
        // describe exactly the files Apply will later delete.
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Before is { } copy)
            {
                // Record equality compares path, hash and size, so the staged copy must equal the
                // descriptor already journaled.
                if (Stage(held[i].Stream!, operation, copy.Path) != copy) throw new IOException(
                    "De tidligere saves ændres stadig.");
                Boundary?.Invoke("workspace_copy_staged");
            }
            if (items[i].After is { } after)
                using (var source = new FileStream(ProfileSaveWorkspace.Validate(incoming.Single(p => p.Target
                    .Equals(items[i].Target, StringComparison.OrdinalIgnoreCase)).Source), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (Stage(source, operation, after.Path) != after) throw new IOException("De valgte saves ændres stadig.");
                    Boundary?.Invoke("workspace_copy_staged");
                }
        }
        // Prepared is written only after every copy is staged and checked, which is what lets
        // RecoverAsync roll back from this state.
        intent = intent with { State = "prepared" };
        Write(Path.Combine(operation, "intent.json"), PlayerDataFormat.Serialize(intent), true);
        Boundary?.Invoke("workspace_intent_persisted");
        Apply(intent, operation, held, parents, activeFile, true, ct);
        }
        finally
        {
            // Live handles close first, then the ancestor and target folder leases in reverse
            // order, then the bytes lease and active.json.
            foreach (var file in held) file.Dispose();
            foreach (var folder in parents.AsEnumerable().Reverse()) folder.Dispose();
            outputs?.Dispose();
            activeFile?.Dispose();
        }
        // Runs only after every live handle is released but while the workspace lock is still
        // held; an exception above skips it and leaves the operation folder for RecoverAsync.
        Finish(Operation(next.GameId, next.OperationId));
        return Task.CompletedTask;
    }
    /// <summary>
    /// Changes only active.json within the same library, owner and playthrough, using a
    /// metadata-only journal that starts at prepared because there are no bytes to stage.
    /// </summary>
    public Task RecordCapturedAsync(ActiveCurrentSave? expected, ActiveCurrentSave next,
        CancellationToken ct = default)
    {
        ValidateActive(next, next.GameId); if (expected is not null) ValidateActive(expected, next.GameId);
        if (expected is not null && (expected.LibraryId != next.LibraryId || expected.OwnerId != next.OwnerId
            || expected.PlaythroughId != next.PlaythroughId)) throw new InvalidOperationException(
            "En savekopi må ikke skifte ejer eller gennemspilning.");
        using var workspaceLease = new Lease(Root(next.GameId));
        if (Interrupted(next.GameId).Length > 0) throw new InvalidOperationException("Et afbrudt save-skift skal gennemgås først.");
        using var file = new LiveFile(ActivePath(next.GameId));
        // The record is read again through the held handle and must equal the caller's expected
        // value, which is null when none existed.
        if (!Same(ReadActive(file, next.GameId), expected))
            throw new IOException("Save-ejeren er ændret under kopieringen.");
        string operation = Operation(next.GameId, next.OperationId);
        var intent = new Intent(PlayerDataFormat.Version, next.OperationId, next.GameId, "prepared", expected, next, [], true);
        Validate(intent, next.GameId);
        Write(Path.Combine(operation, "intent.json"), PlayerDataFormat.Serialize(intent), false);
        Boundary?.Invoke("workspace_intent_persisted");
        // With no items, Apply only swaps active.json and marks the journal committed, after which
        // Finish removes it.
        Apply(intent, operation, [], [], file, true, ct); Finish(operation);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Carries out a prepared journal in one direction: forward writes each After copy and
    /// intent.After, backward each Before and intent.Before. held must line up with intent.Items by
    /// index. Files come first, active.json next and the final journal state last, so a crash at
    /// any step leaves a prepared journal for RecoverAsync.
    /// </summary>
    void Apply(Intent intent, string operation, IReadOnlyList<LiveFile> held, List<PlayerDataDirectoryLease> parents,
        LiveFile activeFile, bool forward, CancellationToken ct)
    {
        var written = new List<FileStream>();
        try
        {
            for (int i = 0; i < intent.Items.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var item = intent.Items[i]; var copy = forward ? item.After : item.Before;
                // On Windows removal goes through the held handle, so the file deleted is the one
                // that was checked.
                if (held[i].Stream is not null) { held[i].Remove(); Boundary?.Invoke("workspace_file_removed"); }
                if (copy is not null)
                {
                    // The staged copy is checked again after the live file is gone; if it fails,
                    // the target stays absent and the journal stays prepared.
                    Verify(copy, operation);
                // The target's own folder is leased here and added to the caller's list, so it is
                // released with the others.
                parents.Add(new(Path.GetDirectoryName(item.Target)!, true));
                    // CreateNew fails if anything appeared at the target after removal, and
                    // FileShare.Read keeps other writers out until the finally block closes the
                    // stream.
                    var target = new FileStream(item.Target, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                    written.Add(target);
                    using (var source = new FileStream(PlaythroughLibrary.SafeChild(operation,
                        copy.Path), FileMode.Open, FileAccess.Read, FileShare.Read)) source.CopyTo(target);
                    target.Flush(true);
                    // The written file is hashed back from disk instead of trusting the copy.
                    if (target.Length != copy.Bytes || Hash(target) != copy.Sha256)
                        throw new IOException("De indlæste saves kunne ikke verificeres.");
                    Boundary?.Invoke("workspace_file_written");
                }
            }
            var active = forward ? intent.After : intent.Before;
            // Between this removal and the Write, active.json is absent, a state RecoverAsync
            // accepts for a prepared journal.
            if (activeFile.Stream is not null) { activeFile.Remove(); Boundary?.Invoke("workspace_active_removed"); }
            if (active is not null) Write(ActivePath(intent.GameId), PlayerDataFormat.Serialize(active), false);
            Boundary?.Invoke("workspace_active_published");
            // Written last, so committed or reverted on disk means the files and active.json are
            // already in place.
            Write(Path.Combine(operation, "intent.json"), PlayerDataFormat.Serialize(intent with {
                State = forward ? "committed" : "reverted" }), true);
            Boundary?.Invoke("workspace_committed");
        }
        finally { foreach (var stream in written) stream.Dispose(); }
    }
    /// <summary>
    /// Settles one leftover operation by comparing its journal with the live active.json. Staging
    /// means no live file was touched, so it only verifies and marks reverted; committed or
    /// reverted only verifies. Prepared with active.json equal to After means Apply stopped just
    /// before its last journal write, so it marks committed; prepared with active.json at Before or
    /// absent rolls back.
    /// </summary>
    public Task RecoverAsync(string game, string operationId, IReadOnlyList<string> allowedFolders,
        CancellationToken ct = default)
    {
        using var lease = new Lease(Root(game));
        string operation = Operation(game, operationId);
        var intent = PlayerDataFormat.Deserialize<Intent>(Read(Path.Combine(operation, "intent.json")));
        Validate(intent, game);
        // Validate ties After to the journal's own id, so the id from the folder name is compared
        // here as well.
        if (intent.OperationId != operationId) throw new InvalidDataException("Save-skiftets identitet stemmer ikke.");
        using var file = new LiveFile(ActivePath(game));
        var active = ReadActive(file, game);
        if (intent.State == "staging")
        {
            if (!Same(active, intent.Before)) throw new IOException(
                "Save-ejeren er ændret efter klargøringen. Alle kopier er bevaret.");
            // In staging no live file has been changed, so each target must still match its before
            // copy or stay absent.
            VerifyLive(intent, allowedFolders, false);
            Write(Path.Combine(operation, "intent.json"), PlayerDataFormat.Serialize(intent with {
                State = "reverted" }), true); Finish(operation); return Task.CompletedTask;
        }
        // Apart from a prepared journal whose active.json was removed mid-publish, the active
        // record must equal one side; anything else means outside changes, and nothing is touched.
        if (!Same(active, intent.Before) && !Same(active, intent.After)
            && !(active is null && intent.State == "prepared"))
            throw new IOException("Save-ejeren er ændret efter afbrydelsen. Alle kopier er bevaret.");
        if (intent.State is "committed" or "reverted")
        {
            if (!Same(active, intent.State == "committed" ? intent.After : intent.Before))
                throw new IOException("Det afsluttede save-skift har ukendt udfald.");
            VerifyLive(intent, allowedFolders, intent.State == "committed"); Finish(operation); return Task.CompletedTask;
        }
        if (Same(active, intent.After))
        {
            VerifyLive(intent, allowedFolders, true);
            Write(Path.Combine(operation, "intent.json"), PlayerDataFormat.Serialize(intent with { State = "committed" }), true);
            Finish(operation); return Task.CompletedTask;
        }
        // Rollback: the live files are held just as in ReplaceAsync, so held lines up with
        // intent.Items for Apply.
        var held = new List<LiveFile>();
        var parents = new List<PlayerDataDirectoryLease>();
        try
        {
            foreach (var item in intent.Items)
            {
                Target(item.Target, allowedFolders); parents.Add(new(Parent(item.Target), false));
                var current = new LiveFile(item.Target); held.Add(current);
                // Depending on where Apply stopped, a live file is the before version, the after
                // version or absent; any other content means it changed outside this operation and
                // nothing is restored.
                if (current.Stream is { } stream && !new[] { item.Before, item.After }.OfType<Copy>().Any(
                    p => p.Bytes == stream.Length && p.Sha256 == Hash(stream)))
                    throw new IOException("Spillets saves er ændret efter afbrydelsen. Ingen filer gendannes automatisk.");
                // All before copies are checked before any live file is deleted.
                if (item.Before is { } copy) Verify(copy, operation);
            }
            // Backward Apply removes whatever is at each target and rewrites its before copy, or
            // leaves no file when Before is null, which fits all three live states.
            Apply(intent, operation, held, parents, file, false, ct);
        }
        finally { foreach (var entry in held) entry.Dispose(); foreach (var folder in parents.AsEnumerable().Reverse()) folder.Dispose(); }
        Finish(operation);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Two active records count as equal when they serialize to identical text.
    /// </summary>
    static bool Same(ActiveCurrentSave? a, ActiveCurrentSave? b) => PlayerDataFormat.Serialize(a)
        == PlayerDataFormat.Serialize(b);
    /// <summary>
    /// Reads active.json through a held LiveFile, so the record checked is the one whose handle
    /// Apply later removes. A missing file reads as null.
    /// </summary>
    static ActiveCurrentSave? ReadActive(LiveFile file, string game)
    {
        if (file.Stream is not { } stream) return null;
        if (stream.Length > 8_388_608) throw new InvalidDataException("Aktive saves har en ukendt journal.");
        // leaveOpen is true so disposing the reader keeps the held stream open.
        stream.Position = 0; using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true, -1, true);
        var value = PlayerDataFormat.Deserialize<ActiveCurrentSave>(reader.ReadToEnd());
        ValidateActive(value, game); return value;
    }
    /// <summary>
    /// Checks each target against one side of the journal: After copies when forward, otherwise
    /// Before. A null side requires the file to be absent, and otherwise it must exist with the
    /// recorded size and hash; opening through LiveFile also throws on linked or read-only targets.
    /// </summary>
    void VerifyLive(Intent intent, IReadOnlyList<string> folders, bool forward)
    {
        foreach (var item in intent.Items)
        {
            Target(item.Target, folders);
            using var parent = new PlayerDataDirectoryLease(Parent(item.Target), false);
            using var file = new LiveFile(item.Target); var copy = forward ? item.After : item.Before;
            // The conditional binds looser than ||, so the three tests after the colon apply
            // together only when a copy exists.
            if (copy is null ? file.Stream is not null : file.Stream is null
                || file.Stream.Length != copy.Bytes || Hash(file.Stream) != copy.Sha256)
                throw new IOException("De aktive saves er ændret efter commit. Recoverykopierne er bevaret.");
        }
    }
    /// <summary>
    /// Deletes a settled operation: first the staged copies, then intent.json, each through
    /// VerifiedLocalSaveRemoval given the expected names, hashes and sizes. The journal is re-read
    /// and must resolve back to this same folder with state committed or reverted.
    /// </summary>
    void Finish(string operation)
    {
        var intent = PlayerDataFormat.Deserialize<Intent>(Read(Path.Combine(operation, "intent.json")));
        Validate(intent, intent.GameId);
        if (!Operation(intent.GameId, intent.OperationId).Equals(operation, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Save-skiftets journal tilhører en anden operation.");
        if (intent.State is not "committed" and not "reverted")
            throw new InvalidOperationException("Afklar save-skiftets udfald før oprydning.");
        var bytes = Path.Combine(operation, "bytes");
        // Paths become relative to the bytes folder by dropping the prefix, so bytes/after/3.bin
        // becomes after/3.bin.
        var files = intent.Items.SelectMany(p => new[] { p.Before, p.After }).OfType<Copy>()
            .Select(p => new CurrentSaveFile(p.Path["bytes/".Length..], p.Sha256, p.Bytes)).ToArray();
        if (Directory.Exists(bytes)) using (var removal = new VerifiedLocalSaveRemoval(bytes, files, null))
            removal.Remove(() => Boundary?.Invoke("workspace_cleanup_file_removed"));
        // The intent is hashed from the file on disk, and this stream is disposed before removal
        // so it no longer holds the file.
        using var marker = new FileStream(Path.Combine(operation, "intent.json"), FileMode.Open,
            FileAccess.Read, FileShare.Read);
        var markerCopy = new CurrentSaveFile("intent.json", Hash(marker), marker.Length);
        marker.Dispose();
        using var markerRemoval = new VerifiedLocalSaveRemoval(operation, [markerCopy], null);
        markerRemoval.Remove(null);
    }
    /// <summary>
    /// Per-game write lock: a directory lease on the root plus write.lock opened with
    /// FileShare.None, so a second Lease on the same root fails while this one is held. If the lock
    /// file cannot be opened, the directory lease is released before rethrowing.
    /// </summary>
    sealed class Lease : IDisposable
    {
        readonly PlayerDataDirectoryLease _folders;
        readonly FileStream _file;
        public Lease(string root)
        {
            _folders = new PlayerDataDirectoryLease(root, true);
            try { _file = new FileStream(Path.Combine(root, "write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch { _folders.Dispose(); throw; }
        }
        public void Dispose() { _file.Dispose(); _folders.Dispose(); }
    }
    /// <summary>
    /// Sequential layout so the fields marshal in the order GetFileInformationByHandle fills them:
    /// attributes, three times, volume, size halves, link count and index halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Information { public uint Attributes; public FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    /// <summary>
    /// Holds one live file open as long as an operation needs it, with its content as a read-only
    /// Stream, or a null Stream when the file does not exist. On Windows it opens through
    /// CreateFileW so the handle can later delete the file; elsewhere OpenPortable is used.
    /// </summary>
    sealed class LiveFile : IDisposable
    {
        readonly SafeFileHandle? _handle;
        public FileStream? Stream { get; }
        readonly string? _path;
        public LiveFile(string path)
        {
            path = ProfileSaveWorkspace.Validate(path);
            // A non-null _path marks portable mode, which Remove uses to delete by path.
            if (!OperatingSystem.IsWindows()) { _path = path; Stream = OpenPortable(path); return; }
            var handle = CreateFileW(WindowsSavePath.Native(path), 0x80000000U | 0x00010000U, 1,
                0, 3, 0x00200000U | 0x02000000U, 0);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error(); handle.Dispose();
                // These two error codes count as an absent file and leave Stream null; every other
                // failure throws.
                if (error is 2 or 3) return;
                throw new Win32Exception(error, "Savefilen er i brug eller utilgængelig.");
            }
            _handle = handle;
            try
            {
                if (!GetFileInformationByHandle(handle, out var info)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // Entries with any of the masked attribute bits, or a link count other than one,
                // are refused.
                if ((info.Attributes & 0x411) != 0 || info.Links != 1)
                    throw new IOException("Linkede, skrivebeskyttede eller ukendte savefiler kræver gennemgang.");
                // The stream wraps the same raw handle without owning it, so disposing Stream
                // leaves the handle open and only _handle closes it.
                Stream = new FileStream(new SafeFileHandle(handle.DangerousGetHandle(), false), FileAccess.Read);
            }
            catch { handle.Dispose(); throw; }
        }
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security,
            uint disposition, uint flags, nint template);
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Information info);
        /// <summary>
        /// Payload for SetFileInformationByHandle; its single int is why Remove passes a size of 4.
        /// </summary>
        struct Disposition { public int DeleteFile; }
        [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int infoClass,
            ref Disposition info, uint size);
        /// <summary>
        /// Other systems have no delete disposition on a handle. There the file is held with read
        /// sharing only, links and read-only or odd entries are refused the same way, and Remove
        /// deletes it by path while that handle is still open.
        /// </summary>
        static FileStream? OpenPortable(string path)
        {
            // A folder at the path is refused with the same error as links.
            if (Directory.Exists(path)) throw new IOException("Linkede, skrivebeskyttede eller ukendte savefiler kræver gennemgang.");
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            if (info.LinkTarget is not null || (info.Attributes & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Linkede, skrivebeskyttede eller ukendte savefiler kræver gennemgang.");
            // The file may vanish between the checks and the open, which also reads as absent.
            try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        /// <summary>
        /// Deletes the held file and releases it. On Windows it sets the delete disposition on the
        /// handle, so the file removed is the one opened and checked, and the deletion takes effect
        /// as Dispose closes the handle.
        /// </summary>
        public void Remove()
        {
            if (_path is not null)
            {
                // Portable mode cannot remove a file that was absent when opened.
                if (Stream is null) throw new IOException("Savefilen findes ikke længere.");
                File.Delete(_path); Dispose(); return;
            }
            var info = new Disposition { DeleteFile = 1 };
            if (_handle is null || !SetFileInformationByHandle(_handle, 4, ref info, 4))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            Dispose();
        }
        /// <summary>
        /// The stream goes first because it borrows the raw handle that _handle owns.
        /// </summary>
        public void Dispose() { Stream?.Dispose(); _handle?.Dispose(); }
    }
}
