using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroVel;

/// <summary>
/// Version stated by a package itself. Origin is read even when Problem is set; Version is null
/// when the package names no usable version or its statements disagree.
/// </summary>
public sealed record PackageVersionEvidence(string? Version, string Origin, string? Problem = null);

/// <summary>Reads the version a repack ZIP or a published Cartridge package states about itself.</summary>
public static class PackageVersionMetadata
{
    const int MaximumManifestBytes = 1024 * 1024, MaximumVersionFileBytes = 8192;
    static readonly string[] VersionFiles = ["gameversion.txt", "version.txt", "version.json", "build.version", "patch-version.txt"];

    /// <summary>
    /// Looks at a package manifest and the usual version files in the archive root and its top
    /// folder; returns null when the archive states no version.
    /// </summary>
    public static PackageVersionEvidence? Read(ZipArchive package)
    {
        var observations = new List<(string Version, string Origin)>();
        foreach (var entry in package.Entries)
        {
            var path = entry.FullName.Replace('\\', '/').TrimStart('/');
            // Deeper entries belong to the game's own files, not to the package's description.
            if (path.Count(c => c == '/') > 1) continue;
            var name = Path.GetFileName(path);
            if (name.Equals(PackagePaths.Manifest, StringComparison.OrdinalIgnoreCase))
            {
                if (entry.Length > MaximumManifestBytes) throw new InvalidDataException("Pakkens manifest er for stort.");
                using var stream = entry.Open();
                if (GameVersion.Normalize(JsonSerializer.Deserialize<PackageManifest>(stream)?.Version) is { } version)
                    observations.Add((version, "package-metadata"));
            }
            else if (VersionFiles.Contains(name, StringComparer.OrdinalIgnoreCase) && entry.Length <= MaximumVersionFileBytes)
            {
                using var reader = new StreamReader(entry.Open());
                if (Version(reader.ReadToEnd()) is { } version) observations.Add((version, "package-version-file"));
            }
        }
        return Evidence(observations);
    }

    /// <summary>
    /// A published folder states its version in cartridge-package.json; ZIP files listed in that
    /// manifest are read as well. Returns null when the folder holds no manifest.
    /// </summary>
    public static PackageVersionEvidence? ReadPublishedFolder(string folder, CancellationToken ct)
    {
        GameFilePaths.EnsureNoLinks(folder);
        var path = Path.Combine(folder, PackagePaths.Manifest);
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > MaximumManifestBytes) throw new InvalidDataException("Pakkens manifest er for stort.");
        var manifest = PackagePaths.Read<PackageManifest>(path) ?? throw new InvalidDataException("Pakkens manifest er tomt.");
        var observations = new List<(string Version, string Origin)>();
        if (GameVersion.Normalize(manifest.Version) is { } stated) observations.Add((stated, "package-metadata"));
        foreach (var file in manifest.Files ?? [])
        {
            ct.ThrowIfCancellationRequested();
            if (!file.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
            var archive = PackagePaths.SafeFile(folder, file.Name);
            if (!File.Exists(archive)) continue;
            using var zip = ZipFile.OpenRead(archive);
            if (Read(zip) is { Version: { } version, Origin: var origin }) observations.Add((version, origin));
        }
        return Evidence(observations) ?? new PackageVersionEvidence(null, "package-metadata");
    }

    /// <summary>The whole text as a version first, then a "version: x.y" style key inside it.</summary>
    static string? Version(string text)
    {
        text = text.Trim();
        return GameVersion.Normalize(text) ?? GameVersion.Normalize(Regex.Match(text,
            @"(?i)(?:game_?version|product_?version|version)\s*[""']?\s*[:=]\s*[""']?(v?\d+(?:\.\d+)+(?:B\d+)?)",
            RegexOptions.None, TimeSpan.FromSeconds(1)).Groups[1].Value);
    }

    /// <summary>
    /// No observation gives null; disagreeing observations give a problem instead of a guess, and
    /// agreeing ones give the longest (most specific) spelling.
    /// </summary>
    static PackageVersionEvidence? Evidence(List<(string Version, string Origin)> observations)
    {
        if (observations.Count == 0) return null;
        if (observations.Any(a => observations.Any(b => !GameVersion.Matches(a.Version, b.Version))))
            return new(null, observations[0].Origin,
                "Pakkens versionsoplysninger er modstridende: " + string.Join(", ", observations.Select(o => o.Version).Distinct()));
        var best = observations.OrderByDescending(o => o.Version.Length).First();
        return new(best.Version, best.Origin);
    }
}
