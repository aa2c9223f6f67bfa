using System.Security.Cryptography;

namespace LorroVel;

/// <summary>
/// Records whose saves are in a game's save folders right now and swaps the live files under a
/// recovery journal (the legacy, non-player-data mode). A swap copies every live file it will touch
/// to <c>profile-workspaces/&lt;key&gt;/before</c>, writes the journal, removes the live files, lets
/// the new saves in and only then records the new owner. An interruption leaves the journal, and
/// RecoverAsync puts the copied files and the previous owner back.
/// </summary>
public sealed class ProfileSaveWorkspace
{
    private sealed record Entry(string Target, string? Copy, string? Sha256, long Bytes);
    private sealed record Journal(int FormatVersion, string GameId, string Kind, CartridgeProfile? BeforeOwner,
        CartridgeProfile AfterOwner, string? BeforeRevision, string? AfterRevision, Entry[] Items, string State);
    private sealed record OwnerRecord(string GameId, CartridgeProfile Profile);

    private readonly string _dataRoot;

    public ProfileSaveWorkspace(string dataRoot) => _dataRoot = dataRoot;

    /// <summary>
    /// The full, normalised form of a local save path. Relative paths, device namespaces, control
    /// characters and alternate data streams are refused, and so is a link anywhere on the path.
    /// </summary>
    public static string Validate(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.Any(char.IsControl) ||
            path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
            throw new InvalidDataException("Savestien skal være en fuld, almindelig sti.");
        var full = Path.GetFullPath(path);
        if (full[Path.GetPathRoot(full)!.Length..].Contains(':'))
            throw new InvalidDataException("Savestien må ikke pege på en ekstra datastrøm.");
        PlaythroughLibrary.CheckPath(full);
        return full;
    }

    private string Root(string gameId) => Path.Combine(_dataRoot, "profile-workspaces", GameSaveSettingsStore.Key(gameId));
    private string JournalPath(string gameId) => Path.Combine(Root(gameId), "journal.json");
    private string Parked(string gameId, string profileId) => Path.Combine(Root(gameId), "parked", GameSaveSettingsStore.Key(profileId));

    public CartridgeProfile? Owner(string gameId)
    {
        var owner = PlaythroughLibrary.Read<OwnerRecord>(Path.Combine(Root(gameId), "owner.json"));
        // The file name is a hash of the game id, so the stored id guards against a collision or a
        // file copied from another game.
        if (owner is not null && owner.GameId != gameId) throw new InvalidDataException("Saveejeren tilhører et andet spil.");
        return owner?.Profile;
    }

    public bool NeedsRecovery(string gameId) => File.Exists(JournalPath(gameId));

    public void Adopt(Game game, CartridgeProfile owner) =>
        SaveBackupSettingsStore.WriteJson(Path.Combine(Root(game.Id), "owner.json"), new OwnerRecord(game.Id, owner));

    /// <summary>
    /// Makes the game's save folders hold the given profile's saves before it plays. The previous
    /// owner's saves are first backed up through the callback and then parked here; saves the
    /// profile left parked earlier are put back. Without a recorded owner the current files are
    /// taken as the profile's own.
    /// </summary>
    public async Task PrepareAsync(Game game, CartridgeProfile profile, SaveDiscovery discovery,
        Func<CartridgeProfile, Task<SaveResult>> backupPreviousOwner, CancellationToken ct)
    {
        if (NeedsRecovery(game.Id)) throw new InvalidOperationException("Reparer det afbrudte profilskift under Gemte spil først.");
        var owner = Owner(game.Id);
        if (owner is null) { Adopt(game, profile); return; }
        if (owner.Id == profile.Id) return;
        if (discovery.Paths.Any(p => p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Spillets saves ligger i registreringsdatabasen og kan ikke skiftes mellem profiler.");
        var backup = await backupPreviousOwner(owner);
        if (!backup.Success) throw new IOException(backup.Status);
        var parked = Parked(game.Id, profile.Id);
        var incoming = PlaythroughLibrary.Read<Entry[]>(Path.Combine(parked, "manifest.json")) ?? [];
        var live = discovery.Paths.Where(File.Exists).Select(Validate);
        await SwapAsync(game, owner, profile, live.Concat(incoming.Select(p => p.Target)), "switch", null, null, ct, () =>
        {
            foreach (var entry in incoming.Where(p => p.Copy is not null))
                Place(PlaythroughLibrary.SafeChild(parked, entry.Copy!), entry);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Replaces the game's saves with a playthrough revision: every target and every discovered save
    /// file is journaled and cleared, then restore writes the revision's files. The applied revision
    /// and the owner are recorded only once restore has succeeded.
    /// </summary>
    public Task ReplaceAsync(Game game, CartridgeProfile profile, SaveDiscovery discovery, string[] targets,
        Func<Task> restore, CancellationToken ct, string? previousRevisionId, string revisionId)
    {
        if (NeedsRecovery(game.Id)) throw new InvalidOperationException("Reparer det afbrudte skift under Gemte spil først.");
        var live = discovery.Paths.Where(p => !p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase) && File.Exists(p));
        return SwapAsync(game, Owner(game.Id), profile, targets.Concat(live), "replace", previousRevisionId, revisionId, ct, restore);
    }

    public Task RecoverAsync(Game game, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var lease = Lease(game.Id);
        var journal = PlaythroughLibrary.Read<Journal>(JournalPath(game.Id));
        if (journal is not null) Rollback(journal);
        return Task.CompletedTask;
    }

    private async Task SwapAsync(Game game, CartridgeProfile? before, CartridgeProfile after, IEnumerable<string> paths,
        string kind, string? beforeRevision, string? afterRevision, CancellationToken ct, Func<Task> apply)
    {
        var targets = paths.Select(Validate).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (targets.Any(target => SaveBackupSettingsStore.Overlaps(target, _dataRoot)))
            throw new InvalidOperationException("Aktive saves skal ligge uden for Cartridges data.");
        using var lease = Lease(game.Id);
        var root = Root(game.Id);
        var copies = Path.Combine(root, "before");
        if (Directory.Exists(copies)) throw new IOException("En tidligere skiftekopi er bevaret og skal gennemgås.");
        var items = new List<Entry>();
        for (var i = 0; i < targets.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (!File.Exists(targets[i])) { items.Add(new(targets[i], null, null, 0)); continue; }
            var copy = "before/" + i + ".bin";
            Directory.CreateDirectory(copies);
            items.Add(Copy(targets[i], PlaythroughLibrary.SafeChild(root, copy), copy));
        }
        var journal = new Journal(1, game.Id, kind, before, after, beforeRevision, afterRevision, [.. items], "prepared");
        SaveBackupSettingsStore.WriteJson(JournalPath(game.Id), journal);
        try
        {
            // A file the game rewrote after it was copied is kept, and the swap stops before any
            // live file is touched.
            if (items.Any(item => item.Copy is not null && Hash(item.Target) != item.Sha256))
                throw new IOException("Spillets saves ændres stadig. Luk spillet og prøv igen.");
            journal = journal with { State = "replacing" };
            SaveBackupSettingsStore.WriteJson(JournalPath(game.Id), journal);
            foreach (var item in items.Where(p => p.Copy is not null)) File.Delete(item.Target);
            await apply();
        }
        catch
        {
            // The previous files and owner go back at once; if even that fails, the journal stays for
            // RecoverAsync and NeedsRecovery blocks further swaps.
            try { Rollback(journal); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { }
            throw;
        }
        Adopt(game, after);
        if (kind == "replace") new PlaythroughLibrary(_dataRoot).Applied(game.Id, afterRevision);
        if (kind == "switch")
        {
            // The previous owner's files stay here, parked under that profile, until it plays again.
            var parked = Parked(game.Id, before!.Id);
            if (Directory.Exists(parked)) Directory.Delete(parked, true);
            Directory.CreateDirectory(Path.GetDirectoryName(parked)!);
            if (Directory.Exists(copies)) Directory.Move(copies, parked);
            else Directory.CreateDirectory(parked);
            SaveBackupSettingsStore.WriteJson(Path.Combine(parked, "manifest.json"), items.Where(p => p.Copy is not null)
                .Select(p => p with { Copy = p.Copy!["before/".Length..] }).ToArray());
            var taken = Parked(game.Id, after.Id);
            if (Directory.Exists(taken)) Directory.Delete(taken, true);
        }
        else if (Directory.Exists(copies)) Directory.Delete(copies, true);
        File.Delete(JournalPath(game.Id));
    }

    private void Rollback(Journal journal)
    {
        var root = Root(journal.GameId);
        if (journal.State == "replacing")
            foreach (var item in journal.Items)
            {
                var target = Validate(item.Target);
                if (File.Exists(target)) File.Delete(target);
                if (item.Copy is not null) Place(PlaythroughLibrary.SafeChild(root, item.Copy), item);
            }
        var owner = Path.Combine(root, "owner.json");
        if (journal.BeforeOwner is null) { if (File.Exists(owner)) File.Delete(owner); }
        else SaveBackupSettingsStore.WriteJson(owner, new OwnerRecord(journal.GameId, journal.BeforeOwner));
        if (journal.Kind == "replace") new PlaythroughLibrary(_dataRoot).Applied(journal.GameId, journal.BeforeRevision);
        var copies = Path.Combine(root, "before");
        if (Directory.Exists(copies)) Directory.Delete(copies, true);
        File.Delete(JournalPath(journal.GameId));
    }

    /// <summary>Copies a kept file back to its place and checks the bytes that arrived.</summary>
    private static void Place(string source, Entry entry)
    {
        var target = Validate(entry.Target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, false);
        if (new FileInfo(target).Length != entry.Bytes || Hash(target) != entry.Sha256)
            throw new IOException("De gendannede saves kunne ikke verificeres. Kopierne er bevaret.");
    }

    private static Entry Copy(string source, string target, string relative)
    {
        File.Copy(source, target, false);
        var hash = Hash(target);
        if (Hash(source) != hash) throw new IOException("Spillets saves ændres stadig. Luk spillet og prøv igen.");
        return new(source, relative, hash, new FileInfo(target).Length);
    }

    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>One swap or recovery per game at a time, across processes.</summary>
    private FileStream Lease(string gameId)
    {
        var root = Root(gameId);
        Directory.CreateDirectory(root);
        PlaythroughLibrary.CheckPath(root);
        return new FileStream(Path.Combine(root, "write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
}
