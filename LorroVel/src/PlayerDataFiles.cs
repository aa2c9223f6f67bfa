using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorroVel;

/// <summary>
/// Reader and writer of the portable player-data folder ("Spillerdata"), which several devices may
/// share. The layout is the one PlayerDataFormat.Parse enforces:
/// <c>cartridge.json</c>; <c>Profiler/&lt;owner&gt;/profil.json</c> or
/// <c>Spillergrupper/&lt;owner&gt;/gruppe.json</c> with <c>indstillinger.json</c> beside it;
/// <c>&lt;owner&gt;/Spil/&lt;game&gt;/&lt;run&gt;/gennemspilning.json</c> with its save files in
/// <c>Saves/</c> or, while in conflict, <c>Konflikter/&lt;x&gt;/Saves/</c>. The private
/// <c>.cartridge</c> folder holds the deletion marks (<c>tombstones.json</c>), the publication
/// receipts and the writers' lock. Every write checks the hash it was based on, so a change made
/// by another device is never overwritten, and is mirrored into the local index at once.
/// </summary>
public sealed class PlayerDataFiles
{
    public PlayerDataFiles(string root, PlayerDataIndex index)
    {
        Root = Path.TrimEndingDirectorySeparator(ProfileSaveWorkspace.Validate(root));
        Index = index;
    }

    public string Root { get; }
    public PlayerDataIndex Index { get; }
    private string Private => Path.Combine(Root, ".cartridge");

    /// <summary>Where a progress entry's files live while its playthrough is in conflict.</summary>
    public static string ConflictPath(string progressId)
    {
        PlayerDataFormat.Identifier(progressId);
        return "Konflikter/" + PlayerDataFormat.Hash(progressId)[..24] + "/Saves";
    }

    public string Child(string relativePath)
    {
        PlayerDataFormat.RelativePath(relativePath);
        return PlaythroughLibrary.SafeChild(Root, relativePath);
    }

    /// <summary>
    /// Reads every document from its place in the folder, plus the deletion marks. The fingerprint
    /// hashes the documents' hashes in kind and id order, the same way the index's cached snapshot
    /// does. With an expected library id, a folder of another library is refused.
    /// </summary>
    public PlayerDataSnapshot Scan(string? expectedLibraryId = null)
    {
        PlaythroughLibrary.CheckPath(Root);
        if (!Directory.Exists(Root)) throw new DirectoryNotFoundException("Spillerdata er ikke tilgængelige lige nu.");
        var documents = new List<PlayerDataDocument>();
        void Add(string relative)
        {
            var path = Child(relative);
            if (!File.Exists(path)) return;
            if (documents.Count >= PlayerDataFormat.MaximumDocuments) throw new InvalidDataException("Spillerdata indeholder for mange filer.");
            documents.Add(PlayerDataFormat.Parse(relative, ReadDocument(path)));
        }
        Add("cartridge.json");
        foreach (var (top, kind) in new[] { ("Profiler", "profil.json"), ("Spillergrupper", "gruppe.json") })
            foreach (var owner in Folders(top))
            {
                Add(owner + "/" + kind);
                Add(owner + "/indstillinger.json");
                foreach (var game in Folders(owner + "/Spil"))
                    foreach (var run in Folders(game))
                        Add(run + "/gennemspilning.json");
            }
        if (documents.GroupBy(p => (p.Kind, p.Id)).Any(p => p.Count() > 1))
            throw new InvalidDataException("To spillerfiler har samme identitet. Begge er bevaret til gennemgang.");
        var library = documents.Where(p => p.Kind == "library").ToArray();
        if (library.Length != 1) throw new InvalidDataException("Mappen er ikke en Cartridge-spillerdatamappe.");
        var libraryId = library[0].Id;
        if (expectedLibraryId is not null && expectedLibraryId != libraryId)
            throw new InvalidDataException("Mappen tilhører andre spillerdata.");
        var ordered = documents.OrderBy(p => p.Kind, StringComparer.Ordinal).ThenBy(p => p.Id, StringComparer.Ordinal).ToArray();
        return new PlayerDataSnapshot(libraryId, ordered, Tombstones(libraryId),
            PlayerDataFormat.Hash(string.Join('\n', ordered.Select(p => p.Sha256))));
    }

    /// <summary>
    /// Brings the index up to the folder: documents absent in two scans of the same folder state
    /// become deletions, then the scan is published. An unreachable or unreadable folder only
    /// marks the index and returns false; a folder of another library throws.
    /// </summary>
    public bool Reconcile()
    {
        PlayerDataSnapshot snapshot;
        try { snapshot = Scan(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Index.Unavailable("unavailable");
            return false;
        }
        catch (Exception error) when (error is InvalidDataException or JsonException)
        {
            Index.Unavailable("needs_review");
            return false;
        }
        var missing = Index.ConfirmedMissing(snapshot);
        if (missing.Length != 0)
            snapshot = snapshot with { Tombstones = snapshot.Tombstones with { Entries = [.. snapshot.Tombstones.Entries, .. missing] } };
        Index.Publish(snapshot);
        return true;
    }

    /// <summary>
    /// Makes an empty folder a player-data library: deletion marks first, then cartridge.json,
    /// whose presence marks the folder as initialised. An existing library keeps its identity.
    /// </summary>
    public void Initialize(string libraryName)
    {
        PlayerDataFormat.Name(libraryName);
        using var root = new PlayerDataDirectoryLease(Root, true);
        using var _ = WriteLock();
        if (File.Exists(Child("cartridge.json"))) return;
        var libraryId = PlaythroughLibrary.Slug(libraryName) + "-" + Guid.NewGuid().ToString("N");
        WriteFile(Path.Combine(Private, "tombstones.json"), PlayerDataFormat.Serialize(new PlayerTombstonesDocument(PlayerDataFormat.Version, libraryId, [])), false);
        var library = WriteCore("cartridge.json", PlayerDataFormat.Serialize(new PlayerLibraryDocument(PlayerDataFormat.Version, libraryId, [])), null);
        Mirror(library);
    }

    /// <summary>
    /// Writes one document. A null expected hash means the file must not exist yet; otherwise the
    /// file must still have that hash. Deleted identities and an identity already kept elsewhere
    /// in the folder are refused.
    /// </summary>
    public PlayerDataDocument Write(string relativePath, string json, string? expectedSha256 = null)
    {
        var document = PlayerDataFormat.Parse(relativePath, json);
        RequireWritable(document);
        using var _ = WriteLock();
        var written = WriteCore(relativePath, json, expectedSha256);
        Mirror(written);
        return written;
    }

    /// <summary>
    /// The files of one progress entry, each with its path inside the folder. Every file must be
    /// present with the size and hash the playthrough lists.
    /// </summary>
    public IReadOnlyList<PlayerSaveInput> ProgressSources(PlayerDataDocument playthrough, string progressId)
    {
        if (playthrough.Kind != "playthrough") throw new ArgumentException("Vælg en gennemspilning.");
        var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(playthrough.Json);
        var progress = run.Progress.SingleOrDefault(p => p.Id == progressId) ??
                       throw new InvalidDataException("Fremskridtene findes ikke i gennemspilningen.");
        var folder = Folder(playthrough.RelativePath) + "/" + progress.SavePath;
        return progress.Files.Select(file =>
        {
            var path = Child(folder + "/" + file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || HashFile(path) != file.Sha256.ToLowerInvariant())
                throw new IOException("Savefilerne i spillerdata mangler eller er ændret. Alle kopier er bevaret.");
            return new PlayerSaveInput(file.Path, path);
        }).ToArray();
    }

    /// <summary>
    /// Publishes a current playthrough: its save files are copied and verified beside the run, put
    /// in place as <c>Saves</c>, and then the document is written against the expected hash. Any
    /// conflict copies the run had are retired. The receipt, when given, is written last and is
    /// the proof that this operation was published.
    /// </summary>
    public async Task PublishCurrentAsync(string relativePath, PlayerPlaythroughDocument run, IReadOnlyList<PlayerSaveInput> sources,
        string? expectedSha256, CancellationToken ct, CurrentSaveReceipt? expectedReceipt = null)
    {
        if (run.State != "current" || run.Progress.Length != 1 || run.Progress[0].SavePath != "Saves")
            throw new ArgumentException("Vælg ét aktuelt forløb.");
        var published = run with { LastPublishedProgressId = run.Progress[0].Id };
        await PublishAsync(relativePath, published, [(run.Progress[0], sources)], expectedSha256, expectedReceipt, ["Saves", "Konflikter"], ct);
    }

    /// <summary>
    /// Publishes a playthrough whose progress went apart on several devices: every side is kept in
    /// its own <c>Konflikter/&lt;x&gt;/Saves</c> folder until the player chooses. The top-level
    /// <c>Saves</c> folder keeps the last published current files.
    /// </summary>
    public async Task PublishConflictAsync(string relativePath, PlayerPlaythroughDocument run, IReadOnlyList<PlayerProgressInput> progress,
        string expectedSha256, CancellationToken ct, CurrentSaveReceipt? expectedReceipt)
    {
        if (progress.Count is < 2 or > 32 || progress.Select(p => p.Progress.Id).Distinct(StringComparer.Ordinal).Count() != progress.Count)
            throw new ArgumentException("En konflikt kræver 2–32 forskellige fremskridt.");
        var before = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(ReadDocument(Child(relativePath)));
        var shown = before.State == "current" ? before.Progress[0].Id : before.LastPublishedProgressId;
        var conflict = run with
        {
            State = "conflict",
            Progress = [.. progress.Select(p => p.Progress with { SavePath = ConflictPath(p.Progress.Id) })],
            LastPublishedProgressId = progress.Any(p => p.Progress.Id == shown) ? shown : null
        };
        await PublishAsync(relativePath, conflict, [.. progress.Select(p => (p.Progress with { SavePath = ConflictPath(p.Progress.Id) }, p.Sources))],
            expectedSha256, expectedReceipt, ["Konflikter"], ct);
    }

    public CurrentSaveReceipt? ReadReceipt(string operationId, string libraryId)
    {
        var path = ReceiptPath(operationId);
        if (!File.Exists(path)) return null;
        var receipt = PlayerDataFormat.Deserialize<CurrentSaveReceipt>(ReadDocument(path));
        return receipt.OperationId == operationId && receipt.LibraryId == libraryId ? receipt : null;
    }

    /// <summary>
    /// Checks on its own, without a receipt, that the folder holds the pending progress: the same
    /// library, a playthrough of the same owner and game with that progress id and file list, and
    /// files on disk that match. Returns the receipt the publication would have written, or null.
    /// Nothing is written.
    /// </summary>
    public CurrentSaveReceipt? VerifyPublished(PendingCurrentSave pending)
    {
        PlayerSaveOutbox.Validate(pending);
        var local = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(pending.Payload);
        var fingerprint = PlayerSaveOutbox.FilesFingerprint(pending.Files);
        try
        {
            if (LibraryId() != pending.LibraryId) return null;
            var path = Child(pending.RelativePath);
            PlayerDataDocument? document = File.Exists(path) ? PlayerDataFormat.Parse(pending.RelativePath, ReadDocument(path)) : null;
            // The run may have been renamed or moved by another device; then it is found by id.
            if (document is null || document.Kind != "playthrough" || document.Id != local.Id)
                document = Scan(pending.LibraryId).Documents.SingleOrDefault(p => p.Kind == "playthrough" && p.Id == local.Id);
            if (document is null) return null;
            var remote = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
            if (remote.OwnerId != local.OwnerId || remote.GameId != local.GameId ||
                !remote.Progress.Any(p => p.Id == local.Progress[0].Id && PlayerSaveOutbox.FilesFingerprint(p.Files) == fingerprint))
                return null;
            ProgressSources(document, local.Progress[0].Id);
            return new CurrentSaveReceipt(pending.OperationId, pending.LibraryId, remote.Id, pending.PayloadHash, fingerprint, local.Progress[0].Id);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException)
        {
            return null;
        }
    }

    private async Task PublishAsync(string relativePath, PlayerPlaythroughDocument run,
        IReadOnlyList<(CurrentProgress Progress, IReadOnlyList<PlayerSaveInput> Sources)> sets, string? expectedSha256,
        CurrentSaveReceipt? receipt, string[] replaced, CancellationToken ct)
    {
        var json = PlayerDataFormat.Serialize(run);
        var document = PlayerDataFormat.Parse(relativePath, json);
        RequireWritable(document);
        if (receipt is not null && (receipt.PlaythroughId != run.Id || !run.Progress.Any(p =>
                p.Id == receipt.ProgressId && PlayerSaveOutbox.FilesFingerprint(p.Files) == receipt.FilesFingerprint)))
            throw new InvalidDataException("Kvitteringen hører ikke til disse fremskridt.");
        using var _ = WriteLock();
        if (receipt is not null && receipt.LibraryId != LibraryId()) throw new InvalidDataException("Kvitteringen tilhører andre spillerdata.");
        var folder = Child(Folder(relativePath));
        using var lease = new PlayerDataDirectoryLease(folder, true);
        Expect(relativePath, expectedSha256);
        // Everything new is copied and verified in a private folder beside the run first, so the
        // sources may even be the run's own conflict copies.
        var staging = Path.Combine(folder, ".publish-" + Guid.NewGuid().ToString("N"));
        var retired = Path.Combine(folder, ".retired-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var (progress, sources) in sets)
                await CopySetAsync(sources, progress.Files, PlaythroughLibrary.SafeChild(staging, progress.SavePath), ct);
            Directory.CreateDirectory(retired);
            foreach (var name in replaced)
                if (Directory.Exists(Path.Combine(folder, name))) Directory.Move(Path.Combine(folder, name), Path.Combine(retired, name));
            foreach (var name in replaced)
                if (Directory.Exists(Path.Combine(staging, name))) Directory.Move(Path.Combine(staging, name), Path.Combine(folder, name));
            var written = WriteCore(relativePath, json, expectedSha256, checkedAlready: true);
            if (receipt is not null) WriteFile(ReceiptPath(receipt.OperationId), PlayerDataFormat.Serialize(receipt), false);
            Mirror(written);
        }
        finally
        {
            foreach (var leftover in new[] { staging, retired })
                if (Directory.Exists(leftover)) { PlaythroughLibrary.CheckPath(leftover); Directory.Delete(leftover, true); }
        }
    }

    private static async Task CopySetAsync(IReadOnlyList<PlayerSaveInput> sources, CurrentSaveFile[] files, string target, CancellationToken ct)
    {
        if (sources.Count != files.Length || !sources.Select(p => p.Path).ToHashSet(StringComparer.Ordinal).SetEquals(files.Select(p => p.Path)))
            throw new InvalidDataException("Savefilerne stemmer ikke med fremskridtene.");
        Directory.CreateDirectory(target);
        foreach (var file in files)
        {
            PlayerDataFormat.RelativePath(file.Path);
            var source = ProfileSaveWorkspace.Validate(sources.Single(p => p.Path == file.Path).Source);
            var destination = PlaythroughLibrary.SafeChild(target, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous))
            await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                await input.CopyToAsync(output, ct);
                output.Flush(true);
                output.Position = 0;
                if (output.Length != file.Bytes || Convert.ToHexString(await SHA256.HashDataAsync(output, ct)).ToLowerInvariant() != file.Sha256.ToLowerInvariant())
                    throw new IOException("Savefilerne ændrede sig under publiceringen. Intet er erstattet.");
            }
        }
    }

    private PlayerDataDocument WriteCore(string relativePath, string json, string? expectedSha256, bool checkedAlready = false)
    {
        var document = PlayerDataFormat.Parse(relativePath, json);
        var path = Child(relativePath);
        using var parent = new PlayerDataDirectoryLease(Path.GetDirectoryName(path)!, true);
        if (!checkedAlready) Expect(relativePath, expectedSha256);
        WriteFile(path, json, expectedSha256 is not null);
        return document;
    }

    private void Expect(string relativePath, string? expectedSha256)
    {
        var path = Child(relativePath);
        var current = File.Exists(path) ? PlayerDataFormat.Hash(ReadDocument(path)) : null;
        if (current != expectedSha256)
            throw new IOException(expectedSha256 is null
                ? "Spillerfilen findes allerede. Intet er overskrevet."
                : "Spillerfilen er ændret af en anden enhed. Intet er overskrevet.");
    }

    private void RequireWritable(PlayerDataDocument document)
    {
        if (Index.Tombstones().Any(p => p.Kind == document.Kind && p.Id == document.Id))
            throw new InvalidOperationException("Spillerdataene er slettet og kan ikke gendannes her.");
        var existing = Index.Find(document.Kind, document.Id);
        if (existing is not null && existing.RelativePath != document.RelativePath)
            throw new InvalidOperationException("Identiteten findes allerede et andet sted i spillerdata.");
    }

    /// <summary>Puts a written document into the local index straight away.</summary>
    private void Mirror(PlayerDataDocument document)
    {
        var state = Index.State();
        var libraryId = document.Kind == "library" ? document.Id : state.LibraryId ?? LibraryId();
        Index.Publish(new PlayerDataSnapshot(libraryId, [document], new PlayerTombstonesDocument(PlayerDataFormat.Version, libraryId, []), ""), state.Status);
    }

    private string LibraryId() =>
        PlayerDataFormat.Deserialize<PlayerLibraryDocument>(ReadDocument(Child("cartridge.json"))).LibraryId;

    private PlayerTombstonesDocument Tombstones(string libraryId)
    {
        var path = Path.Combine(Private, "tombstones.json");
        PlaythroughLibrary.CheckPath(path);
        if (!File.Exists(path)) return new PlayerTombstonesDocument(PlayerDataFormat.Version, libraryId, []);
        var tombstones = PlayerDataFormat.Deserialize<PlayerTombstonesDocument>(ReadDocument(path));
        PlayerDataFormat.Format(tombstones.FormatVersion);
        if (tombstones.LibraryId != libraryId || tombstones.Entries is null || tombstones.Entries.Length > PlayerDataFormat.MaximumDocuments ||
            tombstones.Entries.Any(p => p is null))
            throw new InvalidDataException("Spillerdataenes sletningsmarkeringer kræver gennemgang.");
        return tombstones;
    }

    private string ReceiptPath(string operationId)
    {
        if (!Guid.TryParseExact(operationId, "N", out _)) throw new ArgumentException("Ukendt saveændring.");
        var path = Path.Combine(Private, "receipts", operationId + ".json");
        PlaythroughLibrary.CheckPath(path);
        return path;
    }

    /// <summary>The child folders of a relative folder, skipping private dot folders and names the format refuses.</summary>
    private IEnumerable<string> Folders(string relative)
    {
        var path = Child(relative);
        if (!Directory.Exists(path)) return [];
        return Directory.GetDirectories(path).Select(Path.GetFileName).OfType<string>()
            .Where(name => !name.StartsWith('.') && Valid(relative + "/" + name))
            .Order(StringComparer.Ordinal).Select(name => relative + "/" + name).ToArray();
        static bool Valid(string value)
        {
            try { PlayerDataFormat.RelativePath(value); return true; }
            catch (InvalidDataException) { return false; }
        }
    }

    private static string Folder(string relativePath) => relativePath[..relativePath.LastIndexOf('/')];

    private static string ReadDocument(string path)
    {
        PlaythroughLibrary.CheckPath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > PlayerDataFormat.MaximumDocumentBytes + 3) throw new InvalidDataException("Spillerdatafilen er for stor.");
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
        return reader.ReadToEnd();
    }

    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Whole-file replacement: a unique temporary beside the target, flushed, then moved.</summary>
    private static void WriteFile(string path, string text, bool replace)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        PlaythroughLibrary.CheckPath(path);
        var temporary = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(new UTF8Encoding(false).GetBytes(text));
                stream.Flush(true);
            }
            File.Move(temporary, path, replace);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// One writer at a time for the whole folder, across devices sharing it: the lock file is held
    /// with no sharing. A busy lock is retried for a few seconds before giving up.
    /// </summary>
    private FileStream WriteLock()
    {
        Directory.CreateDirectory(Private);
        var path = Path.Combine(Private, "write.lock");
        PlaythroughLibrary.CheckPath(path);
        for (var attempt = 0; ; attempt++)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 60 && File.Exists(path)) { Thread.Sleep(50); }
        }
    }
}
