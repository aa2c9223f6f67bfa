/*
 * Keeps one folder per game under a library root, each holding a JSON identity manifest that lists
 * base and patch packages with file sizes and fingerprints. A cache file in the data root maps
 * game and package ids to absolute paths. Scan walks the tree, reattaches moved base files by size
 * and fingerprint, and stages the results that ApplyScanCore turns into catalog entries and
 * rewritten manifests. Organize, PublishCore, Rename and RepairPatchPublication relocate archives
 * and package folders through Move, which records an intent file before and after each move so
 * RecoverMoves can finish the bookkeeping after an interruption. The public mutating methods first
 * take an exclusive lock file in the root.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace LorroVel;
/// <summary>
/// Keeps every directly discovered game in one current folder and provably
/// reattaches downloads, regardless of filenames or arrival order.
/// </summary>
public sealed class GameFolderLibrary(string dataRoot, GameCatalog games, StoreCatalog store) {
	/// <summary>
	/// Web defaults with indentation; the same options read and write manifests, and SaveManifest
	/// compares serialized text against the file to skip unchanged writes.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
	public const string ManifestName = "cartridge-game.json";
	private readonly string dataRoot = dataRoot;
	private readonly GameCatalog games = games;
	private readonly StoreCatalog store = store;
	/// <summary>
	/// Folders staged by Scan with rebound manifests, consumed and cleared by ApplyScanCore; a
	/// deferred Scan and its ApplyScan must use the same instance, and a second Scan replaces what
	/// is staged.
	/// </summary>
	private IReadOnlyList<GameFolder> _pendingImport = [];
	/// <summary>
	/// Dictionary of "game:&lt;resolved id&gt;" to folder path and package id to package path; it
	/// can hold entries for several roots, and SavePaths replaces only those under the given root.
	/// </summary>
	private string Cache => Path.Combine(dataRoot, "game-folder-paths.json");

	/// <summary>
	/// Validates a folder's manifest and throws InvalidDataException on the first broken rule; the
	/// 4 MiB size cap is checked before the text is read.
	/// </summary>
	public static GameFolderManifest Read(string folder) {
			GameFilePaths.EnsureNoLinks(folder);
		var path = Path.Combine(folder, ManifestName);
			if (new FileInfo(path).Length > 4 * 1024 * 1024) {
				throw new InvalidDataException("Spilmetadatafilen er for stor.");
			}
			var manifest = JsonSerializer.Deserialize<GameFolderManifest>(File.ReadAllText(path), Json)
			    ?? throw new InvalidDataException("Spilmetadata mangler.");
			// Format must be 1, the game id non-blank, at most 200 characters and free of control
			// characters, the display name at most 120, the source and packages present, at most
			// 2000 packages, and an optional sort name at most 120 characters without control
			// characters.
			if (manifest.Format != 1
		    || string.IsNullOrWhiteSpace(manifest.GameId) || manifest.GameId.Length > 200
		    || manifest.GameId.Any(char.IsControl)
		    || string.IsNullOrWhiteSpace(manifest.DisplayName) || manifest.DisplayName.Length > 120
		    || string.IsNullOrWhiteSpace(manifest.SourceTitle) || manifest.Source is null
			    || manifest.Packages is null || manifest.Packages.Count > 2000
			    || manifest.SortName is { } sortName && (sortName.Length > 120 || sortName.Any(char.IsControl))) {
			throw new InvalidDataException("Spilmappens identitet er ugyldig.");
			}
			// Called only for its validation; the returned link is discarded.
			if (manifest.Source.Url is not null) StoreLinks.Page(manifest.Source.Url);
			// Post id and URL must come together or both be absent; one without the other is
			// rejected.
			if (manifest.Source.PostId.HasValue == (manifest.Source.Url is null)) {
				throw new InvalidDataException("Spilmappens kilde er ufuldstændig.");
			}
		// Ordinal set, so a package id listed twice in the same manifest is rejected, while ids
		// differing only in case are both accepted.
		var ids = new HashSet<string>(StringComparer.Ordinal);
		foreach (var package in manifest.Packages) {
			// Package ids are limited to ASCII letters, digits and hyphens, at most 100
			// characters, the kind must be base or patch, and at least one file is required.
			if (package is null || string.IsNullOrWhiteSpace(package.PackageId) || package.PackageId.Length > 100
			    || package.PackageId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-') || !ids.Add(package.PackageId)
		        || package.Kind is not ("base" or "patch") || package.Files is null || package.Files.Count == 0) {
			throw new InvalidDataException("Spilmappen har ugyldige pakker.");
			}
			// The resolved path is discarded; the call serves as a check that the relative path
			// resolves under the folder.
			PackagePaths.SafeFile(folder, package.Path);
			foreach (var file in package.Files) {
				if (file is null || file.Fingerprint is null) throw new InvalidDataException("Pakkens filidentitet mangler.");
				PackagePaths.SafeFile(folder, file.Path);
				// A file fingerprint is accepted in either hashed form, and the literal
				// "unchecked" is accepted only in patch packages, which is what PublishCore writes
				// for patch files.
				if (file.Bytes < 0 || (!ValidFingerprint(file.Fingerprint) &&
				    !(package.Kind == "patch" && file.Fingerprint == "unchecked"))) {
					throw new InvalidDataException("Pakkens filidentitet er ugyldig.");
				}
			}
			// Either a single-file base package whose file path equals the package path (a ZIP as
			// Organize registers it), or every file path must lie under the package path, e.g.
			// package "Grundspil/Cartridge-x" with file "Grundspil/Cartridge-x/setup.bin".
			if (!(package.Kind == "base" && package.Files.Count == 1 && package.Files[0].Path.Equals(package.Path, StringComparison.OrdinalIgnoreCase))
			    && package.Files.Any(f => !f.Path.StartsWith(package.Path.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))) {
				throw new InvalidDataException("Filernes identitet peger uden for den tilknyttede pakke.");
			}
		}
			return manifest;
		}
	/// <summary>
	/// Sampled form is the 17-character prefix plus 64 hex digits (81 characters); the full form is
	/// the 7-character prefix plus 64 (71). IsHexDigit accepts either letter case.
	/// </summary>
	private static bool ValidFingerprint(string value) =>
		value.StartsWith("sample-sha256-v1:", StringComparison.Ordinal)
			? value.Length == 81 && value[17..].All(Uri.IsHexDigit)
			: value.StartsWith("sha256:", StringComparison.Ordinal)
				&& value.Length == 71 && value[7..].All(Uri.IsHexDigit);

	/// <summary>
	/// Depth-first walk with an explicit stack. A directory holding a manifest is a game folder and
	/// is not searched further; a directory with cartridge-package.json is a package folder and is
	/// also not entered. Reparse-point children and the incoming directory are skipped.
	/// </summary>
	public IReadOnlyList<GameFolder> Discover(string root, CancellationToken ct = default) {
		var folders = new List<GameFolder>();
		var pending = new Stack<string>();
		pending.Push(root);
		while (pending.TryPop(out var current)) {
			ct.ThrowIfCancellationRequested();
			GameFilePaths.EnsureNoLinks(current);
			if (File.Exists(Path.Combine(current, ManifestName))) folders.Add(new(current, Read(current)));
			else if (!File.Exists(Path.Combine(current, "cartridge-package.json")))
				foreach (var child in Directory.EnumerateDirectories(current))
					if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0
					    && !Path.GetFileName(child).Equals(".cartridge-incoming", StringComparison.OrdinalIgnoreCase))
						pending.Push(child);
		}
		// Two folders whose ids resolve to the same game abort discovery, so the SingleOrDefault
		// lookups callers run on the result never meet a duplicate.
		if (folders.GroupBy(f => games.ResolveId(f.Manifest.GameId)).Any(g => g.Count() > 1))
			throw new InvalidDataException("Flere mapper har samme spil-ID. Vælg den rigtige mappe før scan.");
		return folders;
	}
	/// <summary>
	/// Under the root lock, finishes interrupted moves, discovers and rebinds every folder, and
	/// reports each base package as an archive. Size is the sum of its file sizes. The timestamp
	/// comes from the file or package manifest, or is DateTime.MinValue when the package is
	/// missing.
	/// </summary>
	public IReadOnlyList<GameArchive> Scan(string root, CancellationToken ct = default, bool deferImport = false) { using var _ = Lock(root); RecoverMoves(root);
		var folders = Discover(root, ct); var result = new List<GameArchive>();
		var pending = new List<GameFolder>();
		foreach (var original in folders) {
			ct.ThrowIfCancellationRequested(); var manifest = Rebind(original, ct);
			pending.Add(original with { Manifest = manifest });
			foreach (var package in manifest.Packages) {
				var path = PackagePaths.SafeFile(original.Path, package.Path);
				if (package.Kind != "base") continue;
				// Available when the path is a file (a ZIP) or a directory containing a package
				// manifest.
				var available = File.Exists(path) ||
				    (Directory.Exists(path) && File.Exists(Path.Combine(path, "cartridge-package.json")));
				result.Add(new(games.ResolveId(manifest.GameId), path, package.Files.Sum(f => f.Bytes),
					    available ? File.GetLastWriteTimeUtc(File.Exists(path) ? path : Path.Combine(path, "cartridge-package.json")) : DateTime.MinValue,
					    available, package.PackageId, package.Version, package.Variant));
			}
		}
		_pendingImport = pending;
		// With deferImport the caller can inspect the result and commit later through ApplyScan;
		// the lock is released in between, so ApplyScanCore reads every manifest again.
		if (!deferImport) ApplyScanCore(root);
		return result;
	}
	public void ApplyScan(string root) { using var _ = Lock(root); ApplyScanCore(root); }
	/// <summary>
	/// For every staged folder, a fresh read must still resolve to the same game. Games missing
	/// from the catalog are created, and each manifest is refreshed from the catalog and saved
	/// before the path cache is rebuilt from the saved manifests.
	/// </summary>
	private void ApplyScanCore(string root) {
		foreach (var folder in _pendingImport) {
			var latest = Read(folder.Path);
			if (games.ResolveId(latest.GameId) != games.ResolveId(folder.Manifest.GameId)) {
				throw new InvalidDataException("Spilmappens identitet blev ændret under scan.");
			}
			if (games.Find(latest.GameId) is null) {
				// Upsert takes the source title; Rename then applies the manifest's display name.
				games.Upsert(new(latest.GameId, latest.SourceTitle, "archive", latest.GameId, "", "", false, null, "Ukendt") { SortName = latest.SortName });
				games.Rename(latest.GameId, latest.DisplayName);
				// A store link is created only when the manifest source carries both post id and
				// URL.
				if (latest.Source is { PostId: { } postId, Url: { } url })
					store.Link(new(latest.GameId, postId, url, null, latest.Source.Variant, false, "shared-source", null, null,
						null, null));
			}
			SaveManifest(folder.Path, Refresh(latest));
		}
		SavePaths(root, _pendingImport.Select(f => f with { Manifest = Read(f.Path) }));
		_pendingImport = [];
	}
	/// <summary>
	/// Patch packages are kept as they are. For each base file whose registered path is gone, the
	/// folder is searched for a file of the same size and fingerprint. No match keeps the entry,
	/// one match rewrites its path, and two throw. A file still present with a different size or
	/// fingerprint throws.
	/// </summary>
	private GameFolderManifest Rebind(GameFolder folder, CancellationToken ct) {
		var changed = false; var packages = new List<GameFolderPackage>();
		foreach (var package in folder.Manifest.Packages) {
			if (package.Kind == "patch") { packages.Add(package); continue; }
		var files = new List<GameFolderFile>();
		foreach (var entry in package.Files) {
			var file = entry;
			var path = PackagePaths.SafeFile(folder.Path, file.Path);
			if (!File.Exists(path)) {
				// Size filtering runs first, so hashing happens only for equal-length files;
				// Take(2) stops after a second match is found.
				var matches = SafeFiles(folder.Path).Where(p => new FileInfo(p).Length == file.Bytes
				    && Fingerprint(p, file.Fingerprint, ct) == file.Fingerprint).Take(2).ToArray();
				if (matches.Length > 1) throw new InvalidDataException("Flere filer matcher samme pakke. Ret filnavnet i spilmetadata.");
				if (matches.Length == 1) { file = file with { Path = Relative(folder.Path, matches[0]) }; changed = true; }
			} else if (new FileInfo(path).Length != file.Bytes || Fingerprint(path, file.Fingerprint, ct) != file.Fingerprint) {
				throw new InvalidDataException("En registreret pakkefil er ændret. Identiteten kræver kontrol.");
			}
			files.Add(file);
		}
		// A single-file ZIP package follows its file's new path. Otherwise a missing package
		// directory is searched for by package manifests carrying the same package id, with two or
		// more matches rejected.
		var root = package.Path;
		if (package.Kind == "base" && package.Files.Count == 1 && package.Files[0].Path.Equals(package.Path, StringComparison.OrdinalIgnoreCase)) root = files[0].Path;
		else if (!Directory.Exists(PackagePaths.SafeFile(folder.Path, package.Path))) {
			var matches = SafeFiles(folder.Path).Where(p => Path.GetFileName(p) == "cartridge-package.json" && PackagePaths.Read<PackageManifest>(p)?.PackageId == package.PackageId).Take(2).ToArray();
			if (matches.Length > 1) throw new InvalidDataException("Flere mapper matcher samme pakke.");
			if (matches.Length == 1) { root = Relative(folder.Path, Path.GetDirectoryName(matches[0])!); changed = true; }
		}
		packages.Add(package with { Path = root, Files = files });
		}
		var result = folder.Manifest with { Packages = packages };
		// Written back only when some path was rebound.
		if (changed) SaveManifest(folder.Path, result); return result;
	}
	/// <summary>
	/// Lazily yields every file under root, skipping reparse points and never entering linked
	/// directories; the order follows the stack and is not sorted.
	/// </summary>
	private static IEnumerable<string> SafeFiles(string root) {
		var pending = new Stack<string>(); pending.Push(root);
		while (pending.TryPop(out var current)) foreach (var child in Directory.EnumerateFileSystemEntries(current))
			if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) { if (Directory.Exists(child)) pending.Push(child); else yield return child; }
	}
	public void Organize(string root, ArchiveLibrary archives, CancellationToken ct = default) {
		using var _ = Lock(root);
		// Snapshot taken up front so relocations made inside the loop do not change what is
		// iterated.
		var archivesNow = archives.All().Where(a => a.Available && File.Exists(a.Path)).ToArray();
		for (var i = 0; i < archivesNow.Length; i++) {
			var archive = archivesNow[i]; ct.ThrowIfCancellationRequested(); RequireInside(root, archive.Path);
			var current = new FileInfo(archive.Path);
			// The archive must still match its recorded size and timestamp; otherwise the library
			// has to be rescanned first.
			if (current.Length != archive.Bytes || current.LastWriteTimeUtc != archive.ModifiedUtc)
				throw new InvalidDataException("ZIP-filen er ændret. Opdater biblioteket før flytningen.");
			var game = games.Find(archive.GameId) ?? throw new InvalidDataException("Arkivet mangler sit spil-ID.");
			var existing = Discover(root, ct).SingleOrDefault(f => games.ResolveId(f.Manifest.GameId) == game.Id);
			// Skipped when the game folder already registers a package at exactly this archive
			// path.
			if (existing?.Manifest.Packages.Any(p => PackagePaths.SafeFile(existing.Path, p.Path).Equals(archive.Path, StringComparison.OrdinalIgnoreCase)) == true) continue;
			var folder = existing ?? EnsureFolder(root, game, archive.Path);
			// Null expectation gives the sampled fingerprint, which the package file entry then
			// records.
			var fingerprint = Fingerprint(archive.Path, null, ct);
			// Fallback id is "legacy-" plus the first 24 hex digits of SHA-256 over "game
			// id|fingerprint|path", 31 characters that satisfy Read's id rules.
			var packageId = archive.PackageId ?? "legacy-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(game.Id + "|" + fingerprint + "|" + archive.Path)))[..24];
			var destination = PackagePaths.SafeFile(folder.Path, "Grundspil/" + Path.GetFileName(archive.Path));
			var source = store.Source(game.Id);
			var package = new GameFolderPackage(packageId, "base", Relative(folder.Path, destination), archive.PackageVersion,
				null, source?.Variant ?? (Path.GetFileName(archive.Path).Contains("DODI", StringComparison.OrdinalIgnoreCase) ? "DODI" : "unknown"),
				new[] { new GameFolderFile(Relative(folder.Path, destination), archive.Bytes, fingerprint) }, null);
			// The manifest is extended before the move, so an interrupted move already finds its
			// destination registered, which RecoverMoves requires for file moves; an id already
			// present is not added again.
			if (!folder.Manifest.Packages.Any(p => p.PackageId == packageId))
				SaveManifest(folder.Path, folder.Manifest with { Packages = [.. folder.Manifest.Packages, package] });
			Move(game.Id, archive.Path, destination, fingerprint, false, root, ct);
			archives.Relocate(archive.Path, destination, packageId, archive.PackageVersion, package.Variant);
			// Rediscovered on every iteration because EnsureFolder may have created a folder.
			SavePaths(root, Discover(root, ct));
		}
		// Repair downloads created before every published archive had a complete folder identity.
		var jobs = PackagePaths.Read<DownloadJob[]>(Path.Combine(dataRoot, "downloads.json")) ?? [];
		foreach (var job in jobs.Where(j => j.State == "complete")) {
			ct.ThrowIfCancellationRequested();
			var published = job.PublishedPath;
			// Only folders whose parent is exactly the root are handled, i.e. packages published
			// at top level rather than inside a game folder.
			if (published is null || !Path.GetDirectoryName(published).Equals(Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase) || !Directory.Exists(published)) continue;
			var manifest = PackagePaths.Read<PackageManifest>(Path.Combine(published, "cartridge-package.json"));
			// Any mismatch between the package manifest and the job throws and stops the whole
			// repair pass.
			if (manifest?.JobId != job.Id || manifest.PackageId != job.PackageId || job.Files is null)
				throw new InvalidDataException("En eksisterende download mangler sikker pakkeidentitet.");
			foreach (var file in job.Files) { var path = PackagePaths.SafeFile(published, file.Name);
				// Every file must be complete, present and of the expected size. Non-patch files
				// must also match the recorded full SHA-256, compared as strings after the
				// "sha256:" prefix.
				if (!file.Complete || !File.Exists(path) || new FileInfo(path).Length != file.ExpectedBytes
				    || (job.Kind != "patch" && (file.LocalSha256 is null || Fingerprint(path, "sha256:", ct) != "sha256:" + file.LocalSha256))) throw new InvalidDataException("En eksisterende download er ikke komplet eller er ændret."); }
			// PublishedPath is cleared so PublishCore computes a location inside the game folder;
			// archive records pointing at the old folder are then moved along.
			var target = PublishCore(job with { PublishedPath = null }, published, ct); archives.RelocateFolder(published, target);
		}
	}
	public string Publish(DownloadJob job, string incoming, CancellationToken ct) { using var _ = Lock(job.DestinationRoot); return PublishCore(job, incoming, ct); }
	/// <summary>
	/// Patches need a version that GameVersion can normalize, and only a base package may create
	/// its game, under the default id "package:&lt;package id&gt;". Bases go to
	/// "Grundspil/Cartridge-&lt;id&gt;" and patches to "Opdateringer/&lt;version
	/// folder&gt;/Cartridge-&lt;id&gt;", where the version passes through FolderName.
	/// </summary>
	private string PublishCore(DownloadJob job, string incoming, CancellationToken ct) {
		if (job.Kind == "patch" && GameVersion.Normalize(job.Version) is null)
			throw new InvalidDataException("Opdateringen mangler sin målversion. Pakken publiceres først, når versionen er identificeret.");
		var gameId = job.GameId ?? "package:" + job.PackageId;
		var game = games.Find(gameId);
		if (game is null && job.Kind != "base") throw new InvalidDataException("Opdateringen mangler sit spil.");
		if (game is null) { games.Upsert(new(gameId, ArchiveLibrary.Title(job.Title + ".zip"), "archive", job.PackageId, "", "", false, null, "Ukendt")); game = games.Find(gameId)!;
			var source = store.Find(job.PostId); if (source is not null) store.Link(new(gameId, job.PostId, source.Url, null, job.Variant, false, null, null, null, null, null)); }
		var folder = EnsureFolder(job.DestinationRoot, game, incoming);
		var relative = job.Kind == "base" ? "Grundspil/Cartridge-" + job.PackageId
			: "Opdateringer/" + FolderName(job.Version ?? "Ukendt version") + "/Cartridge-" + job.PackageId;
		// An earlier published path is reused only when it already lies inside this game folder.
		var publishedPath = job.PublishedPath is not null && Path.GetFullPath(job.PublishedPath).StartsWith(folder.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
			? job.PublishedPath : PackagePaths.SafeFile(folder.Path, relative);
		RequireInside(job.DestinationRoot, incoming);
		// An existing target is accepted only when its package manifest names this job, which
		// covers a publication that was interrupted after its move. Otherwise the incoming folder
		// is moved under the tag "package:<job id>", the tag RecoverMoves checks.
		if (Directory.Exists(publishedPath)) {
			if (PackagePaths.Read<PackageManifest>(Path.Combine(publishedPath, "cartridge-package.json"))?.JobId != job.Id)
				throw new InvalidDataException("Pakkemappen findes allerede og overskrives ikke.");
		} else {
			Move(game.Id, incoming, publishedPath, "package:" + job.Id, true, job.DestinationRoot, ct);
		}
		relative = Relative(folder.Path, publishedPath);
		// Patch files are registered as "unchecked" and base files with their recorded full
		// SHA-256; backslashes in file names become slashes to match Relative.
		var item = new GameFolderPackage(job.PackageId, job.Kind, relative, job.Version, job.RequiredVersion, job.Variant,
			job.Files.Select(f => new GameFolderFile(relative + "/" + f.Name.Replace('\\', '/'), f.ExpectedBytes, job.Kind == "patch" ? "unchecked" : "sha256:" + f.LocalSha256)).ToArray(), null);
		// Re-read from disk after the move, refreshed from the catalog, and any package with the
		// same id replaced rather than duplicated.
		var manifest = Read(folder.Path);
		SaveManifest(folder.Path, Refresh(manifest) with {
			Packages = [.. manifest.Packages.Where(p => p.PackageId != item.PackageId), item]
		});
		SavePaths(job.DestinationRoot, Discover(job.DestinationRoot, ct));
		return publishedPath;
	}
	/// <summary>
	/// Answers from the cache file only, returning null for an unknown id without touching the
	/// library.
	/// </summary>
	public string? PackagePath(string packageId) => (PackagePaths.Read<Dictionary<string, string>>(Cache) ?? [])
		.GetValueOrDefault(packageId);
	/// <summary>
	/// Moves a complete patch package to the folder matching its current version and updates the
	/// manifest, archive records and cache. When the job is not a complete patch with version and
	/// published path, its published path is returned unchanged.
	/// </summary>
	public string? RepairPatchPublication(DownloadJob job, CancellationToken ct) {
		if (job.Kind != "patch" || job.State != "complete" || job.Version is null || job.PublishedPath is null) return job.PublishedPath;
		using var _ = Lock(job.DestinationRoot);
		var state = PackagePaths.Read<LegacyPatchState>(
			Path.Combine(dataRoot, "patch-run.json"));
		// Refused while a patch run for this game is preparing, applying or restoring; unlike
		// PatchInstallationBusy, the "unknown" state does not block here.
		if (state?.GameId == job.GameId && state.State is "preparing" or "applying" or "restoring")
			throw new InvalidOperationException("Vent til opdateringen er afsluttet, før pakkemappen flyttes.");
		// The folder comes from the cache; a game without a cached folder is left untouched.
		var folder = FolderPath(job.GameId ?? "");
		if (folder is null) return job.PublishedPath;
		RequireInside(job.DestinationRoot, folder);
		var manifest = Read(folder);
		if (games.ResolveId(manifest.GameId) != games.ResolveId(job.GameId ?? "")) throw new InvalidDataException("Pakkemappens spil-ID passer ikke.");
		var item = manifest.Packages.SingleOrDefault(p => p.PackageId == job.PackageId);
		if (item is null || item.Kind != "patch") throw new InvalidDataException("Opdateringen mangler sin registrerede pakkemappe.");
		var source = PackagePaths.SafeFile(folder, item.Path);
		var target = PackagePaths.SafeFile(folder, "Opdateringer/" + FolderName(job.Version) + "/Cartridge-" + job.PackageId);
		// A registered path differing from the job's path is accepted only as a started move. The
		// manifest must already point at the target, the old path must be gone, and an intent must
		// record exactly that move for this job. The missing old path then becomes the source.
		if (!Path.GetFullPath(source).Equals(Path.GetFullPath(job.PublishedPath), StringComparison.OrdinalIgnoreCase)) {
				var oldPath = Path.GetFullPath(job.PublishedPath);
				RequireInside(job.DestinationRoot, oldPath);
				var moveIntent = PackagePaths.Read<MoveIntent>(Path.Combine(dataRoot, "game-folder-moves", Key(oldPath + "|" + target) + ".json"));
				if (!source.Equals(target, StringComparison.OrdinalIgnoreCase) || Directory.Exists(oldPath)
			    || moveIntent is not { Folder: true } || moveIntent.GameId != job.GameId
			    || moveIntent.Fingerprint != "package:" + job.Id || moveIntent.Source != oldPath || moveIntent.Destination != target)
					throw new InvalidDataException("Opdateringens sti passer ikke til den registrerede pakke.");
				source = oldPath;
			}
		// The package manifest is read from the source while it exists, otherwise from the target.
		var package = PackagePaths.Read<PackageManifest>(Path.Combine(Directory.Exists(source) ? source : target, "cartridge-package.json"));
		if (package?.JobId != job.Id || package.PackageId != job.PackageId || package.GameId != job.GameId
		    || package.Kind != "patch" || package.PostId != job.PostId || package.Variant != job.Variant
		    || !GameVersion.Matches(package.Version, job.Version))
			throw new InvalidDataException("Den flyttede opdateringspakke har forkert identitet.");
		if (source.Equals(target, StringComparison.OrdinalIgnoreCase) && item.Version == job.Version && item.RequiredVersion == job.RequiredVersion) return target;
		// When the source is the vanished old path, Move relies on the recorded intent to treat
		// the existing target as a resumed move.
		if (!source.Equals(target, StringComparison.OrdinalIgnoreCase)) Move(job.GameId, source, target, "package:" + job.Id, true, job.DestinationRoot, ct);
		var relative = Relative(folder, target);
		var repaired = item with { Path = relative, Version = job.Version, RequiredVersion = job.RequiredVersion,
			Files = item.Files.Select(f => f with { Path = relative + f.Path[item.Path.Length..] }).ToArray() };
		SaveManifest(folder, manifest with { Packages = manifest.Packages.Select(p => p.PackageId == job.PackageId ? repaired : p).ToArray() });
		new ArchiveLibrary(dataRoot, games).RelocateFolder(source, target);
		SavePaths(job.DestinationRoot, Discover(job.DestinationRoot, ct));
		return target;
	}
	/// <summary>
	/// Cache lookup by resolved game id; null when no scan or publication has recorded the folder.
	/// </summary>
	public string? FolderPath(string gameId) => (PackagePaths.Read<Dictionary<string, string>>(Cache) ?? [])
		.GetValueOrDefault("game:" + games.ResolveId(gameId));
	/// <summary>
	/// Computes where a job would be published without locking or writing anything; null when the
	/// game is not in the catalog.
	/// </summary>
	public string? ExpectedPublicationPath(DownloadJob job) {
		var game = games.Find(job.GameId ?? "package:" + job.PackageId);
		if (game is null) return null;
		var folder = FolderPath(game.Id);
		// The cached folder is used only when it lies under the job's destination root; the added
		// separator keeps a root such as "D:\Games" from matching "D:\Games2".
		folder = folder is not null && Path.GetFullPath(folder).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(job.DestinationRoot)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
			? folder : Path.Combine(job.DestinationRoot, FolderName(game.Name));
		return job.Kind == "base"
			? Path.Combine(folder, "Grundspil", "Cartridge-" + job.PackageId)
			: Path.Combine(folder, "Opdateringer", FolderName(job.Version ?? "Ukendt version"), "Cartridge-" + job.PackageId);
	}
	/// <summary>
	/// Returns the same package path PublishCore would build, but has side effects: it may create
	/// the game entry and store link, and EnsureFolder may create the game folder and manifest. The
	/// empty package path gives the provider "unknown".
	/// </summary>
	public string PublicationPath(DownloadJob job) {
		if (job.Kind == "patch" && GameVersion.Normalize(job.Version) is null)
			throw new InvalidDataException("Opdateringen mangler sin målversion. Pakken publiceres først, når versionen er identificeret.");
		using var _ = Lock(job.DestinationRoot);
		var gameId = job.GameId ?? "package:" + job.PackageId;
		if (games.Find(gameId) is null && job.Kind == "base") {
			games.Upsert(new(gameId, ArchiveLibrary.Title(job.Title + ".zip"), "archive", job.PackageId, "", "", false, null, "Ukendt"));
			var source = store.Find(job.PostId);
			if (source is not null) store.Link(new(gameId, job.PostId, source.Url, null, job.Variant, false, null, null, null, null, null));
		}
		var game = games.Find(gameId) ?? throw new InvalidDataException("Pakken mangler sit spil.");
		var folder = EnsureFolder(job.DestinationRoot, game, "");
		return PackagePaths.SafeFile(folder.Path, job.Kind == "base"
			? "Grundspil/Cartridge-" + job.PackageId
			: "Opdateringer/" + FolderName(job.Version ?? "Ukendt version") + "/Cartridge-" + job.PackageId);
	}
	/// <summary>
	/// Rewrites one game's manifest from the catalog; the path cache is not updated.
	/// </summary>
	public void Sync(string root, string gameId) {
		if (!Directory.Exists(root)) return;
		using var _ = Lock(root);
		var folder = Discover(root).SingleOrDefault(f => games.ResolveId(f.Manifest.GameId) == games.ResolveId(gameId));
		if (folder is null) return;
		SaveManifest(folder.Path, Refresh(folder.Manifest));
	}
	public void SyncAll(string root) {
		if (!Directory.Exists(root)) return;
		using var _ = Lock(root);
		// Rediscovered after the writes so the cache is built from the manifests just saved.
		foreach (var folder in Discover(root)) SaveManifest(folder.Path, Refresh(folder.Manifest));
		SavePaths(root, Discover(root));
	}
	/// <summary>
	/// Renames a game's folder under the root. It is refused while the game needs legacy review,
	/// has a download in the publishing state, or has a busy patch run.
	/// </summary>
	public string Rename(string root, string gameId, string name, ArchiveLibrary archives) {
		using var _ = Lock(root);
		var game = games.Find(gameId) ?? throw new ArgumentException("Spillet findes ikke.");
		if (GameInstallationPolicy.NeedsLegacyReview(game.InstallState)
		    || PackagePaths.Read<DownloadJob[]>(Path.Combine(dataRoot, "downloads.json"))?.Any(
			    j => j.GameId == game.Id && j.State == "publishing") == true || PatchInstallationBusy(game.Id))
			throw new InvalidOperationException("Pakkemappen bruges af publicering eller et tidligere spiljob, der kræver gennemgang.");
		var folder = Discover(root).SingleOrDefault(f => games.ResolveId(f.Manifest.GameId) == game.Id)
		    ?? throw new ArgumentException("Spillet har endnu ingen pakkemappe.");
		// The new name goes through FolderName, so unusable characters are replaced before the
		// existing-path check; the unchanged name returns the current path.
		var target = PackagePaths.SafeFile(root, FolderName(name));
		if (target.Equals(folder.Path, StringComparison.OrdinalIgnoreCase)) return folder.Path;
		if (Directory.Exists(target) || File.Exists(target)) throw new ArgumentException("Mappenavnet bruges allerede.");
		// The folder move is tagged "game:<id>", and RecoverMoves recognises it by the moved
		// manifest's game id.
		Move(game.Id, folder.Path, target, "game:" + game.Id, true, root, default);
		archives.RelocateFolder(folder.Path, target);
		SaveManifest(target, Refresh(folder.Manifest));
		SavePaths(root, Discover(root));
		return target;
	}

	/// <summary>
	/// Returns the folder already discovered for the game or creates one named after the game. On a
	/// name clash, " - " and the first 8 hex digits of SHA-256 over the game id are appended, and a
	/// second clash throws. The new manifest starts without packages.
	/// </summary>
	private GameFolder EnsureFolder(string root, Game game, string packagePath) {
		var existing = Discover(root).SingleOrDefault(f => games.ResolveId(f.Manifest.GameId) == game.Id);
		if (existing is not null) {
		return existing;
	}
		var name = FolderName(game.Name);
		var target = PackagePaths.SafeFile(root, name);
		if (Directory.Exists(target) || File.Exists(target)) target = PackagePaths.SafeFile(root, name + " - " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(game.Id))).Substring(0, 8));
		if (Directory.Exists(target) || File.Exists(target)) throw new InvalidDataException("Spilmappen findes allerede uden en entydig identitet.");
		var source = store.Source(game.Id);
		// Without a store source, provider and variant are guessed from tags in the package file
		// name, falling back to "unknown".
		var provider = Path.GetFileName(packagePath).Contains("DODI", StringComparison.OrdinalIgnoreCase) ? "DODI"
			: Path.GetFileName(packagePath).Contains("FitGirl", StringComparison.OrdinalIgnoreCase) ? "FitGirl" : "unknown";
		var variant = provider == "FitGirl" && Path.GetFileName(packagePath).Contains("Hypervisor", StringComparison.OrdinalIgnoreCase)
			? "FitGirl-HV" : provider;
		var folderSource = source is null ? new GameFolderSource(provider, null, null, variant)
			: new GameFolderSource("FitGirl", source.PostId, source.Url, source.Variant);
		var manifest = new GameFolderManifest(1, game.Id, game.Name, game.SortName, game.SourceTitle ?? game.Name,
			folderSource, []);
		SaveManifest(target, manifest);
		return new(target, manifest);
	}
	/// <summary>
	/// Copies name, sort name and source title from the catalog. Without a store source, post id
	/// and URL are both cleared to keep Read's both-or-neither rule. A game missing from the
	/// catalog leaves the manifest unchanged.
	/// </summary>
	private GameFolderManifest Refresh(GameFolderManifest manifest) {
		var game = games.Find(manifest.GameId); if (game is null) return manifest;
		var source = store.Source(game.Id);
		return manifest with { GameId = game.Id, DisplayName = game.Name, SortName = game.SortName,
			SourceTitle = game.SourceTitle ?? manifest.SourceTitle,
			Source = source is null ? manifest.Source with { PostId = null, Url = null }
				: new("FitGirl", source.PostId, source.Url, source.Variant) };
	}
	/// <summary>
	/// Replaces control and path-invalid characters with '-', trims, drops trailing dots and
	/// spaces, and cuts to 70 characters, e.g. "Game: Part 2?" becomes "Game- Part 2-". Empty and
	/// reserved names throw, and a name SafeFile rejects gets the "Spil - " prefix.
	/// </summary>
	public static string FolderName(string name) {
		var value = new string(name.Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? '-' : c).ToArray()).Trim().TrimEnd('.', ' ');
		if (value.Length > 70) value = value[..70].TrimEnd('.', ' ');
		if (value.Length == 0) throw new ArgumentException("Angiv et mappenavn.");
		if (value.Equals(".cartridge-incoming", StringComparison.OrdinalIgnoreCase) || value.Equals(".cartridge-library.lock", StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("Mappenavnet er reserveret til downloads.");
		try { PackagePaths.SafeFile(Path.GetTempPath(), value); }
		catch (InvalidDataException) { value = "Spil - " + value; }
		return value;
	}
	/// <summary>
	/// Skips the write when the file already holds identical JSON. An intent record for the folder
	/// is written first; the new text goes to a uniquely named temp file, is flushed to disk, and
	/// replaces the manifest, with the temp file deleted if anything fails.
	/// </summary>
	private void SaveManifest(string folder, GameFolderManifest manifest) {
		var json = JsonSerializer.Serialize(manifest, Json);
		var path = Path.Combine(folder, ManifestName);
		if (!File.Exists(path) || File.ReadAllText(path) != json) {
			GameFilePaths.EnsureNoLinks(path);
			PackagePaths.Write(Path.Combine(dataRoot, "game-folder-intents", Key(folder) + ".json"), new { folder, manifest });
			Directory.CreateDirectory(folder);
			var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
					stream.Write(Encoding.UTF8.GetBytes(json));
					stream.Flush(true);
				}
				File.Move(temporary, path, true);
		} finally {
			if (File.Exists(temporary)) File.Delete(temporary);
			}
		}
		// The shortcut file is kept in step with the source URL: written when its content differs
		// and deleted when the source has no URL.
		var shortcut = Path.Combine(folder, "FitGirl.url");
		GameFilePaths.EnsureNoLinks(shortcut);
		var content = manifest.Source.Url is null ? null : "[InternetShortcut]\r\nURL=" + StoreLinks.Page(manifest.Source.Url!).AbsoluteUri + "\r\n";
		if (content is null) {
			if (File.Exists(shortcut)) File.Delete(shortcut);
		} else if (!File.Exists(shortcut) || File.ReadAllText(shortcut) != content) { GameFilePaths.EnsureNoLinks(shortcut); File.WriteAllText(shortcut, content, new UTF8Encoding(false)); }
	}
	/// <summary>
	/// Cache entries under this root are dropped and rebuilt from the given folders, so games and
	/// packages no longer found there disappear, while entries for other roots are kept.
	/// </summary>
	private void SavePaths(string root, IEnumerable<GameFolder> folders) {
		var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
		var paths = (PackagePaths.Read<Dictionary<string, string>>(Cache) ?? [])
			.Where(p => !p.Value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value);
		foreach (var folder in folders) {
			paths["game:" + games.ResolveId(folder.Manifest.GameId)] = folder.Path;
			foreach (var package in folder.Manifest.Packages) paths[package.PackageId] = PackagePaths.SafeFile(folder.Path, package.Path);
		}
		PackagePaths.Write(Cache, paths);
	}
	private bool PatchInstallationBusy(string gameId) {
		var state = PackagePaths.Read<LegacyPatchState>(Path.Combine(dataRoot, "patch-run.json"));
		// Counts "unknown" as busy besides the three active states.
		return state?.GameId == gameId && state.State is "preparing" or "applying" or "restoring" or "unknown";
	}
	/// <summary>
	/// For each intent whose paths both lie in this root, bookkeeping is finished only when the
	/// source is gone and the destination exists. Game folders relocate archive records, package
	/// folders must carry a matching job id, and files must match their fingerprint and be
	/// registered in the owning manifest. The intent is then marked complete.
	/// </summary>
	private void RecoverMoves(string root) {
		var directory = Path.Combine(dataRoot, "game-folder-moves"); if (!Directory.Exists(directory)) return;
		var archives = new ArchiveLibrary(dataRoot, games);
		foreach (var path in Directory.EnumerateFiles(directory, "*.json")) {
			var intent = PackagePaths.Read<MoveIntent>(path);
			try { RequireInside(root, intent.Source); RequireInside(root, intent.Destination); }
			catch (InvalidDataException) { continue; }
			var sourceExists = intent.Folder ? Directory.Exists(intent.Source) : File.Exists(intent.Source);
			var destinationExists = intent.Folder ? Directory.Exists(intent.Destination) : File.Exists(intent.Destination);
			if (!sourceExists && destinationExists) {
				if (intent.Folder) {
					if (File.Exists(Path.Combine(intent.Destination, ManifestName)) && Read(intent.Destination).GameId == intent.GameId)
						archives.RelocateFolder(intent.Source, intent.Destination);
					else {
						var package = PackagePaths.Read<PackageManifest>(Path.Combine(intent.Destination, "cartridge-package.json"));
						if (package is null || intent.Fingerprint != "package:" + package.JobId)
							throw new InvalidDataException("En afbrudt mappeflytning kræver kontrol af identiteten.");
					}
				} else {
					if (Fingerprint(intent.Destination, intent.Fingerprint) != intent.Fingerprint)
						throw new InvalidDataException("En afbrudt filflytning kræver kontrol af identiteten.");
					var owner = Discover(root).SingleOrDefault(f => f.Manifest.GameId == intent.GameId
					    && intent.Destination.StartsWith(f.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
					var package = owner?.Manifest.Packages.SingleOrDefault(
						p => PackagePaths.SafeFile(owner.Path, p.Path).Equals(intent.Destination, StringComparison.OrdinalIgnoreCase));
					if (package is null)
						throw new InvalidDataException("Den flyttede fil mangler sin pakkeregistrering.");
					archives.Relocate(intent.Source, intent.Destination, package.PackageId, package.Version, package.Variant);
				}
				if (intent.State != "complete") PackagePaths.Write(path, intent with { State = "complete" });
		}
	}
}
	/// <summary>
	/// Forward slashes keep manifest paths in one form, matching the "/" checks in Read.
	/// </summary>
	private static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');
	/// <summary>
	/// The first 24 hex digits of SHA-256 over the text name the intent files, one per folder or
	/// source-destination pair.
	/// </summary>
	private static string Key(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..24];
	/// <summary>
	/// The result is discarded; the call checks that path, taken relative to root, resolves inside
	/// it.
	/// </summary>
	private static void RequireInside(string root, string path) => PackagePaths.SafeFile(root, Path.GetRelativePath(root, path));
	/// <summary>
	/// Opens the lock file with no sharing; the caller disposes the stream to release it. On
	/// IOException it retries after 100 ms, and the attempt after the 30th retry lets the exception
	/// propagate, roughly 3 s in all.
	/// </summary>
	private static FileStream Lock(string root) {
		if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Netværksdrevet er ikke tilgængeligt.");
		var path = PackagePaths.SafeFile(root, ".cartridge-library.lock");
		for (var attempt = 0;; attempt++) try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
		catch (IOException) when (attempt < 30) { Thread.Sleep(100); }
	}
	/// <summary>
	/// An existing destination is accepted only as a resumed move: the source must be gone and an
	/// intent must record the same game and fingerprint. Both paths missing throws. The intent is
	/// written as planned, the move is made, a moved file is re-fingerprinted, and the intent is
	/// then marked complete.
	/// </summary>
	private void Move(string gameId, string from, string to, string fingerprint, bool folder, string root, CancellationToken ct) {
		RequireInside(root, from); RequireInside(root, to); ct.ThrowIfCancellationRequested();
		var intentPath = Path.Combine(dataRoot, "game-folder-moves", Key(from + "|" + to) + ".json");
		var sourceExists = folder ? Directory.Exists(from) : File.Exists(from);
		var destinationExists = folder ? Directory.Exists(to) : File.Exists(to);
		var intent = PackagePaths.Read<MoveIntent>(intentPath);
		if (destinationExists && (sourceExists || intent is null || intent.GameId != gameId || intent.Fingerprint != fingerprint))
			throw new IOException("Destinationen findes allerede. Ingen fil overskrives.");
		if (!sourceExists && !destinationExists) throw new IOException("Flytningen kræver kontrol: både kilde og destination mangler.");
		PackagePaths.Write(intentPath, new MoveIntent(gameId, from, to, fingerprint, folder, "planned"));
		if (sourceExists) { Directory.CreateDirectory(Path.GetDirectoryName(to)!);
			if (folder) Directory.Move(from, to); else File.Move(from, to);
		}
		// Folders are not hashed; for them the fingerprint is only an identity tag such as
		// "package:<job id>" or "game:<id>".
		if (!folder && Fingerprint(to, fingerprint, ct) != fingerprint) throw new InvalidDataException("Filidentiteten matcher ikke efter flytningen.");
		PackagePaths.Write(intentPath, new MoveIntent(gameId, from, to, fingerprint, folder, "complete"));
	}
	/// <summary>
	/// An expectation starting with "sha256:" hashes the whole file. Otherwise the file length in 8
	/// bytes is hashed, followed by up to three 1 MiB windows. Hex output is uppercase.
	/// </summary>
	public static string Fingerprint(string path, string? expected = null, CancellationToken ct = default) {
		GameFilePaths.EnsureNoLinks(path);
		using var stream = File.OpenRead(path);
		if (expected?.StartsWith("sha256:", StringComparison.Ordinal) == true) {
			using var exact = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			var full = new byte[65536];
			for (int read; (read = stream.Read(full)) > 0;) { ct.ThrowIfCancellationRequested(); exact.AppendData(full, 0, read); }
			return "sha256:" + Convert.ToHexString(exact.GetHashAndReset());
		}
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		hash.AppendData(BitConverter.GetBytes(stream.Length));
		// Defined v1 sample: first 1 MiB, middle 1 MiB and last 1 MiB, without reading every byte.
		var buffer = new byte[65536];
		// Distinct merges offsets that coincide for short files, e.g. a 500 KB file gives three
		// zero offsets and one window over the whole file. A 1.5 MiB file gives offsets 0, 262144
		// and 524288, three overlapping full windows.
		foreach (var position in new long[] { 0, Math.Max(0, stream.Length / 2 - 524288), Math.Max(0, stream.Length - 1048576) }.Distinct()) {
			stream.Position = position; var remaining = Math.Min(1048576, stream.Length - position);
			while (remaining > 0) { ct.ThrowIfCancellationRequested(); var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
				if (read == 0) throw new EndOfStreamException(); hash.AppendData(buffer, 0, read); remaining -= read; }
		}
		return "sample-sha256-v1:" + Convert.ToHexString(hash.GetHashAndReset());
	}
	/// <summary>
	/// Persisted move record: State is "planned" before the move and "complete" after it.
	/// </summary>
	private sealed record MoveIntent(string GameId, string Source, string Destination, string Fingerprint, bool Folder, string State = "planned");
	private sealed record LegacyPatchState(string GameId, string State);
}
