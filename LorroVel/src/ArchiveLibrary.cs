/*
 * Keeps a JSON index of game archives and published package folders under a data root, next to a
 * settings file that names the source folder to scan. Scan walks the source folder outside the
 * lock and collects ZIP files and folder-library results. Then, under the lock, it re-checks the
 * source, adds placeholder catalog games for unknown ids and rewrites the index from found items,
 * retained package folders and missing entries. RefreshAvailability probes outside the lock and
 * applies results only to entries left unchanged in the meantime. Instances for the same full root
 * path share one lock, and game ids pass through the catalog's ResolveId on read and write.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroVel;

public sealed class ArchiveLibrary
{
    /// <summary>
    /// One lock object per full data-root path, compared case-insensitively, so separate instances
    /// pointing at the same root serialize their index and settings writes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates =
        new(StringComparer.OrdinalIgnoreCase);

    private string Root;

    private GameCatalog Catalog;

    private readonly object _gate;

    public ArchiveLibrary(string dataRoot, GameCatalog catalog)
    {
        Root = dataRoot;
        Catalog = catalog;
        // GetFullPath makes a relative root and its absolute form map to the same gate.
        _gate = Gates.GetOrAdd(
            Path.GetFullPath(Root),
            static _ => new());
    }

    private string SettingsPath =>
        Path.Combine(Root, "archive-library.json");

    private string IndexPath =>
        Path.Combine(Root, "game-archives.json");

    public ArchiveLibrarySettings Settings()
    {
        // A missing settings file gives settings with a null SourceFolder, which Scan rejects.
        lock (_gate)
            return Read<ArchiveLibrarySettings>(SettingsPath) ??
                   new ArchiveLibrarySettings(null);
    }

    public void Configure(string folder)
    {
        // A null or blank folder clears the source; anything else must be fully qualified or
        // ArgumentException is thrown.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            folder = folder.Trim();
            if (!Path.IsPathFullyQualified(folder))
                throw new ArgumentException(
                    "Angiv en fuld sti eller vælg en netværksmappe.");
            // Stored normalized, so "D:\Games\Zips\" becomes "D:\Games\Zips"; Scan and
            // RefreshAvailability compare this string ordinally to detect a change.
            folder = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(folder));
        }
        else
            folder = null;
        lock (_gate)
            Write(SettingsPath, new ArchiveLibrarySettings(folder));
    }

    public IReadOnlyList<GameArchive> All()
    {
        // Ids are re-resolved on every read, so callers see current catalog ids even when the file
        // holds older ones.
        lock (_gate)
            return (Read<GameArchive[]>(IndexPath) ??
                    Array.Empty<GameArchive>())
                .Select(archive => archive with
                { GameId = Catalog.ResolveId(archive.GameId) })
                .ToArray();
    }

    /// <summary>
    /// Returns the number of folder-library results plus ZIP files found; retained packages and
    /// missing entries are not counted.
    /// </summary>
    public int Scan(
        CancellationToken ct = default)
    {
        var source = Settings().SourceFolder ??
                     throw new InvalidOperationException(
                         "Vælg først ZIP-mappen i Kit.");
        var found = new List<GameArchive>();
        var folderLibrary = new GameFolderLibrary(
            Root,
            Catalog,
            new StoreCatalog(Root));
        // The folder scan's results are only committed by ApplyScan inside the lock below, after
        // the source has been re-checked.
        found.AddRange(folderLibrary.Scan(source, ct, deferImport: true));
        // This snapshot lets a ZIP already in the index keep its game id.
        var existing = All();
        foreach (var path in PublishedArchiveFiles(source, ct))
        {
            ct.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(source, path);
            // Skips anything below a ".cartridge-incoming" segment of the path relative to the
            // source.
            if (relative.Split(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar)
                .Any(part => part.Equals(
                    ".cartridge-incoming",
                    StringComparison.OrdinalIgnoreCase))) continue;
            if (!Path.GetExtension(path).Equals(
                    ".zip", StringComparison.OrdinalIgnoreCase))
                continue;
            var file = new FileInfo(path);
            // SingleOrDefault throws if two index entries share this path case-insensitively.
            var previous = existing.SingleOrDefault(a =>
                a.Path.Equals(
                    file.FullName,
                    StringComparison.OrdinalIgnoreCase));
            // A new id is the uppercase hex SHA-256 of the uppercased full path, cut to 24
            // characters and prefixed with "archive:", giving a 32-character id that stays stable
            // for the same path in any letter case.
            var id = previous?.GameId ?? "archive:" +
                Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(
                        Path.GetFullPath(path).ToUpperInvariant())))[..24];
            found.Add(new(
                id,
                file.FullName,
                file.Length,
                file.LastWriteTimeUtc,
                true));
        }
        lock (_gate)
        {
            // If the source folder changed during the unlocked walk, nothing is written or applied
            // and the caller must scan again.
            if (Settings().SourceFolder != source)
                throw new InvalidOperationException(
                    "ZIP-mappen blev ændret. Opdater igen.");
            folderLibrary.ApplyScan(source);
            // Keyed ordinally; duplicate catalog ids would make ToDictionary throw.
            var catalogIds = Catalog.All()
                .ToDictionary(
                    game => game.Id,
                    StringComparer.Ordinal);
            // Each found item whose resolved id is unknown gets a placeholder catalog game titled
            // from its file name.
            foreach (var archive in found)
                if (!catalogIds.ContainsKey(
                        Catalog.ResolveId(archive.GameId)))
                    Catalog.Upsert(new(
                        archive.GameId,
                        Title(archive.Path),
                        "archive",
                        archive.GameId,
                        "", "", false,
                        null,
                        "Ukendt",
                        null,
                        "archive"));
            var paths = found
                .Select(item => item.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Index entries that are folders with a package manifest on disk are kept, because the
            // walk never descends into such folders.
            var packages = All()
                .Where(item => Directory.Exists(item.Path) &&
                               File.Exists(Path.Combine(
                                   item.Path,
                                   "cartridge-package.json")))
                .ToArray();
            // Index entries sharing a package id with a found item are dropped instead of being
            // kept as missing.
            var identities = found.Where(a => a.PackageId != null)
                .Select(a => a.PackageId!)
                .ToHashSet();
            // Entries that were neither found nor retained stay in the index with Available set to
            // false.
            var missing = All()
                .Where(item => !paths.Contains(item.Path) &&
                               !identities.Contains(item.PackageId!) &&
                               !packages.Any(p => p.Path == item.Path))
                .Select(item => item with { Available = false });
            // The written order is found items, then retained packages not found again, then
            // missing entries.
            Write(IndexPath, found
                .Concat(packages.Where(
                    p => !paths.Contains(p.Path)))
                .Concat(missing)
                .Select(item => item with
                {
                    GameId = Catalog.ResolveId(item.GameId)
                })
                .ToArray());
        }
        return found.Count;
    }

    public void RefreshAvailability(
        CancellationToken ct = default,
        string? fallbackRoot = null)
    {
        // A configured source wins over fallbackRoot; with neither, nothing happens.
        var source = Settings().SourceFolder ?? fallbackRoot;
        if (source is null)
            return;
        var previous = All();
        // Each distinct path is probed once, outside the lock, so other callers are not blocked
        // while probing.
        var presence = previous.DistinctBy(a => a.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(a => a.Path,
                a => PackagePresenceProbe.Read(source, a.Path, ct),
                StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            // Results are discarded if the effective source changed while probing.
            if ((Settings().SourceFolder ?? fallbackRoot) != source)
                return;
            var current = All();
            // An entry is updated only if it was probed, still equals a pre-probe entry by record
            // equality, and the state is known; Present sets Available true and any other known
            // state sets it false.
            var merged = current.Select(a =>
                    presence.TryGetValue(a.Path, out var state) &&
                    previous.Any(old => old == a) &&
                    state != PackagePresence.Unknown
                    ? a with { Available = state == PackagePresence.Present }
                    : a)
                .ToArray();
            // The file is rewritten only when at least one entry changed.
            if (!current.SequenceEqual(merged))
                Write(IndexPath, merged);
        }
    }

    /// <summary>
    /// Lazy depth-first walk with an explicit stack; a folder holding either cartridge manifest is
    /// neither entered nor listed, reparse points are skipped, and enumeration errors surface in
    /// the caller.
    /// </summary>
    private static IEnumerable<string> PublishedArchiveFiles(
        string source,
        CancellationToken ct)
    {
        var pending = new Stack<string>();
        pending.Push(source);
        while (pending.TryPop(out var current))
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(Path.Combine(
                    current,
                    "cartridge-package.json")) ||
                File.Exists(Path.Combine(current, "cartridge-game.json")))
                continue;
            foreach (var entry in Directory.EnumerateFileSystemEntries(
                         current))
            {
                if ((File.GetAttributes(entry) &
                     FileAttributes.ReparsePoint) != 0)
                    continue;
                if (Directory.Exists(entry))
                {
                    if (!Path.GetFileName(entry).Equals(
                            ".cartridge-incoming",
                            StringComparison.OrdinalIgnoreCase))
                        pending.Push(entry);
                    continue;
                }
                yield return entry;
            }
        }
    }

    public void RegisterPackage(string gameId, string folder)
    {
        // Throws InvalidDataException when the manifest read yields null.
        var manifest = PackagePaths.Read<PackageManifest>(Path.Combine(
                folder,
                "cartridge-package.json")) ??
            throw new InvalidDataException(
                "Pakken er ikke publiceret.");
        // Only a "base" package whose every file is complete can be registered.
        if (manifest.Kind != "base" ||
            manifest.Files.Any(f => !f.Complete))
            throw new InvalidDataException(
                "Pakken er ikke et komplet grundspil.");
        lock (_gate)
        {
            // Any existing entry for the same folder, compared case-insensitively as passed, is
            // replaced.
            var list = All()
                .Where(a => !a.Path.Equals(
                    folder, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Size is the sum of the manifest's expected bytes, and the timestamp is the
            // manifest's last write time.
            list.Add(new(
                Catalog.ResolveId(gameId),
                folder,
                manifest.Files.Sum(f => f.ExpectedBytes),
                File.GetLastWriteTimeUtc(Path.Combine(
                    folder, "cartridge-package.json")),
                true, manifest.PackageId, manifest.Version,
                manifest.Variant));
            Write(IndexPath, list);
        }
    }

    public void Relocate(
        string from,
        string to,
        string packageId,
        string version,
        string variant)
    {
        // Every entry whose path equals from gets the new path and package details and becomes
        // available; with no match, the index is rewritten unchanged.
        lock (_gate)
            Write(IndexPath, All().Select(a => a.Path.Equals(from,
                    StringComparison.OrdinalIgnoreCase)
                ? a with
                {
                    Path = to,
                    PackageId = packageId,
                    PackageVersion = version,
                    PackageVariant = variant,
                    Available = true
                }
                : a).ToArray());
    }

    public void RelocateFolder(string from, string to)
    {
        // The trailing separator keeps "D:\Old" from matching "D:\Older\x.zip".
        var prefix = Path.TrimEndingDirectorySeparator(from) +
                     Path.DirectorySeparatorChar;
        // With from "D:\Old" and to "E:\New", "D:\Old\Game\x.zip" becomes "E:\New\Game\x.zip"; if
        // moved paths collide, DistinctBy keeps the first.
        lock (_gate)
            Write(IndexPath, All()
                .Select(a => a.Path.Equals(
                    from,
                    StringComparison.OrdinalIgnoreCase)
                    ? a with { Path = to }
                    : a.Path.StartsWith(
                          prefix,
                          StringComparison.OrdinalIgnoreCase)
                        ? a with
                        {
                            Path = Path.Combine(
                                to,
                                a.Path[prefix.Length..])
                        }
                        : a)
                .DistinctBy(
                    a => a.Path,
                    StringComparer.OrdinalIgnoreCase)
                .ToArray());
    }

    public static string Title(string path)
    {
        // For example, "Some_Game_v1.2.3_(MULTI5).zip" becomes "Some Game v1.2.3 (MULTI5)" here.
        // The bracket step turns "(MULTI5)" into a space, the version step cuts from " v1.2.3" to
        // the end, and the result is "Some Game".
        var value = Path.GetFileNameWithoutExtension(path).Replace('_', ' ');
        // A bracketed or parenthesized group is removed only when it holds a release, version,
        // build or DLC word; other groups stay.
        value = Regex.Replace(value, @"[\[(]([^\])]+)[\])]", match =>
            Regex.IsMatch(
                match.Groups[1].Value,
                @"(?i)\b(repack|dodi|fitgirl|multi\d*|v\d|build|dlcs?)\b")
                ? " "
                : match.Value);
        // Strips a trailing repack-group suffix, with an optional dash or dot before it.
        value = Regex.Replace(
            value,
            @"(?i)\s*[-–.]?\s*(?:DODI(?:[- ]Repacks?)?|FitGirl(?:[- ]Repacks?)?|Repacks?)\s*$",
            "");
        // Cuts from a version, build number, language count or DLC count to the end, then turns
        // remaining dots into spaces.
        value = Regex.Replace(
                value,
                @"(?i)\s*[-–+]?\s*\b(?:v\d+(?:\.\d+)+(?:\S*)?|build\s*\d+|MULTI\d+|\d+\s*DLCs?\b).*$",
                "")
            .Replace('.', ' ');
        // Collapses whitespace and trims trailing dashes and pluses left after the cuts.
        return Regex.Replace(value, @"\s+", " ")
            .Trim()
            .TrimEnd('-', '–', '+')
            .Trim();
    }

    /// <summary>
    /// A missing file gives default; malformed JSON throws from the deserializer.
    /// </summary>
    private static T? Read<T>(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<T>(File.ReadAllText(path))
            : default;

    private static void Write<T>(string path, T value) =>
        PackagePaths.Write(path, value);
}
