/*
 * Keeps versioned snapshots of game save files under a data root, each revision stored as a folder
 * holding a revision.json manifest and copied files checked by SHA-256. Every path goes through
 * SafeChild and CheckPath, which reject traversal segments and reparse points on any ancestor.
 * AddAsync copies a local archive into a new revision folder, and SynchronizeAsync, when a shared
 * destination is configured, replicates revisions both ways, renames playthrough folders to the
 * current head's name and publishes views. Heads follows parent links to find revisions that no
 * other revision names as a parent. Two semaphores order the work: _sync admits one
 * synchronization at a time, and _localChanges keeps local adds and local folder renames apart.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LorroVel;

/// <summary>Genstartbar, verifikationskontrolleret spiltilstand for en valgt gennemspilning.</summary>
public sealed class PlaythroughLibrary
{
    /// <summary>
    /// Not readonly but only assigned in the constructor; it is the base for Root, StateRoot and
    /// the settings and profile stores.
    /// </summary>
    private string _dataRoot;
    /// <summary>
    /// May stay null; DeviceName then falls back to the machine name each time it is read.
    /// </summary>
    private string _deviceName;
    /// <summary>
    /// SynchronizeAsync holds _sync and then takes _localChanges inside RenameLocalAsync, while
    /// AddAsync takes only _localChanges, so the two are never acquired in the opposite order.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1), _localChanges = new(1, 1);

    public PlaythroughLibrary(string dataRoot, string? deviceName = null) =>
        (_dataRoot, _deviceName) = (dataRoot, deviceName);

    /// <summary>
    /// Root holds the revision trees; StateRoot keeps per-device bookkeeping such as the selected
    /// run, the applied revision, the device id and the last sync status.
    /// </summary>
    public string Root => Path.Combine(_dataRoot, "Saved Games");
    private string StateRoot => Path.Combine(_dataRoot, "playthrough-state");
    public string DeviceName => _deviceName ?? Environment.MachineName;

    /// <summary>
    /// Created on first read as a random 32-character GUID and read back from disk on every later
    /// read, so the id survives restarts as long as device.json stays in place.
    /// </summary>
    public string DeviceId
    {
        get
        {
            var stable = Path.Combine(StateRoot, "device.json");
            if (!File.Exists(stable))
                SaveBackupSettingsStore.WriteJson(stable,
                    Guid.NewGuid().ToString("N"));
            return Read<string>(stable)!;
        }
    }

    /// <summary>
    /// A missing file gives default (null for reference types) instead of throwing, and callers
    /// treat that as "nothing recorded"; malformed JSON still throws JsonException.
    /// </summary>
    public static T? Read<T>(string path) =>
        !File.Exists(path) ? default
        : JsonSerializer.Deserialize<T>(File.ReadAllText(path));

    /// <summary>
    /// Turns a display name into a folder name that Windows accepts. For example "Save: 1?" becomes
    /// "Save_ 1_", because ':' and '?' are reserved and replaced.
    /// </summary>
    public static string Slug(string name)
    {
        const string reserved = "<>:\"/\\|?*";
        var slug = new string(name.Normalize().Select(c =>
            char.IsControl(c) || reserved.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // The cap is 65 characters; whitespace exposed by the cut is trimmed again.
        if (slug.Length > 65) slug = slug[..65].TrimEnd();
        // An empty result or one made only of dots falls back to a fixed default folder name.
        if (slug.Length == 0 || slug is "." or ("..")) slug = "Gemte spil";
        // Device names are matched on the part before the first dot and ignoring case, so
        // "Com3.save" becomes "_Com3.save" and "nul" becomes "_nul".
        return new[] { "CON", "PRN", "AUX", "NUL" }.Concat(Enumerable.Range(1, 9)
            .SelectMany(i => new[] { "COM" + i, "LPT" + i }))
            .Contains(slug.Split('.')[0], StringComparer.OrdinalIgnoreCase)
        ? "_" + slug : slug;
    }

    /// <summary>
    /// The 60-character limit applies to the trimmed value, while control characters are rejected
    /// anywhere, including in leading or trailing whitespace.
    /// </summary>
    public static void ValidateName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Length > 60 ||
            value.Any(char.IsControl))
            throw new ArgumentException("Skriv et navn på 1–60 tegn.");
    }

    /// <summary>
    /// Resolves a relative path under root and returns the full path only when it cannot escape
    /// root.
    /// </summary>
    public static string SafeChild(string root, string relative)
    {
        // The first, purely textual pass rejects rooted paths, drive or stream colons, and any
        // empty, "." or ".." segment, so "a//b" and "a/../b" both fail before touching the disk.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.Contains(':') || relative.Split('/', '\\').Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("Ugyldig sti i gemte spil.");
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The second pass compares resolved paths, case-insensitively, against root plus a
        // separator, so a relative path that resolves to root itself or to a sibling with the same
        // prefix is refused.
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+
                             Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ugyldig sti i gemte spil.");
        // Finally no existing ancestor may be a link.
        CheckPath(full);
        return full;
    }

    /// <summary>
    /// Walks from the full path up to the filesystem root. Ancestors that do not exist yet are
    /// skipped, so the check can run before a folder or file is created.
    /// </summary>
    public static void CheckPath(string path)
    {
        for (string? current = Path.GetFullPath(path); current != null;
             current = Path.GetDirectoryName(current))
        {
            if ((Directory.Exists(current) || File.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Gemte spil må ikke læses eller skrives gennem filsystemlinks.");
        }
    }

    /// <summary>
    /// Only acts on Windows. It sets or clears just the Hidden flag and keeps every other
    /// attribute.
    /// </summary>
    internal static void Hidden(string path, bool hidden = true)
    {
        if (!OperatingSystem.IsWindows()) return;
        CheckPath(path);
        var attributes = File.GetAttributes(path);
        File.SetAttributes(path, hidden
            ? attributes | FileAttributes.Hidden
            : attributes & ~FileAttributes.Hidden);
    }

    /// <summary>
    /// Yields 64 uppercase hex characters; callers compare hashes with plain string equality, so
    /// stored hashes match only in this form.
    /// </summary>
    public static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        CheckPath(path);
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 81920, FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
    }

    /// <summary>
    /// Compares the progress lists without regard to order, sorting both by path with ordinal
    /// comparison; a duplicated entry on one side makes the sequences differ.
    /// </summary>
    public static bool SameProgress(PlaythroughRevision a, ProgressFile[] b) =>
        a.Progress.Select(f => (f.Path, f.Hash, f.Length)).OrderBy(f => f.Path,
            StringComparer.Ordinal).SequenceEqual(b.Select(f => (f.Path, f.Hash, f.Length))
            .OrderBy(f => f.Path, StringComparer.Ordinal));

    /// <summary>
    /// Expects root/profile/game/run/{Versions or .versions}/revision, where each revision folder
    /// holds revision.json. Folders without a manifest are skipped, but one oversized or invalid
    /// manifest throws and ends the whole scan.
    /// </summary>
    public IReadOnlyList<(PlaythroughRevision Revision, string Folder)> Scan(
        string? root = null)
    {
        root ??= Root;
        // A root that does not exist yet is an empty library rather than an error.
        if (!Directory.Exists(root)) return Array.Empty<(PlaythroughRevision, string)>();
        CheckPath(root);
        var result = new List<(PlaythroughRevision Revision, string Folder)>();
        foreach (var profile in Directory.EnumerateDirectories(root))
        foreach (var game in Directories(profile))
        foreach (var run in Directories(game))
        foreach (var parent in Directories(SafeChild(run, "Versions"))
            .Concat(Directories(SafeChild(run, ".versions"))))
        {
            var manifest = SafeChild(parent, "revision.json");
            if (!File.Exists(manifest)) continue;
            // The size limit is checked before deserializing, so a huge manifest is never read
            // into memory.
            if (new FileInfo(manifest).Length > 8_000_000)
                throw new InvalidDataException("Saveoversigten er for stor.");
            var revision = Read<PlaythroughRevision>(manifest) ??
                throw new InvalidDataException("Gemte spil kunne ikke læses.");
            Validate(revision);
            result.Add((revision, parent));
        }
        // The same revision id may appear in several folders only if the manifests serialize to
        // identical JSON; any difference throws and no folder is changed.
        foreach (var duplicate in result.GroupBy(x => x.Revision.Id))
            if (duplicate.Select(x => JsonSerializer.Serialize(x.Revision)).Distinct().Count() != 1)
                throw new InvalidDataException(
                    "To forskellige saveversioner har samme identitet. Begge er bevaret.");
        // After that check, keeps the first folder found for each id.
        return result.DistinctBy(x => x.Revision.Id).ToArray();
    }

    /// <summary>
    /// A missing folder yields nothing, so a run without Versions or .versions simply contributes
    /// no revisions.
    /// </summary>
    private static IEnumerable<string> Directories(string path)
    {
        CheckPath(path);
        return Directory.Exists(path) ? Directory.GetDirectories(path)
            : Array.Empty<string>();
    }

    /// <summary>
    /// Checks a manifest's shape before any path from it is used; it throws InvalidDataException
    /// for every rule it enforces.
    /// </summary>
    private static void Validate(PlaythroughRevision r)
    {
        // Ids must be GUIDs in 32-digit "N" form, names are limited in length, and a revision may
        // not name itself or list more than 1000 parents.
        if (r.Format != 1 || !Guid.TryParseExact(r.Id, "N", out _) ||
            !Guid.TryParseExact(r.PlaythroughId, "N", out _) ||
            string.IsNullOrWhiteSpace(r.ProfileId) || r.ProfileId.Length > 128 ||
            string.IsNullOrWhiteSpace(r.GameKey) || r.GameKey.Length > 512 ||
            string.IsNullOrWhiteSpace(r.ProfileName) || r.ProfileName.Length > 60 ||
            string.IsNullOrWhiteSpace(r.GameName) || r.GameName.Length > 512 ||
            string.IsNullOrWhiteSpace(r.DeviceName) || r.DeviceName.Length > 128 ||
            r.Parents == null || r.Progress == null || r.Files == null ||
            r.Parents.Contains(r.Id) || r.Parents.Length > 1000 ||
            r.Parents.Any(p => !Guid.TryParseExact(p, "N", out _)) ||
            r.Progress.Length > 100000 || r.Files.Length > 100000)
            throw new InvalidDataException("Saveversionen har et ukendt eller ugyldigt format.");
        ValidateName(r.Name);
        // A group profile must carry a player list whose derived identity equals ProfileId, and an
        // ArgumentException while deriving it is reported the same way; a personal profile must
        // have no player list.
        if (PlayerGroups.IsGroup(r.ProfileId))
        {
            try
            {
                if (r.Players == null || PlayerGroups.Identity(r.Players).Id != r.ProfileId)
                    throw new InvalidDataException("Saveversionens spillergruppe er ugyldig.");
            }
            catch (ArgumentException error)
            {
                throw new InvalidDataException("Saveversionens spillergruppe er ugyldig.", error);
            }
        }
        else if (r.Players != null)
            throw new InvalidDataException("En personlig gennemspilning kan ikke have en spillergruppe.");
        // Paths must be unique ignoring case within each list, and any progress entry requires
        // both ManifestGame and BackupId.
        if (r.Progress.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                r.Progress.Length ||
            r.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                r.Files.Length ||
            (r.Progress.Length != 0 && (string.IsNullOrWhiteSpace(r.ManifestGame) ||
             string.IsNullOrWhiteSpace(r.BackupId))))
            throw new InvalidDataException("Saveversionens filoversigt er ugyldig.");
        // Progress entries are converted to ArchiveFile so one loop applies the same hash, length
        // and relative-path rules to both lists.
        foreach (var file in r.Files.Concat(r.Progress.Select(f =>
                     new ArchiveFile(f.Path, f.Hash, f.Length))))
        {
            if (file.Length < 0 || file.Hash == null || file.Hash.Length != 64 ||
                !file.Hash.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(file.Path) ||
                Path.IsPathRooted(file.Path) || file.Path.Contains(':') ||
                file.Path.Split('/', '\\').Any(p => p is "" or "." or ".."))
                throw new InvalidDataException("Ugyldig savekontrolsum.");
        }
    }

    /// <summary>Returnerer de nyeste revisioner blandt parallelle enheders historikker.</summary>
    public static PlaythroughRevision[] Heads(IEnumerable<PlaythroughRevision> revisions)
    {
        // ToDictionary throws when two revisions share an id, so callers pass a set already made
        // unique by id, as Scan does.
        var all = revisions.ToArray();
        var byId = all.ToDictionary(r => r.Id);
        var validated = new HashSet<string>();
        var visiting = new HashSet<string>();
        // Depth-first walk: visiting holds the current path to detect cycles, and validated keeps
        // finished revisions from being walked again.
        void Check(PlaythroughRevision r)
        {
            if (validated.Contains(r.Id)) return;
            if (!visiting.Add(r.Id))
                throw new InvalidDataException("Savehistorikken indeholder en cirkel.");
            foreach (var parentId in r.Parents)
            {
                // Every parent must be present and belong to the same profile, game and
                // playthrough; a missing parent is treated as history not yet fully synchronized.
                if (!byId.TryGetValue(parentId, out var parent) ||
                    parent.ProfileId != r.ProfileId || parent.GameKey != r.GameKey ||
                    parent.PlaythroughId != r.PlaythroughId)
                    throw new InvalidDataException(
                        "Savehistorikken er ikke hentet færdig. Prøv at synkronisere igen.");
                Check(parent);
            }
            visiting.Remove(r.Id);
            validated.Add(r.Id);
        }
        foreach (var revision in all) Check(revision);
        // A head is any revision not named as a parent. If B and C both list A as parent, the
        // heads are B and C, and a single chain has one head.
        var parents = all.SelectMany(r => r.Parents).ToHashSet(StringComparer.Ordinal);
        // Ordered by device name and then id, so heads[0] is the same revision no matter the input
        // order.
        return all.Where(r => !parents.Contains(r.Id)).OrderBy(r => r.DeviceName)
            .ThenBy(r => r.Id).ToArray();
    }

    /// <summary>
    /// The selection is stored per profile and game, keyed on profile + ":" + game, and holds a run
    /// id.
    /// </summary>
    public string? Selected(string profile, string game) =>
        Read<string>(StatePath(profile, game, "selected"));

    public void Select(string profile, string game, string run) =>
        SaveBackupSettingsStore.WriteJson(StatePath(profile, game, "selected"), run);

    /// <summary>
    /// The applied revision is keyed by game only, and writing null records that no revision is
    /// applied.
    /// </summary>
    public string? Applied(string game) => Read<string>(Path.Combine(StateRoot,
        GameSaveSettingsStore.Key(game) + "-applied.json"));

    public void Applied(string game, string? revision) => SaveBackupSettingsStore.WriteJson(
        Path.Combine(StateRoot, GameSaveSettingsStore.Key(game) + "-applied.json"), revision);

    private string StatePath(string profile, string game, string kind) => Path.Combine(
        StateRoot, GameSaveSettingsStore.Key(profile + ":" + game) + "-" + kind + ".json");

    /// <summary>
    /// Renames each playthrough's run folder to the slug of its heads' common name; groups whose
    /// heads disagree on the name are left alone.
    /// </summary>
    internal void RenameCurrentFolders(string root)
    {
        foreach (var group in Scan(root).GroupBy(
            x => (x.Revision.ProfileId, x.Revision.GameKey, x.Revision.PlaythroughId)))
        {
            var heads = Heads(group.Select(x => x.Revision));
            if (heads.Select(h => h.Name).Distinct(StringComparer.Ordinal).Count() != 1) continue;
            // The revision folder sits inside Versions or .versions inside the run folder, hence
            // two levels up; the run's parent is the game folder.
            var run = Path.GetDirectoryName(Path.GetDirectoryName(group.First().Folder))!;
            var parent = Path.GetDirectoryName(run)!;
            var id = heads[0].PlaythroughId;
            // A hidden intent file journals each rename, so one interrupted midway is finished on
            // the next pass.
            var intent = SafeChild(parent, ".rename-" + id + ".json");
            // Finish is idempotent: it moves the source only while it still exists, then confirms
            // the target by its .cartridge.json id before deleting the intent.
            void Finish(FolderRename rename)
            {
                if (rename.Id != id) throw new InvalidDataException("Ugyldig mappeomdøbning.");
                var intended = SafeChild(parent, rename.Source);
                var desired = SafeChild(parent, rename.Target);
                // Source and target must be direct children of the game folder, which keeps a
                // tampered intent from moving folders elsewhere.
                if (Path.GetDirectoryName(intended) != parent ||
                    Path.GetDirectoryName(desired) != parent)
                    throw new InvalidDataException("Ugyldig mappeomdøbning.");
                // The move happens only when the source really belongs to this playthrough and the
                // target is free; otherwise both folders are kept.
                if (Directory.Exists(intended))
                {
                    if (Read<Identity>(SafeChild(intended,".cartridge.json"))?.Id != id ||
                        Directory.Exists(desired))
                        throw new IOException("Mappen kunne ikke omdøbes. Begge mapper er bevaret.");
                    Directory.Move(intended, desired);
                }
                // Also reached when the move already happened before an interruption; the target's
                // identity file is the proof.
                if (Read<Identity>(SafeChild(desired,".cartridge.json"))?.Id != id)
                    throw new IOException("Omdøbningen kunne ikke bekræftes.");
                // run is updated so the comparison below sees the folder's current name.
                File.Delete(intent); run = desired;
            }
            var pending = Read<FolderRename>(intent);
            // A pending intent is finished before a new rename is planned.
            if (pending != null) Finish(pending);
            var desiredName = Slug(heads[0].Name);
            if (!Path.GetFileName(run).Equals(desiredName, StringComparison.Ordinal))
            {
                var exact = SafeChild(parent, desiredName);
                // A rename that changes only letter case, such as "my game" to "My Game", passes
                // through a temporary ".renaming-" folder first, since source and target name the
                // same folder when the filesystem ignores case.
                if (exact.Equals(run, StringComparison.OrdinalIgnoreCase))
                {
                    var intermediate = new FolderRename(id,Path.GetFileName(run),".renaming-"+id);
                    SaveBackupSettingsStore.WriteJson(intent, intermediate);
                    Hidden(intent); Finish(intermediate);
                }
                // If another entry still holds the slug, the first eight characters of the key
                // derived from the playthrough id are appended in brackets.
                if (Directory.Exists(exact) || File.Exists(exact))
                    desiredName += " [" + GameSaveSettingsStore.Key(id)[..8] + "]";
                // Skipped when the intermediate step or an earlier pass already produced the
                // wanted name.
                if (Path.GetFileName(run) != desiredName)
                {
                    var rename = new FolderRename(id, Path.GetFileName(run), desiredName);
                    SaveBackupSettingsStore.WriteJson(intent, rename);
                    Hidden(intent); Finish(rename);
                }
            }
        }
    }

    /// <summary>
    /// Finds a child folder by the id in its .cartridge.json rather than by its name, so renamed
    /// folders are still found; otherwise creates one named after the slug.
    /// </summary>
    private static string NamedFolder(string parent, string name, string id)
    {
        CheckPath(parent);
        Directory.CreateDirectory(parent);
        foreach (var folder in Directory.GetDirectories(parent))
        {
            CheckPath(folder);
            if (Read<Identity>(SafeChild(folder, ".cartridge.json"))?.Id == id) return folder;
        }
        var result = SafeChild(parent, Slug(name));
        // A taken slug gets the same bracketed key suffix that RenameCurrentFolders uses.
        if (Directory.Exists(result))
            result = SafeChild(parent, Slug(name) + " [" + GameSaveSettingsStore.Key(id)[..8] + "]");
        Directory.CreateDirectory(result);
        var identity = SafeChild(result, ".cartridge.json");
        var existing = Read<Identity>(identity);
        if (existing != null && existing.Id != id)
            throw new IOException("Mappen til gemte spil har en navnekonflikt.");
        // The exclusive open writes the identity only into an empty file and otherwise requires
        // the stored id to match, so a folder already owned by another id is never claimed.
        using (var file = new FileStream(identity, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None))
        {
            if (file.Length == 0) JsonSerializer.Serialize(file, new Identity(id));
            else if (JsonSerializer.Deserialize<Identity>(file)?.Id != id)
                throw new IOException("Mappen tilhører en anden spiller.");
        }
        Hidden(identity);
        return result;
    }

    /// <summary>
    /// Builds profile, game and run folders, each matched by identity, then a hidden .versions
    /// folder, then one folder per revision.
    /// </summary>
    private static string RevisionFolder(string root, PlaythroughRevision r)
    {
        var versions = SafeChild(NamedFolder(NamedFolder(NamedFolder(root, r.ProfileName,
            r.ProfileId), r.GameName, r.GameKey), r.Name, r.PlaythroughId), ".versions");
        Directory.CreateDirectory(versions);
        Hidden(versions);
        // The time uses hyphens because SafeChild rejects colons; the revision id in the identity
        // file, not this name, decides which folder is reused.
        return NamedFolder(versions,
            r.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH-mm-ss") + " · " +
            Slug(r.DeviceName), r.Id);
    }

    /// <summary>
    /// When the archive lies inside Root, only its revision id is read before taking the lock.
    /// </summary>
    public async Task<(PlaythroughRevision Revision, string Folder)> AddAsync(
        PlaythroughRevision revision, string? archive, CancellationToken ct)
    {
        var sourceId = archive != null && Path.GetFullPath(archive)
            .StartsWith(Path.GetFullPath(Root)+Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)
            ? Read<PlaythroughRevision>(Path.Combine(
                Path.GetDirectoryName(archive)!, "revision.json"))?.Id : null;
        await _localChanges.WaitAsync(ct);
        try
        {
            // Under the lock the revision is found again by Scan, because a rename may have moved
            // its folder; Single throws when no scanned revision has that id.
            if (sourceId != null)
                archive = Path.Combine(Scan().Single(x => x.Revision.Id == sourceId).Folder,
                    "Ludusavi");
            return await AddCoreAsync(revision, archive, ct);
        }
        finally { _localChanges.Release(); }
    }

    /// <summary>
    /// Callers go through AddAsync, which holds _localChanges while this runs.
    /// </summary>
    private async Task<(PlaythroughRevision Revision, string Folder)> AddCoreAsync(
        PlaythroughRevision revision, string? archive, CancellationToken ct)
    {
        Validate(revision);
        // A revision that records progress is refused without its source folder, before anything
        // is created.
        if (revision.Progress.Length != 0 &&
            (archive == null || !Directory.Exists(archive)))
            throw new IOException(
                "Savekilden er flyttet eller mangler. Ingen fremskridt er ændret.");
        var folder = RevisionFolder(Root, revision);
        Directory.CreateDirectory(folder);
        var files = new List<ArchiveFile>();
        if (archive != null && Directory.Exists(archive))
            foreach (var path in Files(archive))
            {
                // Stored paths use forward slashes whatever the host separator is.
                var relative = Path.GetRelativePath(archive, path).Replace('\\', '/');
                var info = new ArchiveFile(relative, await HashAsync(path, ct),
                    new FileInfo(path).Length);
                await CopyFileAsync(path, SafeChild(folder, "Ludusavi/" + relative),
                    info, ct);
                files.Add(info);
            }
        // Files lists what was actually copied and verified, replacing whatever the caller
        // supplied.
        revision = revision with { Files = files.ToArray() };
        // The manifest is written after all copies, so Scan sees the revision only once its files
        // are in place.
        SaveBackupSettingsStore.WriteJson(SafeChild(folder, "revision.json"), revision);
        return (revision, folder);
    }

    /// <summary>
    /// Lazy and depth-first: files in a folder come before its subfolders, and each entry is
    /// checked for links only as it is enumerated.
    /// </summary>
    internal static IEnumerable<string> Files(string root)
    {
        CheckPath(root);
        foreach (var path in Directory.GetFiles(root))
        {
            CheckPath(path);
            yield return path;
        }
        foreach (var child in Directory.GetDirectories(root))
            foreach (var path in Files(child)) yield return path;
    }

    /// <summary>
    /// Copies one file only when its length and hash match the expected ArchiveFile, and never
    /// overwrites an existing target.
    /// </summary>
    private static async Task CopyFileAsync(string source, string target,
        ArchiveFile file, CancellationToken ct)
    {
        CheckPath(source); CheckPath(target);
        // An existing target counts as done if it matches and as damage if it does not.
        if (File.Exists(target))
        {
            var same = new FileInfo(target).Length == file.Length &&
                await HashAsync(target, ct) == file.Hash;
            if (!same) throw new InvalidDataException(
                "En savekopi er beskadiget. Den bliver ikke overskrevet.");
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A unique .partial name keeps concurrent writers apart and hides the half-written copy
        // from the final path.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.Read, 81920, FileOptions.Asynchronous))
            await using (var output = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                await input.CopyToAsync(output, ct); await output.FlushAsync(ct);
            }
            var same = new FileInfo(temporary).Length == file.Length &&
                await HashAsync(temporary, ct) == file.Hash;
            if (!same) throw new InvalidDataException(
                "Savekopien kunne ikke verificeres.");
            // File.Move does not overwrite; if the target appeared meanwhile, the copy counts as
            // successful when that target's hash matches.
            try { File.Move(temporary, target); }
            catch (IOException) when (File.Exists(target))
            {
                if (await HashAsync(target, ct) != file.Hash) throw;
            }
        }
        finally
        {
            // Removes the temporary file after both success and failure.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Checks only the files listed in Files; extra files in the folder are ignored.
    /// </summary>
    public async Task VerifyAsync(PlaythroughRevision r, string folder, CancellationToken ct)
    {
        Validate(r);
        foreach (var file in r.Files)
        {
            var path = SafeChild(folder, "Ludusavi/" + file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Length ||
                await HashAsync(path, ct) != file.Hash)
                throw new InvalidDataException("Savekopien kunne ikke verificeres. Dine nuværende fremskridt er bevaret.");
        }
    }

    private async Task ReplicateAsync(string targetRoot, PlaythroughRevision r,
        string source, CancellationToken ct)
    {
        // RevisionFolder creates the profile, game and run chain under the target root if it is
        // missing.
        var target = RevisionFolder(targetRoot, r); var manifest = SafeChild(target, "revision.json");
        // An existing manifest means the revision is already there; it must serialize exactly like
        // the incoming one or a conflict is raised.
        if (File.Exists(manifest))
        {
            if (JsonSerializer.Serialize(Read<PlaythroughRevision>(manifest)) !=
                JsonSerializer.Serialize(r))
                throw new InvalidDataException("Saveversionen har en konflikt i filerne.");
            return;
        }
        // The source is verified before copying so a damaged copy is not spread to the other side.
        await VerifyAsync(r, source, ct);
        foreach (var file in r.Files)
            await CopyFileAsync(SafeChild(source, "Ludusavi/" + file.Path),
                SafeChild(target, "Ludusavi/" + file.Path), file, ct);
        Directory.CreateDirectory(target);
        // The manifest is written last, through a temporary file flushed to disk, so a manifest in
        // the target means every file was copied.
        var temporary = manifest + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var file = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(file, r);
                file.Flush(true);
            }
            // Same race handling as CopyFileAsync: a manifest written meanwhile with equal content
            // is accepted.
            try { File.Move(temporary, manifest); }
            catch (IOException) when (File.Exists(manifest))
            {
                if (JsonSerializer.Serialize(Read<PlaythroughRevision>(manifest)) !=
                    JsonSerializer.Serialize(r)) throw;
            }
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public SaveBackupStatus Status
    {
        get
        {
            // A saved status is shown only while it refers to the destination configured now;
            // otherwise a fresh status with code 0 and no copy time is built.
            var destination = new SaveBackupSettingsStore(_dataRoot).Load().Destination;
            return Read<SaveBackupStatus>(Path.Combine(StateRoot, "sync.json")) is
                { } status && status.Destination == destination ? status : new SaveBackupStatus(
                    destination, 0, null, destination == null ?
                        "Fremskridt gemmes på denne pc." :
                        "Den fælles placering bliver kontrolleret i baggrunden.");
        }
    }

    public async Task SynchronizeAsync(CancellationToken ct)
    {
        // One synchronization at a time; a second caller waits here.
        await _sync.WaitAsync(ct);
        string? destination;
        // A settings file that cannot be read must not keep the sync slot taken.
        try { destination = new SaveBackupSettingsStore(_dataRoot).Load().Destination; }
        catch { _sync.Release(); throw; }
        try
        {
            if (destination == null)
            {
                await RenameLocalAsync(ct);
                await CurrentSaveView.PublishAsync(this, Root, ct);
                return;
            }
            CheckPath(destination);
            Directory.CreateDirectory(destination);
            // The lock file in the shared folder is opened exclusively for the whole sync, so a
            // concurrent sync against the same destination fails with an IOException and is
            // recorded as offline.
            using var writer = new FileStream(SafeChild(destination, ".cartridge-sync.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            Hidden(Path.Combine(destination, ".cartridge-sync.lock"));
            // Both scans are taken before copying, so pushing local revisions does not add to the
            // list pulled back.
            var localBefore = Scan();
            var remote = Scan(destination);
            // Local revisions are pushed first and remote ones pulled second; ReplicateAsync
            // returns early for revisions already present on the other side.
            foreach (var r in localBefore)
                await ReplicateAsync(destination, r.Revision, r.Folder, ct);
            foreach (var r in remote)
                await ReplicateAsync(Root, r.Revision, r.Folder, ct);
            await RenameLocalAsync(ct);
            RenameCurrentFolders(destination);
            await CurrentSaveView.PublishAsync(this, Root, ct);
            await CurrentSaveView.PublishAsync(this, destination, ct);
            // The old layout is archived only once the local library holds at least one revision
            // with progress.
            if (Scan().Any(x => x.Revision.Progress.Length != 0))
                new SaveBackupTransfer(_dataRoot).ArchiveOldLayout(destination);
            var profileStore = new CartridgeProfileStore(Path.Combine(_dataRoot, "profiles.sqlite"));
            var synced = Scan().Select(x => x.Revision).ToArray();
            foreach (var r in synced.Where(r => r.Players != null).DistinctBy(r => r.ProfileId))
                new PlayerGroups(_dataRoot).Register(r.Players);
            // Imports every player of a group, or one profile built from the revision's ProfileId
            // and ProfileName, once per id.
            foreach (var profile in synced.SelectMany(r => r.Players ??
                new[] { new CartridgeProfile(r.ProfileId, r.ProfileName) })
                .DistinctBy(p => p.Id))
                profileStore.Import(profile);
            // Success is recorded with code 0 and the current time.
            SaveBackupSettingsStore.WriteJson(Path.Combine(StateRoot, "sync.json"),
                new SaveBackupStatus(destination, 0, DateTimeOffset.UtcNow,
                    "Dine fremskridt er klar på den fælles placering."));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or
                                      UnauthorizedAccessException or JsonException or
                                      ArgumentException)
        {
            // Listed failures are recorded with code 1 while keeping the previous copy time;
            // content errors and access or connection errors get different messages. Other
            // exceptions, such as cancellation, propagate.
            SaveBackupSettingsStore.WriteJson(Path.Combine(StateRoot, "sync.json"),
                new SaveBackupStatus(destination, 1, Status.LastCopiedUtc,
                    error is InvalidDataException or JsonException or ArgumentException ?
                    "En kopi af dine gemte spil kunne ikke læses. De lokale fremskridt er bevaret; kontrollér den fælles mappe." :
                    "Du kan spille offline. Dine fremskridt deles, når forbindelsen er tilbage."));
        }
        finally { _sync.Release(); }
    }

    /// <summary>
    /// Holds _localChanges so local renames never move a folder while AddAsync is copying into it.
    /// </summary>
    private async Task RenameLocalAsync(CancellationToken ct)
    {
        await _localChanges.WaitAsync(ct);
        try { RenameCurrentFolders(Root); }
        finally { _localChanges.Release(); }
    }

    /// <summary>
    /// Identity is the content of each .cartridge.json; FolderRename is the journaled rename read
    /// back from the intent file.
    /// </summary>
    private sealed record Identity(string Id);
    private sealed record FolderRename(string Id, string Source, string Target);
}
