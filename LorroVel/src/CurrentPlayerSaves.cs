/*
 * Keeps one player's game saves on this PC in step with their player data. Each operation follows
 * the same pipeline: register the game, discover its save files, capture what is currently on disk
 * into a new progress entry, then replace the disk files with the selected playthrough. Profile
 * lookup goes first to a scoped override set through ForProfile, then to the index's active owner.
 * One semaphore lets only one mutating operation run at a time. Restores take two calls:
 * PlanRestoreAsync stages a copy of the saves and caches it, and RestoreAsync applies that cached
 * plan.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorroVel;

/// <summary>
/// Implements several cartridge interfaces by wrapping the supplied discovery and configuration
/// services. When requestSync is null, sync requests are skipped. When pathRoots is null, a default
/// map of system folders is used as the named roots.
/// </summary>
public sealed class CurrentPlayerSaves(
    string deviceRoot,
    PlayerDataSync sync,
    ICartridgeSaveDiscovery discovery,
    ICartridgeSaveConfiguration configuration,
    Action? requestSync = null,
    Func<Game, IReadOnlyDictionary<string, string>>? pathRoots = null)
    : ICartridgePlaythroughs, ICartridgeSaves, ICartridgeSaveProfiles, ICartridgeSaveDiscovery,
    ICartridgeSaveConfiguration
{
    /// <summary>
    /// Runs only in Alpha installations. Registry-based saves (paths or folders starting with
    /// HKEY_, in any case) are refused outright. If no usable directory is found, the check passes
    /// only with a recorded no-saves confirmation. Otherwise the game needs enabled save settings,
    /// and the configured folder and every allowed directory are then registered with
    /// AlphaDataIsolation.
    /// </summary>
    private void RequireAlphaSaveTargets(Game game, SaveDiscovery found)
    {
        if (!RalnodorInstallation.Current.IsAlpha) return;
        if (found.Paths.Concat(found.Folders ?? []).Any(p => p.StartsWith("HKEY_",
                StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                "Alpha kan ikke bruge spillets registreringssaves. Vælg et spil med en separat testprofil.");
        var roots = Allowed(found);
        if (roots.Length == 0)
        {
            if (AlphaDataIsolation.ConfirmedNoSaves(deviceRoot, game.Id)) return;
            throw new InvalidOperationException(
                "Alpha-spilstart kræver verificerede separate testsaves eller en eksplicit bekræftelse af, at spillet ingen saves har.");
        }
        // Settings are loaded only when discovery knows the saves, so an unknown discovery that
        // still yields directories always fails the next check.
        var settings = found.Known ? new GameSaveSettingsStore(deviceRoot).Load(game.Id) : null;
        if (settings is not { Enabled: true })
            throw new InvalidOperationException(
                "Konfigurér først spillet til en separat testprofil, og vælg den faktiske save-mappe i Alpha.");
        AlphaDataIsolation.SaveRoot(settings.Folder);
        foreach (var root in roots) AlphaDataIsolation.SaveRoot(root);
    }

    private string deviceRoot = deviceRoot;
    private PlayerDataSync sync = sync;
    private ICartridgeSaveDiscovery discovery = discovery;
    private ICartridgeSaveConfiguration configuration = configuration;
    private Action? requestSync = requestSync;
    private Func<Game, IReadOnlyDictionary<string, string>>? pathRoots = pathRoots;

    private sealed record AlphaSaveReview(string GameId, bool NoSaves);
    private PlayerDataFiles Files => sync.Files;
    private PlayerDataIndex Index => Files.Index;
    private PlayerSaveOutbox Outbox => sync.Outbox;
    /// <summary>
    /// Profiles and Workspace build a new instance on every access; nothing from them is cached in
    /// this class.
    /// </summary>
    private PlayerDataProfiles Profiles => new(Files);
    private CurrentSaveWorkspace Workspace => new(deviceRoot);
    /// <summary>
    /// Every member that reads Library throws until player data has been chosen. This includes
    /// Status, Capture, Local and both restore steps.
    /// </summary>
    private string Library => Index.State().LibraryId ??
                              throw new InvalidOperationException("Vælg spillerdata først.");

    /// <summary>
    /// The per-flow profile override. A value set here flows into the calls awaited after it, but a
    /// change made inside a child flow does not come back to the caller.
    /// </summary>
    private readonly AsyncLocal<CartridgeProfile?> _profile = new();
    /// <summary>
    /// Serializes BackupAsync, PrepareAsync, SelectAsync, CreateAsync, RenameAsync, ResolveAsync,
    /// RecoverAsync, PlanRestoreAsync and RestoreAsync. The semaphore is not re-entrant, so a gated
    /// method must only call the private helpers, never another gated method.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Staged restore plans, keyed by backup id. PlanRestoreAsync adds them, and only a successful
    /// RestoreAsync removes them. Both methods touch this dictionary only while holding _gate.
    /// </summary>
    private readonly Dictionary<string, RestoreChoice> _restoreChoices = new(StringComparer.Ordinal);

    /// <summary>
    /// Throws when neither a scoped override nor an active owner exists. Callers such as List
    /// therefore fail before any profile has been chosen.
    /// </summary>
    public CartridgeProfile CurrentProfile =>
        _profile.Value ?? Index.ActiveOwner() ?? throw new InvalidOperationException("Vælg en spiller først.");

    /// <summary>
    /// Disposing the returned scope puts back the value that was there before. Nested scopes unwind
    /// correctly when disposed in reverse order: with A, then B, disposing B returns A, and
    /// disposing A returns the earlier value.
    /// </summary>
    public IDisposable ForProfile(CartridgeProfile profile)
    {
        var before = _profile.Value;
        _profile.Value = profile;
        return new Scope(() => _profile.Value = before);
    }

    private sealed class Scope(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>
    /// Idempotent: a game already bound in the index returns its stored id. Otherwise the id comes
    /// from the game's identity file when that file exists, or falls back to "game:" plus the
    /// device game id.
    /// </summary>
    public string RegisterGame(Game game)
    {
        var existing = Index.GameId(game.Id);
        if (existing != null) return existing;
        var identityPath = Path.Combine(deviceRoot, "playthrough-state",
                               GameSaveSettingsStore.Key(game.Id) + "-identity.json");
        PlaythroughLibrary.CheckPath(identityPath);
        string? id = null;
        if (File.Exists(identityPath))
        {
            using var stream = new FileStream(identityPath, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            // Identity files larger than 4096 bytes are rejected before they are read into memory.
            if (stream.Length > 4096)
                throw new InvalidDataException("Spillets eksisterende save-identitet kræver gennemgang.");
            using var reader = new StreamReader(stream);
            id = JsonSerializer.Deserialize<string>(reader.ReadToEnd());
            // The id read from the file is checked by PlayerDataFormat.Identifier before it is
            // used.
            PlayerDataFormat.Identifier(id);
        }
        id ??= "game:" + game.Id;
        Index.BindGame(game.Id, id);
        // Returns what the index now holds rather than the local variable, so callers see the
        // binding as BindGame stored it.
        return Index.GameId(game.Id)!;
    }

    /// <summary>
    /// For an unregistered game this falls back to the device id, which is why the read methods
    /// call RegisterGame first.
    /// </summary>
    private string GameKey(Game game) => Index.GameId(game.Id) ?? game.Id;

    /// <summary>
    /// Reads register the game too: the host registers only the games in the catalogue when it
    /// starts, and an unregistered game would be looked up under its device id.
    /// </summary>
    public SavedGameChoice? CurrentSavedGame(Game game)
    {
        RegisterGame(game);
        // SingleOrDefault throws if the lookup returns more than one entry for the profile.
        return Index.SavedGames(game.Id, CurrentProfile.Id, true).SingleOrDefault();
    }

    public IReadOnlyList<SavedGameChoice> List(Game game)
    {
        RegisterGame(game);
        // Sorting descending on a boolean puts the current profile's saves first. The rest follow
        // by profile name and then by playthrough name.
        return Index.SavedGames(game.Id, null, false).OrderByDescending(p => p.ProfileId == CurrentProfile.Id)
            .ThenBy(p => p.ProfileName).ThenBy(p => p.Name).ToArray();
    }

    /// <summary>
    /// Resuming needs two things: no interrupted save switch for the game, and either no active
    /// record or one owned by the current profile.
    /// </summary>
    public bool CanResume(Game game) =>
        Workspace.Interrupted(game.Id).Length == 0 &&
        (Workspace.Active(game.Id) is not { } active || active.OwnerId == CurrentProfile.Id);

    public SaveBackupStatus Status
    {
        get
        {
            // Status messages are chosen in priority order. Any entry that is publishing or needs
            // review gives the review message; zero entries gives the nothing-pending text;
            // otherwise the waiting text is used. For example, three entries with one publishing
            // report 3 waiting plus the review message.
            var outbox = Outbox.Pending(Library);
            var waiting = outbox.Length;
            var attention = outbox.Any(p =>
                p.State is "publishing" or "needs_review");
            return new SaveBackupStatus(Files.Root, waiting, null, attention
                ? "Nogle fremskridt skal gennemgås. Alle lokale kopier er bevaret."
                : waiting == 0 ? "Ingen udestående lokale fremskridt."
                : "Gemt på denne pc · venter på synkronisering.");
        }
    }

    /// <summary>
    /// Every gated operation discovers through this wrapper, so the Alpha checks run before any
    /// capture or replacement.
    /// </summary>
    public async Task<SaveDiscovery> DiscoverAsync(Game game, CancellationToken ct)
    {
        var found = await discovery.DiscoverAsync(game, ct).ConfigureAwait(false);
        RequireAlphaSaveTargets(game, found);
        return found;
    }

    public Task<SaveResult> ConfigureAsync(Game game, string? folder, CancellationToken ct)
    {
        // In Alpha, the special folder value "alpha:confirmed-no-saves" writes a review record and
        // returns without calling the inner configuration. Any other value deletes an earlier
        // confirmation and registers the chosen folder with AlphaDataIsolation.
        if (RalnodorInstallation.Current.IsAlpha)
        {
            var review = Path.Combine(deviceRoot, "alpha-save-review",
                GameSaveSettingsStore.Key(game.Id) + ".json");
            if (folder == "alpha:confirmed-no-saves")
            {
                ct.ThrowIfCancellationRequested();
                CartridgeSetup.Durable(review, new AlphaSaveReview(game.Id, true),
                    File.Exists(review));
                return Task.FromResult(new SaveResult(true,
                    "Bekræftet: Spillet har ingen saves. Bekræft igen, hvis spillets opsætning ændres."));
            }
            if (File.Exists(review)) File.Delete(review);
            if (folder is not null) AlphaDataIsolation.SaveRoot(folder);
        }
        // A save folder overlapping the player data root is rejected for every installation, not
        // just Alpha.
        if (folder is not null && SaveBackupSettingsStore.Overlaps(folder, Files.Root))
            throw new ArgumentException("Aktive saves skal ligge uden for spillerdataenes mappe.");
        return configuration.ConfigureAsync(game, folder, ct);
    }

    /// <summary>
    /// Only raises the sync request. The returned task completes right away without waiting for any
    /// sync to finish.
    /// </summary>
    public Task SyncAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        requestSync?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only registers the game; nothing is imported here.
    /// </summary>
    public Task ImportLegacyAsync(Game game, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        RegisterGame(game);
        return Task.CompletedTask;
    }

    public async Task<SaveResult> BackupAsync(Game game, CancellationToken ct = default)
    {
        // The wait sits outside the try block, so a cancelled wait does not release a semaphore
        // that was never taken.
        await _gate.WaitAsync(ct);
        try
        {
            RegisterGame(game);
            var found = await DiscoverAsync(game, ct).ConfigureAwait(false);
            // Unknown or registry-based saves produce a failed result rather than an exception.
            if (!found.Known || found.Paths.Any(p => p.StartsWith("HKEY_",
                    StringComparison.OrdinalIgnoreCase)))
                return new SaveResult(false,
                    "Spillets filbaserede saves er ikke kendt. Vælg save-mappen for at beskytte dem.");
            await Capture(game, found, ct).ConfigureAwait(false);
            requestSync?.Invoke();
            // The message depends on whether the workspace has an active record after the capture.
            // A game with no save files and no earlier record reports that nothing has been saved
            // yet.
            return new SaveResult(true, Workspace.Active(game.Id) is null
                ? "Ingen gemte fremskridt endnu."
                : "Aktuelle saves er gemt på denne pc.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                       or InvalidOperationException or UnauthorizedAccessException
                                       or Win32Exception)
        {
            return new SaveResult(false, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    private PlayerDataDocument PendingDocument(PendingCurrentSave pending) =>
        PlayerDataFormat.Parse(pending.RelativePath, pending.Payload);

    /// <summary>
    /// Chooses the document that a new capture builds on. With no outbox entry, the stored basis is
    /// used. An entry for another owner or game is an error. An entry for a different newest
    /// progress falls back to the stored basis. An entry that has not been acknowledged is used as
    /// it stands. An acknowledged entry gives way to the indexed document only when that document
    /// matches it in owner, game, current state, progress id and file fingerprint. This method
    /// expects Progress to have at least one element.
    /// </summary>
    private PlayerDataDocument Basis(ActiveCurrentSave active)
    {
        var pending = Outbox.Current(Library, active.PlaythroughId);
        if (pending is null) return active.Basis;
        var document = PendingDocument(pending);
        var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
        if (run.OwnerId != active.OwnerId || run.GameId !=
            PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(active.Basis.Json).GameId)
            throw new InvalidDataException("Den lokale savekopi tilhører en anden ejer eller et andet spil.");
        if (run.Progress[0].Id != active.ProgressId) return active.Basis;
        if (pending.State != "acknowledged") return document;
        var index = Index.Find("playthrough", run.Id);
        if (index is not null)
        {
            var indexed = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(index.Json);
            if (indexed.OwnerId == run.OwnerId && indexed.GameId == run.GameId &&
                indexed.State == "current" && indexed.Progress[0].Id == run.Progress[0].Id &&
                PlayerSaveOutbox.FilesFingerprint(indexed.Progress[0].Files) ==
                PlayerSaveOutbox.FilesFingerprint(pending.Files)) return index;
        }
        return document;
    }

    /// <summary>
    /// The operation id is passed in, so each recorded state gets its own id from the caller.
    /// </summary>
    private ActiveCurrentSave Active(Game game, PlayerDataDocument document,
        string operation)
    {
        var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
        return new ActiveCurrentSave(PlayerDataFormat.Version, Library, game.Id, run.OwnerId, run.Id,
            run.Progress[0].Id, document, operation);
    }

    /// <summary>
    /// Brings the save files now on disk into player data. It refuses to run while a save switch is
    /// interrupted. Unknown or registry-based saves are tolerated only when the game has no active
    /// record and no saved games at all. With no active record and no files, there is nothing to
    /// do.
    /// </summary>
    private async Task Capture(Game game, SaveDiscovery found, CancellationToken ct)
    {
        if (Workspace.Interrupted(game.Id).Length != 0)
            throw new InvalidOperationException("Et afbrudt save-skift skal gennemgås først.");
        var active = Workspace.Active(game.Id);
        if (!found.Known || found.Paths.Any(p => p.StartsWith("HKEY_",
                StringComparison.OrdinalIgnoreCase)))
        {
            if (active is null && !List(game).Any()) return;
            throw new InvalidOperationException(
                "Vælg spillets filbaserede save-mappe før skift eller gemning.");
        }
        if (active is null && found.Paths.Count == 0) return;

        var inputs = found.Paths.Select(p => new PlayerSaveInput(Logical(game, p),
            ProfileSaveWorkspace.Validate(p))).ToArray();
        // Sources inside this application's device data or the player data root are refused.
        if (inputs.Any(p => SaveBackupSettingsStore.Overlaps(p.Source, deviceRoot) ||
                            SaveBackupSettingsStore.Overlaps(p.Source, Files.Root)))
            throw new InvalidOperationException(
                "Aktive saves skal ligge uden for Cartridges data- og spillerdataområder.");
        var snapshot = await Fingerprint(inputs, ct).ConfigureAwait(false);
        if (active is not null && active.LibraryId != Library)
            throw new InvalidOperationException("De aktive saves tilhører andre spillerdata.");
        // The first capture for a game creates a new empty playthrough, named "Lokale fremskridt",
        // for the current profile.
        var basis = active is null ? EmptyRun(game, CurrentProfile.Id, "Lokale fremskridt")
            : Basis(active);
        var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(basis.Json);
        var pending = Outbox.Current(Library, run.Id);
        var current = Index.Find("playthrough", run.Id);
        var moved = false;
        // The capture counts as moved when the indexed document's hash differs from the hash the
        // outbox entry expected and that document's newest current progress differs from the
        // active one. With no outbox entry, any indexed hash counts as a difference. For example:
        // active progress A, index shows current progress B, expected hash different, so moved is
        // true.
        if (active is not null && current is not null &&
            current.Sha256 != pending?.ExpectedRemoteHash)
        {
            var remote = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(current.Json);
            if (remote is not null && remote.State == "current")
                moved = remote.Progress[0].Id != active.ProgressId;
        }
        // When nothing moved and the disk files fingerprint the same as the pending entry, no new
        // progress is made. The pending copy is verified, and the workspace is recorded again only
        // if its basis differs.
        if (!moved && pending is not null &&
            PlayerSaveOutbox.FilesFingerprint(pending.Files) ==
            PlayerSaveOutbox.FilesFingerprint(snapshot))
        {
            Outbox.VerifyPayload(pending);
            var recovered = PendingDocument(pending);
            if (active is null || active.Basis != recovered)
                await Workspace.RecordCapturedAsync(active,
                    Active(game, recovered, Guid.NewGuid().ToString("N")), ct).ConfigureAwait(false);
            return;
        }
        // Builds a new progress entry from this machine, the current time and the fresh
        // fingerprints. It replaces the progress list and clears LastPublishedProgressId.
        var captured = run with { State = "current",
            LastPublishedProgressId = null,
            Progress = [new CurrentProgress(Guid.NewGuid().ToString("N"),
                Environment.MachineName, DateTimeOffset.UtcNow, "Saves", snapshot)] };
        var document = await sync.CaptureAsync(basis, captured, inputs, ct).ConfigureAwait(false);
        await Workspace.RecordCapturedAsync(active,
            Active(game, PendingDocument(document), Guid.NewGuid().ToString("N")), ct)
            .ConfigureAwait(false);
        // After a first capture, the new run is selected only if the profile has no entry under
        // the same lookup that CurrentSavedGame uses.
        if (active is null && !Index.SavedGames(game.Id, CurrentProfile.Id, true).Any())
            Profiles.SelectRun(CurrentProfile.Id, GameKey(game), run.Id);
    }

    /// <summary>
    /// Writes a new playthrough document with one progress entry that has no files. It is stored
    /// under the owner's folder, then the game folder, then the run folder. The name is checked by
    /// PlayerDataFormat.Name with a limit of 60.
    /// </summary>
    private PlayerDataDocument EmptyRun(Game game, string owner, string name)
    {
        PlayerDataFormat.Name(name, 60);
        var id = Guid.NewGuid().ToString("N");
        var run = new PlayerPlaythroughDocument(PlayerDataFormat.Version, id, owner, GameKey(game), name, game.Name,
            "current", [new CurrentProgress(Guid.NewGuid().ToString("N"),
                Environment.MachineName, DateTimeOffset.UtcNow, "Saves", [])]);
        var path = Profiles.OwnerFolder(owner) + "/Spil/" +
                   PlayerDataFormat.Named(game.Name, GameKey(game)) + "/" +
                   PlayerDataFormat.Named(name, id) + "/gennemspilning.json";
        // Passes no previous hash here, where RenameAsync passes the indexed document's hash.
        return Files.Write(path, PlayerDataFormat.Serialize(run), null);
    }

    /// <summary>
    /// Hashes each source with SHA-256 as lowercase hex and records its length under the logical
    /// path. Output order follows input order. A missing file throws FileNotFoundException, which
    /// is an IOException.
    /// </summary>
    private static async Task<CurrentSaveFile[]> Fingerprint(
        IReadOnlyList<PlayerSaveInput> sources, CancellationToken ct)
    {
        var result = new List<CurrentSaveFile>();
        foreach (var source in sources)
        {
            await using var input = new FileStream(source.Source, FileMode.Open,
                FileAccess.Read, FileShare.Read, 1024 * 80, FileOptions.Asynchronous);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, ct)
                .ConfigureAwait(false)).ToLowerInvariant();
            result.Add(new CurrentSaveFile(source.Path, hash, input.Length));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Builds the named base folders that logical save paths are relative to. Only fully qualified
    /// values are kept, and each is passed through ProfileSaveWorkspace.Validate. An enabled custom
    /// save folder is added under the key "custom".
    /// </summary>
    private IReadOnlyDictionary<string, string> Roots(Game game)
    {
        var basis = pathRoots?.Invoke(game) ?? new Dictionary<string, string>
        {
            ["documents"] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            ["roaming"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ["local"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ["home"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ["shared"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ["public"] = Environment.GetEnvironmentVariable("PUBLIC") ?? "",
            ["install"] = game.InstallPath
        };
        var roots = basis.Where(p => Path.IsPathFullyQualified(p.Value))
            .ToDictionary(p => p.Key, p => ProfileSaveWorkspace.Validate(p.Value));
        var custom = new GameSaveSettingsStore(deviceRoot).Load(game.Id);
        if (custom is { Enabled: true }) roots["custom"] = ProfileSaveWorkspace.Validate(custom.Folder);
        return roots;
    }

    /// <summary>
    /// Maps an absolute path to "root/relative" with forward slashes. The custom root is tried
    /// first, then longer roots before shorter ones, so the most specific root wins. For example,
    /// with local=C:\U\AppData\Local and home=C:\U, the path C:\U\AppData\Local\G\s.dat becomes
    /// local/G/s.dat.
    /// </summary>
    private string Logical(Game game, string path)
    {
        path = ProfileSaveWorkspace.Validate(path);
        foreach (var root in Roots(game).OrderByDescending(p => p.Key == "custom")
                     .ThenByDescending(p => p.Value.Length))
        {
            // A separator is added to the root before the prefix test, so C:\Games2\x does not
            // match the root C:\Games. The test ignores case.
            if (path.StartsWith(Path.TrimEndingDirectorySeparator(root.Value) +
                                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                var logical = root.Key + "/" + Path.GetRelativePath(root.Value, path)
                    .Replace('\\', '/');
                PlayerDataFormat.RelativePath(logical);
                return logical;
            }
        }
        throw new InvalidOperationException(
            "Vælg spillets save-mappe, så placeringen kan bruges på andre pc'er.");
    }

    /// <summary>
    /// The directories that a restore may write into. They are the discovered folders plus the
    /// parent directory of each discovered file. Each is validated, and duplicates are removed
    /// ignoring case.
    /// </summary>
    private string[] Allowed(SaveDiscovery found) =>
        (found.Folders ?? []).Concat(found.Paths.Select(p => Path.GetDirectoryName(ProfileSaveWorkspace.Validate(p)))).
            Where(Path.IsPathFullyQualified).Select(ProfileSaveWorkspace.Validate).
            Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Turns each file of a pending save into a restore input. Source files are taken from the
    /// pending operation's payload folder in payloadBox, which defaults to the main outbox;
    /// restores pass their staged preview box instead.
    /// </summary>
    private CurrentSaveRestoreInput[] Incoming(Game game, PendingCurrentSave pending,
        SaveDiscovery found, PlayerSaveOutbox? payloadBox = null)
    {
        var roots = Roots(game);
        var allowed = Allowed(found);
        var result = new List<CurrentSaveRestoreInput>();
        payloadBox ??= Outbox;
        payloadBox.VerifyPayload(pending);
        foreach (var file in pending.Files)
        {
            // A logical path is split at the first slash only. Its root key must exist on this PC,
            // so saves from a root this PC lacks cannot be opened.
            var parts = file.Path.Split('/', 2);
            if (parts.Length != 2 || !roots.TryGetValue(parts[0], out var root))
                throw new InvalidOperationException(
                    "Vælg spillets save-mappe på denne pc, før du åbner gennemspilningen.");
            var target = ProfileSaveWorkspace.Validate(
                PlaythroughLibrary.SafeChild(root, parts[1]));
            // Each target must lie strictly inside an allowed directory and outside both the
            // device data and the player data root.
            if (!allowed.Any(p => target.StartsWith(
                    Path.TrimEndingDirectorySeparator(p) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) ||
                SaveBackupSettingsStore.Overlaps(target, deviceRoot) ||
                SaveBackupSettingsStore.Overlaps(target, Files.Root))
                throw new InvalidOperationException(
                    "De valgte saves peger uden for spillets kendte saveplacering.");
            result.Add(new CurrentSaveRestoreInput(file.Path, target,
                PlaythroughLibrary.SafeChild(payloadBox.PayloadRoot(pending.OperationId),
                    file.Path), file.Sha256, file.Bytes));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Gets a local copy of one of the current profile's runs. A run with more than one branch is
    /// in conflict and throws SaveConflictException.
    /// </summary>
    private async Task<PendingCurrentSave> Local(Game game, string runId, CancellationToken ct)
    {
        var selected = List(game).SingleOrDefault(p => p.Id == runId &&
                                                       p.ProfileId == CurrentProfile.Id) ??
                       throw new InvalidOperationException(
                           "Vælg en kendt gennemspilning fra din egen profil.");
        if (selected.Branches.Count != 1) throw new SaveConflictException();
        var current = Outbox.Current(Library, runId);
        if (current is not null)
        {
            var candidate = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(current.Payload);
            // An existing outbox entry is reused only when it is for the run's single branch. Then
            // it must not be mid-publication or awaiting review. Otherwise sync prepares a fresh
            // local copy.
            if (candidate.Progress[0].Id == selected.Branches[0].Id)
            {
                if (current.State is "publishing" or "needs_review")
                    throw new InvalidOperationException(
                        "Publiceringens udfald skal gennemgås først. De lokale saves er bevaret.");
                Outbox.VerifyPayload(current);
                return current;
            }
        }
        return await sync.PrepareLocalAsync(runId, ct).ConfigureAwait(false);
    }

    private async Task Apply(Game game, string run, SaveDiscovery found,
        CancellationToken ct)
    {
        if (!found.Known || found.Paths.Any(p =>
                p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                "Vælg spillets filbaserede save-mappe før skift.");
        var pending = await Local(game, run, ct).ConfigureAwait(false);
        var document = PendingDocument(pending);
        var selected = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
        // Refuses copies for another owner or game, even though Local already filtered by profile.
        if (selected.OwnerId != CurrentProfile.Id || selected.GameId != GameKey(game))
            throw new InvalidOperationException(
                "Savekopien tilhører et andet spil eller en anden spiller.");
        var active = Workspace.Active(game.Id);
        // When the workspace already shows this run, progress and owner as active, the disk files
        // are left alone.
        if (active is not null && active.PlaythroughId == selected.Id &&
            active.ProgressId == selected.Progress[0].Id && active.OwnerId == selected.OwnerId)
            return;
        // Replacement gets the currently discovered paths as well as the allowed directories, so
        // the workspace also receives the files now on disk that are not in the incoming set.
        await Workspace.ReplaceAsync(Active(game, document, Guid.NewGuid().ToString("N")),
            Incoming(game, pending, found), found.Paths, Allowed(found), ct).ConfigureAwait(false);
    }

    public async Task PrepareAsync(Game game, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            RegisterGame(game);
            var found = await DiscoverAsync(game, ct).ConfigureAwait(false);
            // Capturing before Apply keeps whatever is on disk now from being lost when the files
            // are replaced.
            await Capture(game, found, ct).ConfigureAwait(false);
            // A game with unknown saves and no history needs no preparation.
            if (!found.Known && Workspace.Active(game.Id) is null && !List(game).Any()) return;
            var owned = List(game).Where(p => p.ProfileId == CurrentProfile.Id).ToArray();
            // A profile with no playthrough for the game gets a new empty one, named by
            // PlaythroughNames.Next, which is then selected.
            if (owned.Length == 0)
            {
                Profiles.SelectRun(CurrentProfile.Id, GameKey(game),
                    EmptyRun(game, CurrentProfile.Id, PlaythroughNames.Next([])).Id);
                owned = List(game).Where(p => p.ProfileId == CurrentProfile.Id).ToArray();
            }
            // Takes the selected run, or else the first in List order. Because every entry here
            // has the same profile, that means the first by name.
            var selected = owned.FirstOrDefault(p => p.Selected) ?? owned[0];
            if (!selected.Selected) Profiles.SelectRun(CurrentProfile.Id, GameKey(game), selected.Id);
            await Apply(game, selected.Id, found, ct).ConfigureAwait(false);
            requestSync?.Invoke();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SelectAsync(Game game, string run, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            RegisterGame(game);
            var found = await DiscoverAsync(game, ct).ConfigureAwait(false);
            await Capture(game, found, ct).ConfigureAwait(false);
            // Loading the run first makes sure it belongs to the profile and has a local copy
            // before it is selected.
            await Local(game, run, ct).ConfigureAwait(false);
            if (!Index.SavedGames(game.Id, CurrentProfile.Id, true).Any(p => p.Id == run))
                Profiles.SelectRun(CurrentProfile.Id, GameKey(game), run);
            await Apply(game, run, found, ct).ConfigureAwait(false);
            requestSync?.Invoke();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task CreateAsync(Game game, string name, string? copyProgress,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            RegisterGame(game);
            name = name.Trim();
            PlayerDataFormat.Name(name, 60);
            var found = await DiscoverAsync(game, ct).ConfigureAwait(false);
            // Separate playthroughs need known, file-based saves, because switching to one later
            // replaces those files.
            if (!found.Known || found.Paths.Any(p => p.StartsWith("HKEY_",
                    StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(
                    "Separate gennemspilninger kræver kendte, filbaserede saves.");
            await Capture(game, found, ct).ConfigureAwait(false);
            PendingCurrentSave? copy = null;
            if (copyProgress is not null)
            {
                // The progress id to copy must appear in exactly one listed run, whatever its
                // profile.
                var source = List(game).Where(p => p.Branches.Any(b => b.Id == copyProgress)).
                    ToArray();
                if (source.Length != 1)
                    throw new InvalidOperationException(
                        "Vælg én kendt gennemspilning at kopiere.");
                var sourceId = source[0].Id;
                var pending = Outbox.Current(Library, sourceId) ??
                              await sync.PrepareLocalAsync(sourceId, ct).ConfigureAwait(false);
                var sourceRun = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(
                    pending.Payload);
                // The copy is rejected unless it is for this game, is in the current state, and
                // still has the requested progress as its newest.
                if (sourceRun.GameId != GameKey(game) || sourceRun.State !=
                    "current" || sourceRun.Progress[0].Id != copyProgress)
                    throw new InvalidOperationException(
                        "De valgte fremskridt er ændret. Åbn Gemte spil igen.");
                Outbox.VerifyPayload(pending);
                copy = pending;
            }
            var document = EmptyRun(game, CurrentProfile.Id, name);
            if (copy is not null)
            {
                var copyRun = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(copy.Payload);
                // The copied progress keeps its files and gets a new id, this machine's name and
                // the current time.
                var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json) with
                {
                    Progress = [copyRun.Progress[0] with
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Device = Environment.MachineName,
                        SavedUtc = DateTimeOffset.UtcNow
                    }]
                };
                await sync.CaptureAsync(document, run,
                        copy.Files.Select(p => new PlayerSaveInput(p.Path,
                            PlaythroughLibrary.SafeChild(
                                Outbox.PayloadRoot(copy.OperationId), p.Path)))
                            .ToArray(), ct)
                    .ConfigureAwait(false);
            }
            // The new run is selected here but not written to the game's save folder. That happens
            // on the next Prepare or Select.
            Profiles.SelectRun(CurrentProfile.Id, GameKey(game), document.Id);
            requestSync?.Invoke();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RenameAsync(Game game, string runId, string name, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            RegisterGame(game);
            name = name.Trim();
            PlayerDataFormat.Name(name, 60);
            var document = Index.Find("playthrough", runId) ??
                           throw new ArgumentException("Gennemspilningen findes ikke.");
            var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
            if (run.OwnerId != CurrentProfile.Id || run.GameId != GameKey(game))
                throw new InvalidOperationException(
                    "Gennemspilningen tilhører en anden spiller eller et andet spil.");
            var pending = Outbox.Current(Library, runId);
            // Renaming waits until any queued, publishing or review entry for the run has been
            // dealt with.
            if (pending is { State: "queued" or "publishing" or "needs_review" })
                throw new InvalidOperationException(
                    "Synkronisér de udestående fremskridt før navneændringen.");
            Files.Write(document.RelativePath, PlayerDataFormat.Serialize(run with {Name = name}),
                document.Sha256);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ResolveAsync(Game game, string progress, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            RegisterGame(game);
            // The progress id must belong to exactly one run of the current profile that has more
            // than one branch.
            var candidates = List(game).Where(p => p.ProfileId == CurrentProfile.Id &&
                                                   p.Branches.Count > 1 &&
                                                   p.Branches.Any(b => b.Id == progress)).ToArray();
            if (candidates.Length != 1)
                throw new InvalidOperationException(
                    "Vælg fremskridt fra én kendt konflikt i din egen profil.");
            var found = await DiscoverAsync(game, ct).ConfigureAwait(false);
            await Capture(game, found, ct).ConfigureAwait(false);
            // The disk is captured first. After sync resolves the conflict, the run is selected
            // and its files are applied.
            await sync.ResolveConflictAsync(candidates[0].Id, progress, CurrentProfile.Id, ct)
                .ConfigureAwait(false);
            Profiles.SelectRun(CurrentProfile.Id, GameKey(game), candidates[0].Id);
            await Apply(game, candidates[0].Id, found, ct).ConfigureAwait(false);
            requestSync?.Invoke();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RecoverAsync(Game game, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var operations = Workspace.Interrupted(game.Id);
            // Requires exactly one interrupted operation. Recovery is limited to the directories
            // found by a fresh discovery.
            if (operations.Length != 1)
                throw new InvalidOperationException(
                    "Vælg det konkrete afbrudte save-skift til gennemgang.");
            await Workspace.RecoverAsync(game.Id, operations[0], Allowed(
                await DiscoverAsync(game, ct).ConfigureAwait(false)), ct)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs without _gate. For every profile, it prepares local copies of selected runs that have a
    /// single branch and are not already active for the game.
    /// </summary>
    public async Task PrepareAvailableAsync(IReadOnlyList<Game> games, CancellationToken ct)
    {
        foreach (var game in games)
        {
            var active = Workspace.Active(game.Id);
            foreach (var run in List(game).Where(p => p.Selected && p.Branches.Count == 1))
            {
                if (active?.PlaythroughId != run.Id)
                    await sync.PrepareLocalAsync(run.Id, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Like PrepareAvailableAsync but only for the current profile, and for selected and unselected
    /// runs alike. It always returns the same message.
    /// </summary>
    public async Task<string> DownloadAsync(Game game, CancellationToken ct)
    {
        RegisterGame(game);
        foreach (var saved in List(game).Where(p =>
                     p.ProfileId == CurrentProfile.Id && p.Branches.Count == 1))
            if (Workspace.Active(game.Id)?.PlaythroughId != saved.Id)
                await sync.PrepareLocalAsync(saved.Id, ct).ConfigureAwait(false);
        return "Aktuelle saves er klargjort på denne pc.";
    }

    /// <summary>
    /// The NUL separator keeps ("ab","c") and ("a","bc") apart. The id changes whenever the newest
    /// progress changes, so an id from an older listing no longer matches.
    /// </summary>
    private static string RestoreId(string run, string progress) =>
        "current:" + PlayerDataFormat.Hash(run + "\0" + progress);

    /// <summary>
    /// Lists one version per run of the current profile that has a single branch, dated by that
    /// branch.
    /// </summary>
    public Task<IReadOnlyList<BackupVersion>> ListVersionsAsync(Game game,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<BackupVersion>>(List(game)
            .Where(p => p.ProfileId == CurrentProfile.Id && p.Branches.Count == 1)
            .Select(p => new BackupVersion(RestoreId(p.Id, p.Branches[0].Id),
                p.Branches[0].When, p.Name)).ToArray());
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the tombstone test matches a deleted playthrough
    /// with this id, or a deleted profile or group that is this run's owner.
    /// </summary>
    private void ValidateRestore(Game game, PendingCurrentSave pending)
    {
        var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(pending.Payload);
        var document = Index.Find("playthrough", run.Id);
        if (pending.LibraryId != Library || run.OwnerId != CurrentProfile.Id ||
            run.GameId != GameKey(game) || document is null ||
            Index.Tombstones().Any(p => p.Kind == "playthrough" &&
                p.Id == run.Id ||
                p.Kind is "profile" or "group" && p.Id == run.OwnerId))
            throw new InvalidOperationException("Gendannelsen tilhører et andet spil, en anden spiller eller slettede data.");
        var current = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
        // The indexed document must still have the same owner and game and must not be in
        // conflict.
        if (current.OwnerId != run.OwnerId || current.GameId != run.GameId ||
            current.State == "conflict")
            throw new InvalidOperationException(
                "De valgte fremskridt kræver gennemgang før gendannelse.");
    }

    public async Task<RestorePlan> PlanRestoreAsync(Game game, string backupId,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            RegisterGame(game);
            var found = await DiscoverAsync(game, ct).ConfigureAwait(false);
            // A cached plan is reused only after its game, ownership, tombstones and staged
            // payload are checked again. Discovery still runs first, so the Alpha checks apply.
            if (_restoreChoices.TryGetValue(backupId, out var cached))
            {
                if (cached.Game.Id != game.Id)
                    throw new InvalidOperationException("Gendannelsen tilhører et andet spil.");
                ValidateRestore(game, cached.Pending);
                new PlayerSaveOutbox(cached.Folder).VerifyPayload(cached.Pending);
                return new RestorePlan(true,
                    "De valgte aktuelle saves er bevaret til din bekræftelse.", game.Id,
                    cached.ChangedItems);
            }
            var selected = List(game).SingleOrDefault(p =>
                               p.ProfileId == CurrentProfile.Id && p.Branches.Count == 1 &&
                               RestoreId(p.Id, p.Branches[0].Id) == backupId) ??
                           throw new ArgumentException("Vælg en kendt aktuel gennemspilning.");
            var pending = await Local(game, selected.Id, ct).ConfigureAwait(false);
            var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(
                PendingDocument(pending).Json);
            // Each plan gets its own preview folder under the device data, held by a separate
            // outbox instance.
            var folder = Path.Combine(deviceRoot, "current-restore-previews",
                Guid.NewGuid().ToString("N"));
            var stage = new PlayerSaveOutbox(folder);
            var copy = await stage.CaptureAsync(Library, pending.RelativePath, run,
                    pending.Files.Select(p => new PlayerSaveInput(p.Path,
                        PlaythroughLibrary.SafeChild(Outbox.PayloadRoot(pending.OperationId),
                            p.Path))).ToArray(),
                    pending.ExpectedRemoteHash, null, ct).ConfigureAwait(false);
            // Counts the distinct paths, ignoring case, that the restore touches. For example,
            // incoming targets A and B plus discovered B and C give 3. Running Incoming here also
            // rejects a plan whose targets fall outside the allowed directories before it is
            // cached.
            var changed = Incoming(game, copy, found, stage).Select(p => p.Target)
                .Concat(found.Paths).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            _restoreChoices.Add(backupId,
                new RestoreChoice(game, copy, changed, folder));
            return new RestorePlan(true,
                "De valgte aktuelle saves er bevaret til din bekræftelse.", game.Id,
                changed);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                       or ArgumentException or InvalidDataException
                                       or UnauthorizedAccessException or Win32Exception)
        {
            return new RestorePlan(false, ex.Message, null, 0);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SaveResult> RestoreAsync(string manifestGame, string backupId,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Without a plan for this backup id and game, the caller must plan again.
            if (!_restoreChoices.TryGetValue(backupId, out var choice) ||
                choice.Game.Id != manifestGame)
                return new SaveResult(false,
                    "Gendannelsen kræver en ny forhåndsvisning og bekræftelse.");
            var game = choice.Game;
            var stage = new PlayerSaveOutbox(choice.Folder);
            ValidateRestore(game, choice.Pending);
            var found = await DiscoverAsync(game, ct).ConfigureAwait(false);
            // The current disk files are captured before replacement, so they are kept as
            // progress.
            await Capture(game, found, ct).ConfigureAwait(false);
            var selectedRun = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(
                choice.Pending.Payload).Id;
            if (!Index.SavedGames(game.Id, CurrentProfile.Id, true).Any(p => p.Id == selectedRun))
                Profiles.SelectRun(CurrentProfile.Id, GameKey(game), selectedRun);
            // Replacement, a second capture of the restored files, the acknowledgement and removal
            // of the staged payload all happen inside this try block. On any failure the stage is
            // marked uncertain, and the plan stays in _restoreChoices.
            stage.BeginPublication(choice.Pending.OperationId, Library);
            try
            {
                await Workspace.ReplaceAsync(Active(game,
                        PendingDocument(choice.Pending),
                        Guid.NewGuid().ToString("N")),
                    Incoming(game, choice.Pending, found, stage), found.Paths,
                    Allowed(found), ct).ConfigureAwait(false);
                // Capturing again records the restored files as the run's new current progress.
                await Capture(game,
                    await DiscoverAsync(game, ct).ConfigureAwait(false), ct)
                    .ConfigureAwait(false);
                var selected = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(
                    choice.Pending.Payload);
                stage.Acknowledge(new CurrentSaveReceipt(choice.Pending.OperationId,
                    Library, selected.Id, choice.Pending.PayloadHash,
                    PlayerSaveOutbox.FilesFingerprint(choice.Pending.Files),
                    selected.Progress[0].Id));
                // Removal is given the pending file list, and the staged copy is removed only
                // after the acknowledgement.
                using var verifiedRemoval = new VerifiedLocalSaveRemoval(
                    stage.PayloadRoot(choice.Pending.OperationId),
                    choice.Pending.Files);
                verifiedRemoval.Remove();
                _restoreChoices.Remove(backupId);
                requestSync?.Invoke();
                return new SaveResult(true, "De valgte aktuelle saves er gendannet.");
            }
            catch
            {
                stage.MarkUncertain(choice.Pending.OperationId, Library);
                throw;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                       or ArgumentException or InvalidDataException
                                       or UnauthorizedAccessException or Win32Exception)
        {
            return new SaveResult(false, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A staged restore: its game, the pending copy in the preview outbox, the change count shown
    /// to the user, and the preview folder.
    /// </summary>
    private sealed record RestoreChoice(Game Game, PendingCurrentSave Pending,
        int ChangedItems, string Folder);
}
