/*
 * Routes each game's save backups through clients built by createClient for a given folder, giving
 * every profile its own archive folder under profile-saves, named by Key of the profile and game
 * ids. The active profile is an async-local override set by ForProfile, falling back to the
 * activeProfile delegate and then SaveProfile.ForSaves. One semaphore serializes the calls into
 * those clients and the pointer-file writes. Versions from the profile archive, the shared legacy
 * saves folder and downloaded copies are exposed under tokens, which Decode maps back to a folder
 * and native id after checking them against the current profile.
 */
using System.Text;
using System.Text.Json;

namespace LorroVel;

public sealed class ProfiledCartridgeSaves : ICartridgeSaves,
    ICartridgeSaveConfiguration, ICartridgeSaveDiscovery, ICartridgeSaveProfiles
{
    /// <summary>
    /// Runs the given action on Dispose, which ForProfile uses to put back the previous profile.
    /// </summary>
    private sealed class Scope(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }

    /// <summary>
    /// Contents of owner.json, written by BackupAsync and read back by ProfileArchives and
    /// StageExistingAsync to learn which profile and game an archive belongs to.
    /// </summary>
    private sealed record ArchiveInfo(CartridgeProfile Profile, string GameId, string GameName);

    /// <summary>
    /// Held per async flow, so a ForProfile override reaches the awaited calls beneath it without
    /// affecting concurrent flows.
    /// </summary>
    private readonly AsyncLocal<CartridgeProfile?> _profile = new();
    private readonly string dataRoot;
    private readonly Func<string, ICartridgeSaves> createClient;
    private readonly SaveBackupTransfer transfer;
    private readonly Func<CartridgeProfile>? activeProfile;
    /// <summary>
    /// Not reentrant: code that holds it must call the clients directly, never this class's own
    /// gated methods, or it will wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public ProfiledCartridgeSaves(string dataRoot, Func<string, ICartridgeSaves> createClient,
        SaveBackupTransfer transfer, Func<CartridgeProfile>? activeProfile = null)
    {
        this.dataRoot = dataRoot;
        this.createClient = createClient;
        this.transfer = transfer;
        this.activeProfile = activeProfile;
    }

    private ProfileSaveWorkspace Workspace => new(dataRoot);

    public CartridgeProfile CurrentProfile => _profile.Value ?? activeProfile?.Invoke() ??
        SaveProfile.ForSaves(dataRoot);

    public IDisposable ForProfile(CartridgeProfile profile)
    {
        CartridgeProfile? before = _profile.Value;
        _profile.Value = profile;
        // Restores the value seen at entry, so nested scopes must be disposed innermost first.
        return new Scope(() => _profile.Value = before);
    }

    private static string Key(string value) => GameSaveSettingsStore.Key(value);
    private string Root(string profile, string game) => Path.Combine(
        dataRoot, "profile-saves", Key(profile), Key(game));
    private string Archive(string profile, string game) => Path.Combine(
        Root(profile, game), "archive");
    private string Legacy => Path.Combine(dataRoot, "saves");

    public IEnumerable<(CartridgeProfile Profile, string Path)> ProfileArchives(Game game)
    {
        string root = Path.Combine(dataRoot, "profile-saves");
        if (!Directory.Exists(root)) yield break;
        foreach (string profileFolder in Directory.GetDirectories(root))
        {
            PlaythroughLibrary.CheckPath(profileFolder);
            string gameFolder = Path.Combine(profileFolder, Key(game.Id));
            ArchiveInfo? info = PlaythroughLibrary.Read<ArchiveInfo>(Path.Combine(gameFolder, "owner.json"));
            // Skips folders without owner.json, records for another game, and folders whose name
            // no longer equals Key of the recorded profile id.
            if (info is not null && info.GameId == game.Id && Path.GetFileName(profileFolder) == Key(info.Profile.Id))
                yield return (info.Profile, Path.Combine(gameFolder, "archive"));
        }
    }

    public async Task<SaveResult> BackupAsync(Game game, CancellationToken ct = default)
    {
        // The profile that owns the game's live saves in the workspace takes precedence over the
        // current one, so progress is archived where it came from; a pending profile switch blocks
        // the backup.
        CartridgeProfile profile = Workspace.Owner(game.Id) ?? CurrentProfile;
        if (Workspace.NeedsRecovery(game.Id))
            return new SaveResult(false, "Profilskift skal repareres før backup.", null, null);
        await _gate.WaitAsync(ct);
        try
        {
            string archive = Archive(profile.Id, game.Id);
            // owner.json is written before the backup runs, so ProfileArchives and
            // StageExistingAsync can find the archive even if this backup fails.
            SaveBackupSettingsStore.WriteJson(Path.Combine(Root(profile.Id, game.Id), "owner.json"),
                new ArchiveInfo(profile, game.Id, game.Name));
            SaveResult result = await createClient(archive).BackupAsync(game, ct);
            if (!result.Success)
            {
                // Uses a fresh client directly instead of this.DiscoverAsync, which would wait on
                // the gate already held here.
                SaveDiscovery discovery = await ((ICartridgeSaveDiscovery)
                    createClient(archive)).DiscoverAsync(game, ct);
                // A game whose save location is known but has no files yet counts as a success
                // rather than a failed backup.
                if (discovery.Known && discovery.Paths.Count == 0)
                    return new SaveResult(true, "Ingen savefiler endnu · " + profile.Name, null, null);
                return result;
            }
            try
            {
                await transfer.StageAsync(archive, profile, game.Id, game.Name, ct);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The local backup succeeded, so the result stays successful and only its status
                // reports that staging for the backup folder failed; other exceptions propagate
                // once the gate is released.
                return result with
                {
                    Status = "Fremskridt sikkerhedskopieret på pc’en. " +
                        "Kopiering til backupmappen kunne ikke klargøres. Se Gemte spil."
                };
            }
            return result with { Status = SaveStatusText.Saved(profile.Name) };
        }
        finally { _gate.Release(); }
    }

    public bool CanResume(Game game)
    {
        CartridgeProfile? owner = Workspace.Owner(game.Id);
        return owner is null || owner.Id == CurrentProfile.Id;
    }

    public async Task PrepareAsync(Game game, CancellationToken ct)
    {
        CartridgeProfile profile = CurrentProfile;
        SaveDiscovery discovery = await DiscoverAsync(game, ct);
        // DiscoverAsync has already released the gate when this runs, so the callback can call
        // BackupAsync, which takes the gate again, inside a scope that makes the previous owner
        // current.
        await Workspace.PrepareAsync(game, profile, discovery, async owner =>
        {
            using IDisposable scope = ForProfile(owner);
            return await BackupAsync(game, ct);
        }, ct);
    }
    public Task RecoverAsync(Game game, CancellationToken ct) => Workspace.RecoverAsync(game, ct);
    /// <summary>
    /// Builds an id of the form "source:profile key:game key:base64 of the native id"; base64
    /// contains no colon, so splitting on ':' gives four parts as long as the source and keys
    /// contain none either.
    /// </summary>
    private static string Token(string source, string profile, string game, string native) =>
        source + ":" + Key(profile) + ":" + Key(game) + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(native));
    private (string Root, string NativeId) Decode(string token, string? gameId = null)
    {
        string[] parts = token.Split(':');
        // The profile key must match the current profile, and the game key must be 24 hex digits
        // and, when gameId is given, must match that game; RestoreAsync passes no gameId, so only
        // the profile and the format are checked there.
        if (parts.Length != 4 ||
            parts[1] != Key(CurrentProfile.Id) ||
            parts[2].Length != 24 || !parts[2].All(Uri.IsHexDigit) ||
            (gameId is not null && parts[2] != Key(gameId)))
            throw new ArgumentException("Backupversionen tilhører en anden profil eller et andet spil.");
        string gameFolder = Path.Combine(dataRoot, "profile-saves", parts[1], parts[2]);
        // The folder is rebuilt from the token rather than from download.json; downloaded sources
        // need 64 hex digits after the r- or h- prefix, and h- always reads from the legacy/legacy
        // download folder.
        return (parts[0] switch
        {
            "p" => Path.Combine(gameFolder, "archive"),
            "l" => Legacy,
            _ when parts[0].Length == 66 && parts[0].StartsWith("r-", StringComparison.Ordinal) &&
                   parts[0][2..].All(Uri.IsHexDigit) =>
                Path.Combine(dataRoot, "save-transfer", "downloaded", parts[1], parts[2], parts[0][2..]),
            _ when parts[0].Length == 66 && parts[0].StartsWith("h-", StringComparison.Ordinal) &&
                   parts[0][2..].All(Uri.IsHexDigit) =>
                Path.Combine(dataRoot, "save-transfer", "downloaded", Key("legacy"), Key("legacy"), parts[0][2..]),
            _ => throw new ArgumentException("Ugyldig backupversion.")
        }, Encoding.UTF8.GetString(Convert.FromBase64String(parts[3])));
    }

    public async Task<IReadOnlyList<BackupVersion>> ListVersionsAsync(Game game, CancellationToken ct = default)
    {
        CartridgeProfile profile = CurrentProfile;
        await _gate.WaitAsync(ct);
        try
        {
            var result = new List<BackupVersion>();
            // Skips folders that do not exist and relabels each listed version, replacing its id
            // with a token that Decode can resolve.
            async Task Add(string source, string path, string label)
            {
                if (!Directory.Exists(path)) return;
                foreach (BackupVersion value in await createClient(path).ListVersionsAsync(game, ct))
                    result.Add(value with { Id = Token(source, profile.Id, game.Id, value.Id), Label = label });
            }
            // Versions are listed in this order: this profile's archive, the shared legacy folder,
            // this profile's downloaded copy, then the shared legacy download.
            await Add("p", Archive(profile.Id, game.Id), profile.Name);
            await Add("l", Legacy, "Tidligere fælles saves");
            string profileDownload = Path.Combine(Root(profile.Id, game.Id), "download.json");
            if (File.Exists(profileDownload))
            {
                // download.json holds the folder path written by DownloadAsync; the token source
                // uses only the last segment of that path, and a null path adds nothing because
                // Directory.Exists returns false.
                string? native = JsonSerializer.Deserialize<string>(File.ReadAllText(profileDownload));
                await Add("r-" + Path.GetFileName(native), native!, "Backupkopi · " + profile.Name);
            }
            string download = Path.Combine(dataRoot, "save-transfer", "legacy-download.json");
            if (File.Exists(download))
            {
                string? native = JsonSerializer.Deserialize<string>(File.ReadAllText(download));
                await Add("h-" + Path.GetFileName(native), native!, "Tidligere fælles backupkopi");
            }
            return result;
        }
        finally { _gate.Release(); }
    }
    public async Task<RestorePlan> PlanRestoreAsync(Game game, string backupId, CancellationToken ct = default)
    {
        var target = Decode(backupId, game.Id);
        await _gate.WaitAsync(ct);
        try { return await createClient(target.Root).PlanRestoreAsync(game, target.NativeId, ct); }
        finally { _gate.Release(); }
    }
    public async Task<SaveResult> RestoreAsync(string manifestGame, string backupId, CancellationToken ct = default)
    {
        var target = Decode(backupId);
        await _gate.WaitAsync(ct);
        try { return await createClient(target.Root).RestoreAsync(manifestGame, target.NativeId, ct); }
        finally { _gate.Release(); }
    }

    public async Task<SaveResult> ConfigureAsync(Game game, string? folder, CancellationToken ct)
    {
        string archive = Archive(CurrentProfile.Id, game.Id);
        if (folder is not null)
        {
            // A folder that SaveBackupSettingsStore.Overlaps reports as overlapping the configured
            // destination is rejected before the gate is taken; a null folder skips this check.
            string? destination = new SaveBackupSettingsStore(dataRoot).Load().Destination;
            if (destination is not null && SaveBackupSettingsStore.Overlaps(folder, destination))
                throw new ArgumentException("Save-mappen må ikke ligge i backupmappen.");
        }
        await _gate.WaitAsync(ct);
        try { return await ((ICartridgeSaveConfiguration)createClient(archive)).ConfigureAsync(game, folder, ct); }
        finally { _gate.Release(); }
    }
    public async Task<SaveDiscovery> DiscoverAsync(Game game, CancellationToken ct)
    {
        string archive = Archive(CurrentProfile.Id, game.Id);
        await _gate.WaitAsync(ct);
        try { return await ((ICartridgeSaveDiscovery)createClient(archive)).DiscoverAsync(game, ct); }
        finally { _gate.Release(); }
    }
    public async Task StageExistingAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Legacy shared saves are staged under a pseudo-profile with the id "legacy", followed
            // by each archive recorded in an owner.json anywhere under profile-saves.
            await transfer.StageAsync(Legacy, new CartridgeProfile("legacy", "Tidligere fælles saves"),
                "legacy", "Eksisterende saves", ct);
            string root = Path.Combine(dataRoot, "profile-saves");
            if (!Directory.Exists(root)) return;
            foreach (string ownerFile in Directory.EnumerateFiles(root, "owner.json", SearchOption.AllDirectories))
            {
                var owner = JsonSerializer.Deserialize<ArchiveInfo>(File.ReadAllText(ownerFile))!;
                await transfer.StageAsync(Archive(owner.Profile.Id, owner.GameId), owner.Profile,
                    owner.GameId, owner.GameName, ct);
            }
        }
        finally { _gate.Release(); }
    }
    public async Task<string> DownloadAsync(Game game, CancellationToken ct)
    {
        CartridgeProfile profile = CurrentProfile;
        // Downloads run outside the gate and only the pointer files are written under it; a null
        // result leaves any earlier pointer file unchanged.
        string? newest = await transfer.DownloadLatestAsync(profile.Id, game.Id, ct);
        string? legacy = await transfer.DownloadLatestAsync("legacy", "legacy", ct);
        if (newest is null && legacy is null)
            return "Ingen backupkopi fundet for denne profil og dette spil.";
        await _gate.WaitAsync(ct);
        try
        {
            if (newest is not null)
                SaveBackupSettingsStore.WriteJson(Path.Combine(Root(profile.Id, game.Id), "download.json"), newest);
            if (legacy is not null)
                SaveBackupSettingsStore.WriteJson(Path.Combine(dataRoot, "save-transfer", "legacy-download.json"), legacy);
        }
        finally { _gate.Release(); }
        return "Backupkopier hentet og verificeret. Vælg en version for at forberede gendannelse.";
    }
}
