/*
 * Works out a version for each package archive of a game, where an archive is either a zip file or
 * a published folder. Read first takes a version from the package's metadata. When there is none,
 * it falls back to a single version tag in the file name. Results for zip files are cached per
 * path, and the cache is checked against file length, write time and the archive's snapshot, so an
 * unchanged file is not reopened. KnownVersion reduces the list to one version only when every
 * package agrees.
 */
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Security;
using System.Text.Json;
namespace LorroVel;

public sealed record LibraryPackageVersion(string Name, string? Version, string Origin, bool Available = true, string? Problem = null);

public sealed class LibraryGameVersions
{
    /// <summary>
    /// When the normalized package version is null, the version comes from the file name and the
    /// origin is "package-name".
    /// </summary>
    public static LibraryPackageVersion Snapshot(GameArchive archive) => new(
        Path.GetFileName(archive.Path),
        GameVersion.Normalize(archive.PackageVersion) is null ? NameVersion(archive.Path) : archive.PackageVersion,
        GameVersion.Normalize(archive.PackageVersion) is null ? "package-name" : "package-metadata", archive.Available);

    public IReadOnlyList<LibraryPackageVersion> Read(IEnumerable<GameArchive> archives, IReadOnlyList<LibraryPackageVersion> previous, CancellationToken ct)
    {
        var result = new List<LibraryPackageVersion>();
        foreach (var archive in archives)
        {
            ct.ThrowIfCancellationRequested();
            var snapshot = Snapshot(archive);
            try
            {
                GameFilePaths.EnsureNoLinks(archive.Path);
                // A vanished archive reuses the previous entry with the same file name, if there
                // is one, so its last known version survives, marked unavailable.
                if (!File.Exists(archive.Path) && !Directory.Exists(archive.Path)) { result.Add((previous.FirstOrDefault(p => p.Name == snapshot.Name) ?? snapshot) with { Available = false }); continue; }
                var information = new FileInfo(Directory.Exists(archive.Path) ? Path.Combine(archive.Path, "cartridge-package.json") : archive.Path);
                // Folders skip the cache and are always re-read. A zip is reused only while its
                // length, write time and snapshot all match the stored entry.
                if (!Directory.Exists(archive.Path) && _cache.TryGetValue(archive.Path, out var cached) && cached.Length == information.Length && cached.LastUtc == information.LastWriteTimeUtc && cached.Snapshot == snapshot)
                    { result.Add(cached.Result with { Available = true }); continue; }
                PackageVersionEvidence? evidence = null;
                if (Path.GetExtension(archive.Path).Equals(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(archive.Path))
                {
                    using var package = ZipFile.OpenRead(archive.Path);
                    evidence = PackageVersionMetadata.Read(package);
                }
                if (Directory.Exists(archive.Path)) evidence = PackageVersionMetadata.ReadPublishedFolder(archive.Path, ct);
                // Without a problem, the evidence version replaces the snapshot's version when
                // present. With a problem, the version is cleared and Available keeps the
                // archive's own value.
                var version = evidence?.Problem is null ? evidence?.Version is null ? snapshot with { Available = true } : snapshot with { Version = evidence.Version, Origin = evidence.Origin, Available = true } : snapshot with { Version = null, Origin = evidence.Origin, Problem = evidence.Problem };
                // Length 0 is stored when the info file is missing, such as a folder without
                // cartridge-package.json.
                _cache[archive.Path] = (information.Exists ? information.Length : 0, information.LastWriteTimeUtc, snapshot, version); result.Add(version);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or SecurityException or JsonException)
                { result.Add(snapshot with { Problem = "Pakkens versionsoplysninger kunne ikke læses." }); }
        }
        return result;
    }

    /// <summary>
    /// Every package needs a version that matches the first package's version and no problem. An
    /// empty list gives null.
    /// </summary>
    public static string? KnownVersion(IReadOnlyList<LibraryPackageVersion> packages) => packages.Count > 0 && packages.All(p => p.Version is not null && p.Problem is null && GameVersion.Matches(p.Version, packages[0].Version)) ? packages[0].Version : null;
    static string? NameVersion(string path)
    {
        var name = Path.GetFileName(path);
        if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        // "Game v1.2.3.zip" yields "v1.2.3". A name with both v1.2 and v1.3 has two distinct tags
        // and yields null. A tag touching letters, digits or a trailing dot is not matched.
        var values = Regex.Matches(name, @"(?i)(?<![\p{L}\p{N}])v\d+(?:\.\d+)*(?:B\d+|_\d+|[a-z])?(?![\p{L}\p{N}.])", RegexOptions.None, TimeSpan.FromSeconds(1)).Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return values.Length == 1 ? values[0] : null;
    }
    /// <summary>
    /// Keys compare case-insensitively, so paths that differ only in case share one cache entry.
    /// </summary>
    readonly Dictionary<string, (long Length, DateTime LastUtc, LibraryPackageVersion Snapshot, LibraryPackageVersion Result)> _cache = new(StringComparer.OrdinalIgnoreCase);
}
