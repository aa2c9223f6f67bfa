/*
 * Keeps a game's file-based saves as named playthroughs per profile and game, stored as revisions
 * in a PlaythroughLibrary. Registry saves, version listing, restore planning, restore and download
 * all go through the ProfiledCartridgeSaves passed in as legacy. Capturing discovers the save
 * files, hashes them under portable root-relative paths, backs them up with a client rooted in a
 * per-game working folder, and records a revision whose parent is the one last applied. Applying
 * maps a revision's portable paths back onto this device's folders and passes the restore to
 * ProfileSaveWorkspace, which records which profile owns the live saves. Switching operations
 * capture unsaved progress first and throw SaveConflictException while a playthrough has more than
 * one head, until ResolveAsync merges them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorroVel;

/// <summary>
/// Adds shared playthroughs and explicit profiles to a game's own Ludusavi backup.
/// The existing save system still owns restore, backup, and comparison.
/// </summary>
public sealed class PlaythroughSaves :
	ICartridgePlaythroughs,
	ICartridgeSaves,
	ICartridgeSaveProfiles,
	ICartridgeSaveDiscovery,
	ICartridgeSaveConfiguration
{
	/// <summary>
	/// Runs the given action when disposed, so ForProfile can hand back a using-able handle that
	/// undoes its override.
	/// </summary>
	sealed class Scope(Action action) : IDisposable
	{
		public void Dispose() => action();
	}

	string _dataRoot;
	Func<string, ICartridgeSaves> _createClient;
	ProfiledCartridgeSaves _legacy;
	PlaythroughLibrary _library;
	Func<CartridgeProfile> _activeProfile;
	Func<Game, IReadOnlyDictionary<string, string>>? _pathRoots;
	/// <summary>
	/// Per-async-flow profile override, so concurrent operations can each run under a different
	/// profile without touching shared state.
	/// </summary>
	readonly AsyncLocal<CartridgeProfile?> _profile = new();
	public PlaythroughSaves(
		string dataRoot,
		Func<string, ICartridgeSaves> createClient,
		ProfiledCartridgeSaves legacy,
		PlaythroughLibrary library,
		Func<CartridgeProfile>? activeProfile = null,
		Func<Game, IReadOnlyDictionary<string, string>>? pathRoots = null)
	{
		_dataRoot = dataRoot;
		_createClient = createClient;
		_legacy = legacy;
		_library = library;
		_activeProfile = activeProfile!;
		_pathRoots = pathRoots;
	}
	ProfileSaveWorkspace Workspace => new(_dataRoot);
	/// <summary>
	/// Resolves in order: a ForProfile override, then the optional delegate (it may be null, hence
	/// the conditional invoke), then the default profile for the data root.
	/// </summary>
	public CartridgeProfile CurrentProfile =>
		_profile.Value ?? _activeProfile?.Invoke() ?? SaveProfile.ForSaves(_dataRoot);
	/// <summary>
	/// Remembers the previous override and restores it on dispose, so nested scopes unwind back to
	/// the outer profile.
	/// </summary>
	public IDisposable ForProfile(CartridgeProfile profile)
	{
		var before = _profile.Value;
		_profile.Value = profile;
		return new Scope(() => _profile.Value = before);
	}

	/// <summary>
	/// Per-game working folder. DiscoverAsync and ConfigureAsync run through a client rooted here,
	/// and capture archives are created beneath it.
	/// </summary>
	string Working(Game game) =>
		Path.Combine(_dataRoot, "playthrough-working", GameSaveSettingsStore.Key(game.Id));

	ICartridgeSaves Client(Game game) => _createClient(Working(game));
	string KnownFoldersPath(Game game) => Path.Combine(_dataRoot, "playthrough-state", GameSaveSettingsStore.Key(game.Id) + "-folders.json");
	/// <summary>
	/// Identity key shared across devices. It is computed once and then read back from the identity
	/// file, so later metadata or title changes do not move the game to a new key.
	/// </summary>
	public string GameKey(Game game)
	{
		var path = Path.Combine(_dataRoot, "playthrough-state", GameSaveSettingsStore.Key(game.Id) + "-identity.json");
		var existing = PlaythroughLibrary.Read<string>(path);
		if (existing is not null) return existing;
		var metadata = GameMetadataStore.Load(game.Id);
		// A metadata source id of 42 gives "rawg:42". Without one, a title of " Hades " gives
		// "title:HADES".
		var key = metadata?.SourceId is { } id ? "rawg:" + id : "title:" + game.Name.Normalize().Trim().ToUpperInvariant();
		SaveBackupSettingsStore.WriteJson(path, key);
		return key;
	}
	/// <summary>
	/// Named folder roots used to turn absolute save paths into portable ones and back. A supplied
	/// delegate replaces the whole default set.
	/// </summary>
	IReadOnlyDictionary<string, string> Roots(Game game)
	{
		if (_pathRoots is not null) return _pathRoots(game);
		var r = new Dictionary<string, string> {
			["documents"] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
			["roaming"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			["local"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			["home"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
			["shared"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			["public"] = Environment.GetEnvironmentVariable("PUBLIC") ?? "",
			["install"] = game.InstallPath
		};
		var custom = new GameSaveSettingsStore(_dataRoot).Load(game.Id);
		if (custom is not null && custom.Enabled) r["custom"] = custom.Folder;
		// Drops roots that are not absolute, such as an unset PUBLIC variable that became an empty
		// string, and normalizes the rest so the prefix tests compare canonical paths.
		return r.Where(p => Path.IsPathFullyQualified(p.Value))
			.ToDictionary(p => p.Key, p => Path.GetFullPath(p.Value));
	}
	/// <summary>
	/// Converts an absolute save path into "rootKey/relative/path" with forward slashes, so the
	/// same logical path can be resolved on another device.
	/// </summary>
	string Logical(Game game, string path)
	{
		path = ProfileSaveWorkspace.Validate(path);
		// The custom root wins first, then the longest root. So C:\Users\a\Documents\G\s.sav
		// becomes "documents/G/s.sav" rather than "home/Documents/G/s.sav". Adding the separator
		// keeps a root from matching a sibling folder that shares its prefix.
		foreach (var root in Roots(game).OrderByDescending(p => p.Key == "custom").ThenByDescending(p => p.Value.Length))
			if (path.StartsWith(Path.TrimEndingDirectorySeparator(root.Value) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				return root.Key + "/" + Path.GetRelativePath(root.Value, path).Replace('\\', '/');
		throw new InvalidOperationException("Vælg spillets save-mappe under Saveindstillinger, så fremskridtene kan bruges på dine andre enheder.");
	}
	/// <summary>
	/// Reverses Logical for every file in a revision, refusing any target that would fall outside
	/// folders known to hold this game's saves.
	/// </summary>
	Dictionary<string, string> Targets(Game game, PlaythroughRevision revision, SaveDiscovery discovery)
	{
		var roots = Roots(game);
		// Known folders are the discovered folders, folders remembered by earlier captures, and
		// the directories of discovered files that currently exist. Relative entries are
		// discarded.
		var knownFolders = (discovery.Folders ?? Array.Empty<string>())
			.Concat(PlaythroughLibrary.Read<string[]>(KnownFoldersPath(game)) ?? Array.Empty<string>())
			.Concat(discovery.Paths.Where(File.Exists).Select(Path.GetDirectoryName).OfType<string>())
			.Where(Path.IsPathFullyQualified).ToArray();
		var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var file in revision.Progress)
		{
			// Splits only at the first slash. "documents/G/s.sav" gives root "documents" and
			// "G/s.sav", and a path with no slash is rejected.
			var p = file.Path.Split('/', 2);
			if (p.Length != 2 || !roots.TryGetValue(p[0], out var root))
				throw new InvalidOperationException("Save-mappen skal vælges på denne pc, før gennemspilningen kan åbnes.");
			var target = ProfileSaveWorkspace.Validate(PlaythroughLibrary.SafeChild(root, p[1]));
			// The target must lie strictly inside a known folder and must not overlap the app's
			// data root, so a restore cannot write into the library's own state.
			if (!knownFolders.Any(folder => target.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ||
				SaveBackupSettingsStore.Overlaps(target, _dataRoot))
				throw new InvalidOperationException("Denne gennemspilning bruger en anden saveplacering. Vælg spillets save-mappe under Saveindstillinger.");
			var backupFolder = new SaveBackupSettingsStore(_dataRoot).Load().Destination;
			if (backupFolder is not null && SaveBackupSettingsStore.Overlaps(target, backupFolder))
				throw new InvalidOperationException("Aktive saves skal ligge uden for den fælles backupmappe.");
			targets.Add(file.Path, target);
		}
		// Two different logical paths that resolve to one file would make the restore ambiguous.
		// The check runs before anything is written, so no progress is switched.
		if (targets.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != targets.Count)
			throw new System.IO.InvalidDataException("To saves peger på samme fil. Ingen fremskridt er skiftet.");
		return targets;
	}
	/// <summary>
	/// Builds the current progress snapshot: each discovered save's logical path, absolute source,
	/// hash and length.
	/// </summary>
	async Task<ProgressFile[]> ProgressAsync(Game game, SaveDiscovery discovery, CancellationToken ct)
	{
		if (!discovery.Known) throw new InvalidOperationException("Vælg spillets save-mappe under Saveindstillinger først.");
		var files = new List<ProgressFile>();
		// Paths are deduplicated case-insensitively. A discovered path that has vanished is
		// treated as the game still writing, and the whole capture fails rather than recording a
		// partial snapshot.
		foreach (var portableSource in discovery.Paths.Distinct(StringComparer.OrdinalIgnoreCase))
		{
			var source = ProfileSaveWorkspace.Validate(portableSource);
			if (!File.Exists(source))
				throw new IOException("Spillets saves ændres stadig. Luk spillet og prøv igen.");
			files.Add(new(Logical(game, source), source, await PlaythroughLibrary.HashAsync(source, ct), new FileInfo(source).Length));
		}
		// Adds this capture's directories to the remembered folder list, so a later restore still
		// accepts them when discovery finds no files there.
		var folders = (PlaythroughLibrary.Read<string[]>(KnownFoldersPath(game)) ?? Array.Empty<string>())
			.Concat(files.Select(f => Path.GetDirectoryName(f.Source)!)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		SaveBackupSettingsStore.WriteJson(KnownFoldersPath(game), folders);
		// Ordinal sorting gives a stable order, which the SequenceEqual check in CaptureAsync
		// relies on when comparing two snapshots.
		return files.OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
	}
	(PlaythroughRevision, string)? Find(string? id) => id is null ? null :
		_library.Scan().Where(x => x.Item1.Id == id).Select(x => ((PlaythroughRevision, string)?)x).SingleOrDefault();
	/// <summary>
	/// Every revision gets a fresh random id, this device's id and name, the current UTC time, an
	/// empty archive list and the profile's player-group members. The playthrough id, name and
	/// parents come from the caller.
	/// </summary>
	PlaythroughRevision New(Game game, CartridgeProfile profile, string run, string name, string[] parents, ProgressFile[] progress, string? manifest = null, string? backup = null) =>
		new(1, Guid.NewGuid().ToString("N"), parents, profile.Id, profile.Name, GameKey(game), game.Name, run, name,
			_library.DeviceId, _library.DeviceName, DateTimeOffset.UtcNow, progress, manifest, backup, Array.Empty<ArchiveFile>(),
			new PlayerGroups(_dataRoot).Members(profile.Id));

	/// <summary>
	/// Picks the next free name among this profile's existing playthroughs for the game.
	/// </summary>
	string DefaultName(Game game, string profileId) =>
		PlaythroughNames.Next(List(game).Where(c => c.ProfileId == profileId).Select(c => c.Name));
	/// <summary>
	/// Records the live saves as a new revision when they differ from the applied one. Returns
	/// early when nothing has changed or a shared starting point matches.
	/// </summary>
	async Task<SaveResult> CaptureAsync(Game game, CancellationToken ct)
	{
		if (Workspace.NeedsRecovery(game.Id))
			throw new InvalidOperationException("Reparer det afbrudte skift under Gemte spil først.");
		var discovery = await DiscoverAsync(game, ct);
		var progress = await ProgressAsync(game, discovery, ct);
		// An applied id that cannot be found in the library means its history is gone. The capture
		// stops rather than starting an unrelated chain over the live saves.
		var applied = Find(_library.Applied(game.Id));
		if (_library.Applied(game.Id) is not null && applied is null)
			throw new System.IO.InvalidDataException("Den indlæste gennemspilnings historik mangler. Dine aktive saves er bevaret; kontrollér den lokale backup.");
		// Progress belongs to the applied revision's profile, else to the workspace's recorded
		// owner. A group profile is never used as owner; the active profile stands in for it.
		var owner = applied?.Item1.ProfileId is { } owned ? new CartridgeProfile(owned, applied!.Value.Item1.ProfileName)
			: Workspace.Owner(game.Id) ?? (PlayerGroups.IsGroup(CurrentProfile.Id) ? SaveProfile.Active(_dataRoot) : CurrentProfile);
		// With no applied revision and no files, there is nothing to record, and success is
		// reported without writing a revision.
		if (applied is null && progress.Length == 0)
			return new SaveResult(true, "Ingen fremskridt endnu · " + owner.Name);
		if (applied is null)
		{
			// Every device first initializes the same level before its own progress exists.
			// Match that shared starting point before asking about ordinary play time.
			var initial = _library.Scan().Select(x => x.Item1)
				.Where(r => r.ProfileId == owner.Id && r.GameKey == GameKey(game))
				.GroupBy(r => r.PlaythroughId).SelectMany(PlaythroughLibrary.Heads)
				.Where(r => PlaythroughLibrary.SameProgress(r, progress)).ToArray();
			// Only an unambiguous match is adopted. Zero or several matching heads fall through to
			// recording a new revision.
			if (initial.Length == 1)
			{
				Workspace.Adopt(game, owner);
				_library.Applied(game.Id, initial[0].Id);
				if (_library.Selected(owner.Id, GameKey(game)) is null)
					_library.Select(owner.Id, GameKey(game), initial[0].PlaythroughId);
				return new SaveResult(true, SaveStatusText.Saved(owner.Name));
			}
		}
		// Unchanged progress since the last apply needs no new revision.
		if (applied is { } existing && PlaythroughLibrary.SameProgress(existing.Item1, progress))
			return new SaveResult(true, SaveStatusText.Saved(owner.Name));
		// Continues the applied playthrough under its name, or starts a new one with a generated
		// name.
		var run = applied?.Item1.PlaythroughId ?? Guid.NewGuid().ToString("N");
		var name = applied?.Item1.Name ?? DefaultName(game, owner.Id);
		string? archive = null;
		SaveResult? result = null;
		string? backupId = null;
		if (progress.Length > 0)
		{
			// A fresh, uniquely named archive folder per capture, so the backup below contains
			// exactly this snapshot.
			archive = Path.Combine(Working(game), Guid.NewGuid().ToString("N"));
			var client = _createClient(archive);
			result = await client.BackupAsync(game, ct);
			if (!result.Success) return result;
			var versions = await client.ListVersionsAsync(game, ct);
			// A fresh folder should hold one version. Any other count means the archive cannot be
			// tied to this revision.
			if (versions.Count != 1) throw new IOException("Gennemspilningen kunne ikke sikkerhedskopieres entydigt.");
			backupId = versions[0].Id;
			// Rediscovering and rehashing after the backup detects the game writing saves during
			// the copy. The revision is then refused rather than pairing mismatched hashes and
			// archive.
			var progressAfterBackup = await ProgressAsync(game, await DiscoverAsync(game, ct), ct);
			if (!progress.SequenceEqual(progressAfterBackup)) throw new IOException("Spillet ændrede saves under kopieringen. Luk spillet og prøv igen.");
		}
		var revision = await _library.AddAsync(
			New(game, owner, run, name, applied is null ? Array.Empty<string>() : new[] { applied.Value.Item1.Id },
				progress, result?.ManifestGame, backupId), archive, ct);
		Workspace.Adopt(game, owner);
		_library.Applied(game.Id, revision.Item1.Id);
		if (_library.Selected(owner.Id, GameKey(game)) is null)
			_library.Select(owner.Id, GameKey(game), run);
		// The temporary archive is deleted only when it lies inside this game's working folder.
		// Failure to delete does not fail the capture.
		if (archive is not null && Path.GetFullPath(archive).StartsWith(Path.GetFullPath(Working(game)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			try { PlaythroughLibrary.CheckPath(archive); Directory.Delete(archive, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		return new SaveResult(true, SaveStatusText.Saved(owner.Name));
	}
	/// <summary>
	/// Registry-based saves go to the legacy store under the owning profile. Expected I/O and
	/// validation exceptions become a failed result carrying their message instead of propagating.
	/// </summary>
	public async Task<SaveResult> BackupAsync(Game game, CancellationToken ct = default)
	{
		try
		{
			if ((await DiscoverAsync(game, ct)).Paths.Any(p => p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase)))
				using (_legacy.ForProfile(Workspace.Owner(game.Id) ?? CurrentProfile))
					return await _legacy.BackupAsync(game, ct);
			return await CaptureAsync(game, ct);
		}
		catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
		{ return new SaveResult(false, e.Message); }
	}
	/// <summary>
	/// Resuming is allowed when nobody owns the live saves or the current profile already does.
	/// </summary>
	public bool CanResume(Game game)
	{
		var owner = Workspace.Owner(game.Id);
		return owner is null || owner.Id == CurrentProfile.Id;
	}
	/// <summary>
	/// Brings the live saves in line with the current profile's selected playthrough before play.
	/// Order matters: capture, import legacy archives, sync, create if needed, then apply.
	/// </summary>
	public async Task PrepareAsync(Game game, CancellationToken ct)
	{
		var profile = CurrentProfile;
		var discovery = await DiscoverAsync(game, ct);
		if (!discovery.Known || discovery.Paths.Any(p => p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase)))
		{
			// Registry and not-yet-chosen saves remain compatible with the single legacy
			// folder. Once a normal file-based playthrough tree exists, custom and
			// code-configured saves also use it rather than switching systems by device.
			var owner = Workspace.Owner(game.Id);
			// Registry or unknown saves stay in the legacy folder only for a single non-group
			// profile that owns them or finds them unowned, and only while no playthrough exists
			// for the game.
			if (!PlayerGroups.IsGroup(profile.Id) &&
				(owner is null || owner.Id == profile.Id) &&
				!List(game).Any())
			{ Workspace.Adopt(game, profile); return; }
			throw new InvalidOperationException("Vælg spillets save-mappe under Saveindstillinger, før du skifter gennemspilning eller profil.");
		}
		// Anything applied, discovered or owned is captured first, so switching never overwrites
		// unrecorded progress.
		if (_library.Applied(game.Id) is not null || discovery.Paths.Count > 0 || Workspace.Owner(game.Id) is not null)
		{
			var captured = await CaptureAsync(game, ct);
			if (!captured.Success) throw new IOException(captured.Status);
		}
		await ImportLegacyAsync(game, ct);
		await SyncAsync(ct);
		var mine = List(game).Where(c => c.ProfileId == profile.Id).ToArray();
		if (mine.Length == 0)
		{
			await CreateAsync(game, DefaultName(game, profile.Id), null, ct);
			mine = List(game).Where(c => c.ProfileId == profile.Id).ToArray();
		}
		// Uses the profile's selected playthrough, or the first in List order.
		var choice = mine.FirstOrDefault(c => c.Selected) ?? mine[0];
		_library.Select(profile.Id, GameKey(game), choice.Id);
		// Several heads mean devices diverged, and ResolveAsync must pick one before the saves can
		// be applied.
		if (choice.Branches.Count != 1) throw new SaveConflictException();
		await ApplyAsync(game, choice.Branches[0].Id, ct);
	}
	/// <summary>
	/// Restores a revision onto this device's save folders through the workspace, which keeps what
	/// it needs for RecoverAsync if the swap is interrupted.
	/// </summary>
	async Task ApplyAsync(Game game, string revisionId, CancellationToken ct)
	{
		if (Workspace.NeedsRecovery(game.Id))
			throw new InvalidOperationException("Reparer det afbrudte skift under Gemte spil først.");
		// Already applied: nothing to restore.
		if (_library.Applied(game.Id) == revisionId) return;
		var fetched = Find(revisionId) ?? throw new InvalidOperationException("Gennemspilningen er ikke hentet endnu.");
		// Only the current profile's revisions for this game may be applied. Another profile's
		// playthrough must be copied first with CreateAsync.
		if (fetched.Item1.ProfileId != CurrentProfile.Id || fetched.Item1.GameKey != GameKey(game))
				throw new InvalidOperationException("Vælg en gennemspilning fra din egen profil, eller lav en kopi.");
			await _library.VerifyAsync(fetched.Item1, fetched.Item2, ct);
		var discovery = await DiscoverAsync(game, ct);
		var targets = Targets(game, fetched.Item1, discovery);
		// The archive sits in the revision's Ludusavi subfolder. The client is called once with
		// true before the swap and again with false inside the workspace's replace callback.
		var client = (IPortableSaveArchive)_createClient(Path.Combine(fetched.Item2, "Ludusavi"));
		await client.RestorePortableAsync(fetched.Item1, targets, ct, true);
		// The previous and new applied ids are passed along, so the workspace can record the
		// switch.
		await Workspace.ReplaceAsync(game, CurrentProfile, discovery, targets.Values.ToArray(),
				() => client.RestorePortableAsync(fetched.Item1, targets, ct, false), ct,
				_library.Applied(game.Id), revisionId);
	}
	public Task RecoverAsync(Game game, CancellationToken ct) => Workspace.RecoverAsync(game, ct);
	/// <summary>
	/// Reads the identity file directly instead of calling GameKey, so this query never creates it.
	/// A game never captured simply returns null.
	/// </summary>
	public SavedGameChoice? CurrentSavedGame(Game game)
	{
		var profile = CurrentProfile;
		var key = PlaythroughLibrary.Read<string>(Path.Combine(_dataRoot, "playthrough-state", GameSaveSettingsStore.Key(game.Id) + "-identity.json"));
		if (key is null || _library.Selected(profile.Id, key) is not { } selected) return null;
		var versions = _library.Scan().Select(x => x.Item1)
			.Where(r => r.GameKey == key && r.ProfileId == profile.Id && r.PlaythroughId == selected).ToArray();
		if (versions.Length == 0) return null;
		var heads = PlaythroughLibrary.Heads(versions);
		return new SavedGameChoice(selected, heads[0].Name, profile.Id, profile.Name, true,
			heads.Select(r => new ProgressChoice(r.Id, r.DeviceName, r.CreatedUtc, r.Progress.Length)).ToArray());
	}
	/// <summary>
	/// One entry per profile and playthrough for this game, each listing its current heads. The
	/// current profile's entries come first, then the rest by profile name and playthrough name.
	/// </summary>
	public IReadOnlyList<SavedGameChoice> List(Game game) =>
		_library.Scan().Select(x => x.Item1)
			.Where(r => r.GameKey == GameKey(game)).GroupBy(r => (r.ProfileId, r.PlaythroughId))
			.Select(group =>
			{
				// The first head supplies the displayed name and profile.
				var heads = PlaythroughLibrary.Heads(group);
				var head = heads[0];
				return new SavedGameChoice(head.PlaythroughId, head.Name, head.ProfileId, head.ProfileName,
					_library.Selected(head.ProfileId, head.GameKey) == head.PlaythroughId,
					heads.Select(r => new ProgressChoice(r.Id, r.DeviceName, r.CreatedUtc, r.Progress.Length)).ToArray());
			})
			.OrderByDescending(r => r.ProfileId == CurrentProfile.Id)
			.ThenBy(r => r.ProfileName).ThenBy(r => r.Name).ToArray();

	/// <summary>
	/// Starts a new playthrough with no parents, either empty or seeded from another revision of
	/// the same game. That revision may belong to any profile, which is how another profile's
	/// progress is copied.
	/// </summary>
	public async Task CreateAsync(Game game, string name, string? copyRevision, CancellationToken ct)
	{
		PlaythroughLibrary.ValidateName(name);
		var discovery = await DiscoverAsync(game, ct);
		if (!discovery.Known || discovery.Paths.Any(p => p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase)))
			throw new InvalidOperationException("Dette spil kræver en kendt, filbaseret save-mappe for at have separate gennemspilninger.");
		var source = Find(copyRevision);
		// A copy id that is not found, or that belongs to another game, is rejected before
		// anything is added.
		if (copyRevision is not null && (source is null || source.Value.Item1.GameKey != GameKey(game)))
			throw new ArgumentException("Vælg en gennemspilning fra dette spil.");
		if (source is not null) await _library.VerifyAsync(source.Value.Item1, source.Value.Item2, ct);
		var run = Guid.NewGuid().ToString("N");
		var revision = New(game, CurrentProfile, run, name.Trim(), Array.Empty<string>(),
			source?.Item1.Progress ?? Array.Empty<ProgressFile>(), source?.Item1.ManifestGame,
			source?.Item1.BackupId);
		// A copy reuses the source's archive folder. An empty playthrough has none.
		await _library.AddAsync(revision, source is null ? null : Path.Combine(source.Value.Item2, "Ludusavi"), ct);
		_library.Select(CurrentProfile.Id, GameKey(game), run);
	}
	/// <summary>
	/// Switches the current profile to another of its own playthroughs, capturing live progress
	/// first.
	/// </summary>
	public async Task SelectAsync(Game game, string run, CancellationToken ct)
	{
		if (!List(game).Any(c => c.Id == run && c.ProfileId == CurrentProfile.Id))
			throw new ArgumentException("Gennemspilningen tilhører en anden profil.");
		// Never branch or discard unfinished progress merely because the player changes
		// selection. Direct switching keeps every existing branch intact.
		if (_library.Applied(game.Id) is not null || (await DiscoverAsync(game, ct)).Paths.Count > 0)
		{
			// A failed capture aborts the switch, so unrecorded progress is never overwritten.
			var captured = await CaptureAsync(game, ct);
			if (!captured.Success) throw new IOException(captured.Status);
		}
		var choice = List(game).Single(c => c.Id == run && c.ProfileId == CurrentProfile.Id);
		if (choice.Branches.Count != 1) throw new SaveConflictException();
		await ApplyAsync(game, choice.Branches[0].Id, ct);
		// The selection is stored only after the apply succeeds.
		_library.Select(CurrentProfile.Id, GameKey(game), run);
	}
	/// <summary>
	/// A rename adds a child revision with identical progress and archive instead of editing
	/// history. It requires a single head, like switching.
	/// </summary>
	public async Task RenameAsync(Game game, string run, string name, CancellationToken ct)
	{
		PlaythroughLibrary.ValidateName(name);
		var choice = List(game).Single(c => c.Id == run && c.ProfileId == CurrentProfile.Id);
		if (choice.Branches.Count != 1) throw new SaveConflictException();
		var source = Find(choice.Branches[0].Id)!.Value;
		var revision = await _library.AddAsync(New(game, CurrentProfile, run, name.Trim(),
			new[] { source.Item1.Id }, source.Item1.Progress, source.Item1.ManifestGame, source.Item1.BackupId),
			Path.Combine(source.Item2, "Ludusavi"), ct);
		// Moves the applied pointer to the renamed revision, so the next capture builds on it.
		if (_library.Applied(game.Id) == source.Item1.Id) _library.Applied(game.Id, revision.Item1.Id);
	}
	/// <summary>
	/// Merges diverged heads by keeping the chosen one. Each other head is preserved as its own new
	/// playthrough.
	/// </summary>
	public async Task ResolveAsync(Game game, string revisionId, CancellationToken ct)
	{
		var chosen = Find(revisionId) ?? throw new ArgumentException("De valgte fremskridt findes ikke.");
		if (chosen.Item1.ProfileId != CurrentProfile.Id || chosen.Item1.GameKey != GameKey(game))
			throw new ArgumentException("Kopiér først gennemspilningen til din egen profil.");
		var heads = PlaythroughLibrary.Heads(_library.Scan().Select(x => x.Item1)
			.Where(r => r.PlaythroughId == chosen.Item1.PlaythroughId && r.ProfileId == CurrentProfile.Id));
		// If the chosen revision is no longer a head, newer progress has arrived since the choice
		// was shown.
		if (!heads.Any(h => h.Id == revisionId)) throw new InvalidOperationException("Der er kommet nye fremskridt. Åbn Gemte spil igen.");
		foreach (var abandoned in heads.Where(h => h.Id != revisionId))
		{
			// The branch id is the first 32 hex characters of SHA-256 over "branch:" plus the
			// abandoned id. Repeating the resolve therefore finds the existing branch instead of
			// creating another.
			var branch = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("branch:" + abandoned.Id))).Substring(0, 32).ToLowerInvariant();
			if (!_library.Scan().Any(x => x.Item1.PlaythroughId == branch))
			{
				var source = Find(abandoned.Id)!.Value;
				// The branch name is the abandoned name cut to 30 characters, then " · ", then at
				// most 20 characters of the device name's slug.
				await _library.AddAsync(New(game, CurrentProfile, branch,
					(abandoned.Name.Length > 30 ? abandoned.Name[..30] : abandoned.Name) + " · " + PlaythroughLibrary.Slug(abandoned.DeviceName)[..Math.Min(20, PlaythroughLibrary.Slug(abandoned.DeviceName).Length)],
					Array.Empty<string>(), abandoned.Progress, abandoned.ManifestGame, abandoned.BackupId),
					Path.Combine(source.Item2, "Ludusavi"), ct);
			}
		}
		// The merge revision lists every head as a parent and carries the chosen progress, leaving
		// the playthrough with one head again.
		var resolved = await _library.AddAsync(New(game, CurrentProfile, chosen.Item1.PlaythroughId, chosen.Item1.Name,
			heads.Select(h => h.Id).ToArray(), chosen.Item1.Progress, chosen.Item1.ManifestGame, chosen.Item1.BackupId),
			Path.Combine(chosen.Item2, "Ludusavi"), ct);
		_library.Select(CurrentProfile.Id, GameKey(game), resolved.Item1.PlaythroughId);
	}
	/// <summary>
	/// Waits at most three seconds for library synchronization. Cancelling ct stops only the wait,
	/// never the sync itself.
	/// </summary>
	public async Task SyncAsync(CancellationToken ct)
	{
		// Started with CancellationToken.None on the thread pool, so the sync continues after a
		// timeout or cancelled wait.
		var network = Task.Run(() => _library.SynchronizeAsync(CancellationToken.None), CancellationToken.None);
		// Library browsing must not sit behind a hung network drive. Reconciliation
		// continues in the background.
		try { await network.WaitAsync(TimeSpan.FromSeconds(3), ct); }
		catch (TimeoutException) { /* The cartridge remains usable; a later menu open resumes sync. */ }
	}
	/// <summary>
	/// Unlike SyncAsync, this waits for the full synchronization and passes ct through.
	/// </summary>
	public Task SynchronizeAsync(CancellationToken ct) => _library.SynchronizeAsync(ct);
	/// <summary>
	/// Turns each profile's legacy archive into a first playthrough, unless the library already has
	/// progress for that profile and game.
	/// </summary>
	public async Task ImportLegacyAsync(Game game, CancellationToken ct)
	{
		foreach (var old in _legacy.ProfileArchives(game))
		{
			// This skip makes the import run at most once per profile and game.
			if (_library.Scan().Any(x => x.Item1.GameKey == GameKey(game) && x.Item1.ProfileId == old.Profile.Id))
				continue;
			var client = _createClient(old.Path);
			if (client is not LudusaviClient ludusavi) continue;
			var versions = await client.ListVersionsAsync(game, ct);
			if (versions.Count == 0) continue;
			// Only the newest legacy version is imported.
			var latest = versions.MaxBy(v => v.When)!;
			(string ManifestGame, ProgressFile[] Progress) imported;
			// Legacy paths are mapped through Logical. Registry saves cannot become portable and
			// are skipped for that profile.
			try { imported = await ludusavi.InspectLegacyAsync(game, latest.Id, path => Logical(game, path), ct); }
			catch (UnsupportedRegistrySaveException) { continue; }
			var revision = await _library.AddAsync(New(game, old.Profile, Guid.NewGuid().ToString("N"),
				DefaultName(game, old.Profile.Id), Array.Empty<string>(), imported.Progress,
				imported.ManifestGame, latest.Id), old.Path, ct);
			_library.Select(old.Profile.Id, GameKey(game), revision.Item1.PlaythroughId);
		}
	}
	public SaveBackupStatus? Status => _library.Status;
	/// <summary>
	/// Synchronizes briefly, then lets the legacy store download under the current profile.
	/// </summary>
	public async Task<string?> DownloadAsync(Game game, CancellationToken ct)
	{
		await SyncAsync(ct);
		using var profile = _legacy.ForProfile(CurrentProfile);
		return await _legacy.DownloadAsync(game, ct);
	}
	/// <summary>
	/// Discovery runs through the client rooted in the game's working folder.
	/// </summary>
	public Task<SaveDiscovery> DiscoverAsync(Game game, CancellationToken ct) =>
		((ICartridgeSaveDiscovery)Client(game)).DiscoverAsync(game, ct);
	/// <summary>
	/// A chosen save folder inside the shared backup destination is rejected. A null folder skips
	/// the check and is passed through.
	/// </summary>
	public Task<SaveResult> ConfigureAsync(Game game, string? folder, CancellationToken ct)
	{
		if (folder is not null)
		{
			var backup = new SaveBackupSettingsStore(_dataRoot).Load().Destination;
			if (backup is not null && SaveBackupSettingsStore.Overlaps(folder, backup))
				throw new ArgumentException("Save-mappen må ikke ligge i backupmappen.");
		}
		return ((ICartridgeSaveConfiguration)Client(game)).ConfigureAsync(game, folder, ct);
	}
	/// <summary>
	/// Each of these three runs the legacy call with the current profile set through the legacy
	/// store's own scope.
	/// </summary>
	public Task<IReadOnlyList<BackupVersion>> ListVersionsAsync(Game game, CancellationToken ct = default)
	{ using var _ = _legacy.ForProfile(CurrentProfile); return _legacy.ListVersionsAsync(game, ct); }
	public Task<RestorePlan> PlanRestoreAsync(Game game, string backupId, CancellationToken ct = default)
	{ using var _ = _legacy.ForProfile(CurrentProfile); return _legacy.PlanRestoreAsync(game, backupId, ct); }
	public Task<SaveResult> RestoreAsync(string manifestGame, string backupId, CancellationToken ct = default)
	{ using var _ = _legacy.ForProfile(CurrentProfile); return _legacy.RestoreAsync(manifestGame, backupId, ct); }
}
