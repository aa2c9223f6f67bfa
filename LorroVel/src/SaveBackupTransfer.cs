/*
 * Backs up game save folders through two stores. StageAsync hashes each save file and copies it
 * into a local object store named by SHA-256. It then queues a JSON record describing the
 * snapshot. CopyPendingAsync later copies each queued snapshot's objects and its snapshot file
 * into this machine's folder under the chosen destination, verifying every copy by length and
 * hash. After that it marks the record completed and deletes objects no remaining record needs.
 * DownloadLatestAsync reads snapshots back from every machine folder into a local cache, and
 * Status summarises queue length and the last saved outcome.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorroVel;

/// <summary>
/// Path checks (Child, RejectLink) guard every path built from stored or remote data, and copies
/// always go through a temporary file that must verify before it is moved into place.
/// </summary>
public sealed class SaveBackupTransfer
{
    /// <summary>
    /// Queue record: the destination it was staged for plus the snapshot to publish there.
    /// </summary>
    private sealed record Pending(string Destination, SaveBackupSnapshot Snapshot);
    /// <summary>
    /// Persisted in status.json so Status can report the last copy time and the last error message.
    /// </summary>
    private sealed record TransferState(
        string Destination,
        DateTimeOffset? LastCopiedUtc,
        string? Message);

    private readonly string _dataRoot;
    /// <summary>
    /// Serialises changes to the local object store and queue between StageAsync and the completion
    /// step of CopyPendingAsync, so cleanup cannot delete objects of a snapshot still being staged.
    /// </summary>
    private readonly SemaphoreSlim _local = new(1, 1);
    /// <summary>
    /// Allows one copy or download at a time against the destination.
    /// </summary>
    private readonly SemaphoreSlim _transfer = new(1, 1);

    public SaveBackupTransfer(string dataRoot) => _dataRoot = dataRoot;

    private string Root => Path.Combine(_dataRoot, "save-transfer");
    private string Objects => Path.Combine(Root, "objects");
    private string Queue => Path.Combine(Root, "pending");
    private string State => Path.Combine(Root, "status.json");
    /// <summary>
    /// Reading this property creates machine.json with a fresh 32-hex-digit GUID on first use, so
    /// the identity stays stable across runs.
    /// </summary>
    private string MachineId
    {
        get
        {
            string file = Path.Combine(Root, "machine.json");
            if (!File.Exists(file)) SaveBackupSettingsStore.WriteJson(file, Guid.NewGuid().ToString("N"));
            string machine = JsonSerializer.Deserialize<string>(File.ReadAllText(file))!;
            // A file whose content is not a GUID in "N" format throws instead of being replaced,
            // keeping the remote folder name unchanged.
            return Guid.TryParseExact(machine, "N", out _) ? machine
                : throw new InvalidDataException("Backupidentitet er beskadiget.");
        }
    }
    /// <summary>
    /// Uppercase hex of a SHA-256 digest, always 64 characters; VerifiedAsync compares against this
    /// exact case.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Used before a hash becomes part of a path, so only 64 hex digits can name an object file.
    /// </summary>
    private static bool IsHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
    private static string Key(string value) => GameSaveSettingsStore.Key(value);

    /// <summary>
    /// Candidate machine folders: direct subfolders of the destination plus subfolders of the
    /// archive folder, which itself is listed but later filtered out by the GUID name check.
    /// </summary>
    private static IEnumerable<string> LegacyStores(string destination)
    {
        RejectLink(destination);
        string archived = Child(destination, "Tidligere backups");
        return Directory.EnumerateDirectories(destination).Concat(
            Directory.Exists(archived) ? Directory.EnumerateDirectories(archived) : []);
    }

    /// <summary>
    /// Moves an older per-machine folder at the destination root into the archive folder. This
    /// happens only when it holds both objects and snapshots and no archived copy exists yet.
    /// </summary>
    public void ArchiveOldLayout(string destination)
    {
        string old = Child(destination, MachineId);
        string oldHistory = Child(destination, "Tidligere backups/" + MachineId);
        if (!Directory.Exists(old) || Directory.Exists(oldHistory) || !Directory.Exists(Child(old, "objects")) ||
            !Directory.Exists(Child(old, "snapshots"))) return;
        // The move record is written before the move and deleted after it, so an interrupted move
        // leaves it behind.
        string record = Path.Combine(Root, "layout-move.json");
        SaveBackupSettingsStore.WriteJson(record, new { From = old, To = oldHistory });
        Directory.CreateDirectory(Path.GetDirectoryName(oldHistory)!);
        Directory.Move(old, oldHistory);
        File.Delete(record);
    }

    /// <summary>
    /// Message selection example: with a destination set, 2 queued records and a saved message
    /// equal to the success text, the automatic-copy message is shown instead of the stale success
    /// text.
    /// </summary>
    public SaveBackupStatus Status()
    {
        string? destination = new SaveBackupSettingsStore(_dataRoot).Load().Destination;
        TransferState? state = File.Exists(State)
            ? JsonSerializer.Deserialize<TransferState>(File.ReadAllText(State))
            : null;
        // A status saved for a different destination does not describe the current one and is
        // ignored.
        if (state?.Destination != destination) state = null;
        int queued = Directory.Exists(Queue) ? Directory.EnumerateFiles(Queue, "*.json").Count() : 0;
        string message = destination is null
            ? "Dine backups gemmes på denne pc."
            : queued > 0
                ? state?.Message is { } existing && existing != "Backupkopier er verificeret"
                    ? existing
                    : "Dine backups kopieres automatisk til den valgte mappe. Du kan spille videre."
                : state?.LastCopiedUtc is not null
                    ? "Dine backups er også gemt i den valgte mappe."
                    : "Backupmappe valgt. Der er endnu ingen kopierede backups.";
        return new(destination, queued, state?.LastCopiedUtc, message);
    }

    /// <summary>
    /// Does nothing when no destination is chosen or the archive folder is missing, so staging
    /// never happens without a target.
    /// </summary>
    public async Task StageAsync(string archive, CartridgeProfile profile, string gameId, string gameName, CancellationToken ct)
    {
        string? destination = new SaveBackupSettingsStore(_dataRoot).Load().Destination;
        if (destination is null || !Directory.Exists(archive)) return;
        await _local.WaitAsync(ct);
        try
        {
            // Creates or validates the machine identity before anything is staged.
            _ = MachineId;
            Directory.CreateDirectory(Objects);
            var files = new List<SaveBackupFile>();
            var sources = new Dictionary<string, string>(StringComparer.Ordinal);
            // Ordinal ordering keeps the file list, and so the snapshot id, the same for identical
            // contents.
            foreach (string path in SafeFiles(archive).Order(StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                string hash = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
                // Files with identical contents share one object; the first path with a given hash
                // is the copy source.
                sources.TryAdd(hash, path);
                files.Add(new(Path.GetRelativePath(archive, path).Replace('\\', '/'), hash, input.Length));
            }
            if (files.Count == 0) return;
            // The id hashes the profile id, game id and every relative path, hash and length, so
            // an unchanged save yields the same id and is not queued twice.
            string id = Hash(JsonSerializer.SerializeToUtf8Bytes(new { profile.Id, gameId, files }));
            string recordName = Key(destination) + "-" + id + ".json";
            // A snapshot already completed for this destination is skipped.
            if (File.Exists(Path.Combine(Root, "completed", recordName))) return;
            foreach (var file in files.DistinctBy(file => file.Hash))
            {
                string target = Path.Combine(Objects, file.Hash);
                if (await VerifiedAsync(target, file, ct)) continue;
                await using (var input = new FileStream(sources[file.Hash], FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous))
                await using (var output = new FileStream(target + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                    await input.CopyToAsync(output, ct);
                // The source was hashed earlier; a mismatch here means it changed between hashing
                // and copying.
                if (!await VerifiedAsync(target + ".tmp", file, ct))
                    throw new IOException("Backup ændrede sig under kopiering.");
                File.Move(target + ".tmp", target, true);
            }
            var snapshot = new SaveBackupSnapshot(id, profile.Id, profile.Name, gameId, gameName, DateTimeOffset.UtcNow, files);
            string pending = Path.Combine(Queue, recordName);
            // An existing queue record for the same destination and id is kept as is.
            if (!File.Exists(pending)) SaveBackupSettingsStore.WriteJson(pending, new Pending(destination, snapshot));
        }
        finally { _local.Release(); }
    }

    /// <summary>
    /// Lazily walks the tree, throwing on the first link found at any depth, so errors surface
    /// while the caller enumerates.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string directory)
    {
        RejectLink(directory);
        foreach (string path in Directory.EnumerateFileSystemEntries(directory))
        {
            RejectLink(path);
            if (Directory.Exists(path))
                foreach (string nested in SafeFiles(path)) yield return nested;
            else yield return path;
        }
    }

    /// <summary>
    /// Paths that do not exist pass, so it can be called on targets before they are created.
    /// </summary>
    private static void RejectLink(string path)
    {
        if ((File.Exists(path) || Directory.Exists(path)) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Backupområdet må ikke indeholde links.");
    }

    /// <summary>
    /// Rejects blank, rooted, colon-containing paths and any segment that is empty, "." or "..", so
    /// "a//b" and "../x" both throw.
    /// </summary>
    private static string Child(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.Contains(':') || relative.Split('/', '\\').Any(part => part is "." or ".." or ""))
            throw new InvalidDataException("Ugyldig sti i backup.");
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // The separator appended to the root stops "D:\B" from matching "D:\Backup\x"; the
        // comparison ignores case.
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ugyldig sti i backup.");
        // Every ancestor of the result is checked, not just the final path.
        for (string? current = full; current is not null; current = Path.GetDirectoryName(current))
            RejectLink(current);
        return full;
    }

    private static async Task<bool> VerifiedAsync(string path, SaveBackupFile file, CancellationToken ct)
    {
        // The length check avoids hashing a file that cannot match.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Length) return false;
        RejectLink(path);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, ct)) == file.Hash;
    }

    /// <summary>
    /// Publishes queued snapshots in sorted order; the first failure stops the loop, leaving that
    /// record and later ones queued for the next call.
    /// </summary>
    public async Task CopyPendingAsync(CancellationToken ct)
    {
        // Returns immediately if a copy or download is already running, instead of waiting.
        if (!await _transfer.WaitAsync(0, ct)) return;
        try
        {
            // Uses the destination from current settings, not the one stored in each record.
            string? destination = new SaveBackupSettingsStore(_dataRoot).Load().Destination;
            if (destination is null || !Directory.Exists(Queue)) return;
            foreach (string pendingPath in Directory.GetFiles(Queue, "*.json").Order())
            {
                ct.ThrowIfCancellationRequested();
                var pending = JsonSerializer.Deserialize<Pending>(File.ReadAllText(pendingPath))!;
                string remote = Child(destination, "Tidligere backups/" + MachineId);
                foreach (var file in pending.Snapshot.Files)
                {
                    // The hash comes from a JSON file and becomes a path, so it is validated
                    // first.
                    if (!IsHash(file.Hash)) throw new InvalidDataException("Ugyldig backupkontrolsum.");
                    string target = Child(remote, "objects/" + file.Hash);
                    if (!await VerifiedAsync(target, file, ct))
                    {
                        // An existing remote object that fails verification is never overwritten;
                        // the error leaves the local object in place.
                        if (File.Exists(target))
                            throw new InvalidDataException("En backupkopi er beskadiget. Originalen er bevaret lokalt.");
                        string source = Path.Combine(Objects, file.Hash);
                        if (!await VerifiedAsync(source, file, ct))
                            throw new InvalidDataException("Den lokale backupkø skal kontrolleres.");
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        string temporary = target + ".partial";
                        RejectLink(temporary);
                        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous))
                        await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                        {
                            await input.CopyToAsync(output, ct);
                            await output.FlushAsync(ct);
                        }
                        if (!await VerifiedAsync(temporary, file, ct)) throw new IOException("Backupkopien kunne ikke verificeres.");
                        // Moving without overwrite throws if the target appeared since the check.
                        File.Move(temporary, target);
                    }
                }
                // An existing snapshot file must match profile, game, id and the file list element
                // by element, otherwise the copy stops rather than overwrite it.
                string versionPath = Child(remote, "snapshots/" + Key(pending.Snapshot.ProfileId) + "/" + Key(pending.Snapshot.GameId) + "/" + pending.Snapshot.Id + ".json");
                if (File.Exists(versionPath))
                {
                    var existing = JsonSerializer.Deserialize<SaveBackupSnapshot>(File.ReadAllText(versionPath));
                    if (existing is null || existing.Id != pending.Snapshot.Id ||
                        existing.ProfileId != pending.Snapshot.ProfileId || existing.GameId != pending.Snapshot.GameId ||
                        !existing.Files.SequenceEqual(pending.Snapshot.Files))
                        throw new InvalidDataException("Backupversionen har en konflikt. Ingen kopier er overskrevet.");
                }
                else SaveBackupSettingsStore.WriteJson(versionPath, pending.Snapshot);
                // Completion deletes the queue record and prunes objects, so it must not
                // interleave with StageAsync.
                await _local.WaitAsync(ct);
                try
                {
                    SaveBackupSettingsStore.WriteJson(
                        Path.Combine(Root, "completed", Key(destination) + "-" + pending.Snapshot.Id + ".json"),
                        pending with { Destination = destination });
                    File.Delete(pendingPath);
                    // Runs after the record is deleted, so this snapshot's local objects go unless
                    // another queued record uses them.
                    CleanupObjects();
                    SaveBackupSettingsStore.WriteJson(State, new TransferState(destination, DateTimeOffset.UtcNow,
                        "Backupkopier er verificeret"));
                }
                finally { _local.Release(); }
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            // Keeps the last successful copy time while replacing the message. Invalid-data errors
            // show their own text; access and other IO errors get fixed messages. Exceptions of
            // other types, such as cancellation, propagate without updating status.
            SaveBackupStatus current = Status();
            SaveBackupSettingsStore.WriteJson(State, new TransferState(
                current.Destination ?? "", current.LastCopiedUtc,
                error is InvalidDataException ? error.Message :
                error is UnauthorizedAccessException
                    ? "Windows giver ikke adgang til backupmappen. Dine backups er gemt på pc’en. Kontrollér adgangen til mappen i Windows."
                    : "Backupmappen kan ikke nås lige nu. Dine backups er gemt på pc’en og kopieres automatisk, når forbindelsen er tilbage."));
        }
        finally { _transfer.Release(); }
    }

    private void CleanupObjects()
    {
        // Hashes still needed by any queued record; unreadable records throw here.
        var referenced = Directory.Exists(Queue)
            ? Directory.EnumerateFiles(Queue, "*.json").SelectMany(path =>
                JsonSerializer.Deserialize<Pending>(File.ReadAllText(path))!.Snapshot.Files)
                .Select(file => file.Hash).ToHashSet(StringComparer.Ordinal)
            : [];
        // Only hash-named files are deleted, so temporary copies are left alone.
        foreach (string path in Directory.EnumerateFiles(Objects))
            if (IsHash(Path.GetFileName(path)) && !referenced.Contains(Path.GetFileName(path)))
                File.Delete(path);
    }

    /// <summary>
    /// Returns the cache folder holding the newest snapshot for this profile and game across all
    /// machine folders, or null if none exists.
    /// </summary>
    public async Task<string?> DownloadLatestAsync(string profileId, string gameId, CancellationToken ct)
    {
        string? destination = new SaveBackupSettingsStore(_dataRoot).Load().Destination;
        if (destination is null) throw new InvalidOperationException("Vælg en backupmappe først.");
        // Unlike CopyPendingAsync, this waits for a running transfer to finish.
        await _transfer.WaitAsync(ct);
        try
        {
            var candidates = new List<(string Remote, SaveBackupSnapshot Snapshot)>();
            foreach (string folder in LegacyStores(destination))
            {
                // Only folders named like a machine identity are treated as stores.
                if (!Guid.TryParseExact(Path.GetFileName(folder), "N", out _)) continue;
                string snapshots = Child(folder, "snapshots/" + Key(profileId) + "/" + Key(gameId));
                if (!Directory.Exists(snapshots)) continue;
                foreach (string path in Directory.EnumerateFiles(snapshots, "*.json"))
                {
                    RejectLink(path);
                    var snapshot = JsonSerializer.Deserialize<SaveBackupSnapshot>(File.ReadAllText(path));
                    if (snapshot is not null && snapshot.ProfileId == profileId && snapshot.GameId == gameId
                        && IsHash(snapshot.Id)) candidates.Add((folder, snapshot));
                }
            }
            if (candidates.Count == 0) return null;
            // Newest by creation time; on a tie the first snapshot found wins.
            var selected = candidates.MaxBy(item => item.Snapshot.CreatedUtc);
            string cache = Path.Combine(Root, "downloaded", Key(profileId), Key(gameId), selected.Snapshot.Id);
            foreach (var file in selected.Snapshot.Files)
            {
                // Rejects a malformed hash or negative length before either is used in a path or
                // comparison.
                if (!IsHash(file.Hash) || file.Length < 0) throw new InvalidDataException("Ugyldig backupkopi.");
                // Stored relative paths go through Child, so a path like "../x" cannot escape the
                // cache folder.
                string target = Child(cache, file.Path);
                if (await VerifiedAsync(target, file, ct)) continue;
                string source = Child(selected.Remote, "objects/" + file.Hash);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                RejectLink(target + ".partial");
                await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous))
                await using (var output = new FileStream(target + ".partial", FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                    await input.CopyToAsync(output, ct);
                if (!await VerifiedAsync(target + ".partial", file, ct))
                    throw new InvalidDataException("Backupkopien er beskadiget.");
                File.Move(target + ".partial", target, true);
            }
            // Files already verified in the cache were skipped, so repeated downloads copy only
            // what is missing or changed.
            return cache;
        }
        finally { _transfer.Release(); }
    }
}
