namespace LorroVel.Packaging;

/// <summary>
/// Validators for everything a catalog or a stored file names. Each one throws PackageException
/// and returns normally only for a value that is safe to use as a folder name, URL or path.
/// </summary>
public static class PackageRules
{
    private const int MaximumFiles = 50000;
    private const long MaximumArchiveBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// An absolute https URL without user info. With allowLoopbackHttp, plain http is accepted for
    /// a loopback host only.
    /// </summary>
    public static Uri Https(string url, bool allowLoopbackHttp)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 2048 ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || allowLoopbackHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || string.IsNullOrEmpty(uri.Host))
            throw new PackageException("package_url_invalid");
        return uri;
    }

    /// <summary>
    /// A relative path with "/" separators only, as stored in zip archives and manifests: no
    /// rooting, drive, backslash, empty, "." or ".." segment, and every segment a valid Windows
    /// name, so the same path works on every file system the packages land on.
    /// </summary>
    public static void RelativePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 240 || path.Contains('\\') || path[0] == '/' ||
            path.Any(char.IsControl))
            throw new PackageException("package_path_invalid");
        foreach (var segment in path.Split('/'))
            if (segment.Length == 0 || segment is "." or ".." ||
                segment.IndexOfAny([':', '*', '?', '<', '>', '|', '"']) >= 0 ||
                segment.EndsWith('.') || segment.EndsWith(' ') || Reserved(segment))
                throw new PackageException("package_path_invalid");
    }

    /// <summary>
    /// Ids of packages, combinations and jobs: 1 to 128 lowercase ASCII letters, digits, '.', '-'
    /// and '_', starting and ending with a letter or digit, with no "..". Accepts
    /// "cartridge.home-assistant", "features-15" and GUID job ids.
    /// </summary>
    public static void Name(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 128 ||
            !name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '.' or '-' or '_') ||
            !char.IsAsciiLetterOrDigit(name[0]) || !char.IsAsciiLetterOrDigit(name[^1]) || name.Contains(".."))
            throw new PackageException("package_name_invalid");
    }

    /// <summary>
    /// SHA-256 as 64 lowercase hex digits, the only form stored and compared.
    /// </summary>
    public static void Hash(string hash)
    {
        if (hash is null || hash.Length != 64 || !hash.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f'))
            throw new PackageException("package_hash_invalid");
    }

    /// <summary>
    /// A numeric version of two to four parts in canonical form ("1.10.0", not "1.010.0"), so two
    /// spellings never name the same version.
    /// </summary>
    public static void Version(string version)
    {
        if (string.IsNullOrEmpty(version) || version.Length > 64 ||
            !System.Version.TryParse(version, out var parsed) ||
            parsed.ToString() != version)
            throw new PackageException("package_version_invalid");
    }

    public static void Manifest(PackageManifest manifest)
    {
        if (manifest is null) throw new PackageException("package_manifest_invalid");
        Name(manifest.Id);
        Version(manifest.Version);
        // The kind must agree with the id: the base and the modules are known by id, every other
        // id is a shared library or a protected helper.
        var expected = PackageIds.Kind(manifest.Id);
        if (!Enum.IsDefined(manifest.Kind) ||
            manifest.Kind != expected && !(expected == PackageKind.Shared && manifest.Kind == PackageKind.ProtectedHelper))
            throw new PackageException("package_kind_invalid");
        if (string.IsNullOrEmpty(manifest.Platform) || manifest.Platform.Length > 64 ||
            !manifest.Platform.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '_' or '.') ||
            manifest.CoreContract < 1 || manifest.PipeContract < 1 ||
            manifest.MinimumReadableSchema < 1 || manifest.MaximumReadableSchema < manifest.MinimumReadableSchema ||
            manifest.WriteSchema < manifest.MinimumReadableSchema || manifest.WriteSchema > manifest.MaximumReadableSchema)
            throw new PackageException("package_manifest_invalid");
        // A git commit id: 40 (SHA-1) or 64 (SHA-256) lowercase hex digits.
        if (manifest.SourceCommit is not { Length: 40 or 64 } ||
            !manifest.SourceCommit.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f'))
            throw new PackageException("package_manifest_invalid");
        Https(manifest.ArchiveUrl, false);
        if (manifest.ArchiveBytes is <= 0 or > MaximumArchiveBytes) throw new PackageException("package_manifest_invalid");
        Hash(manifest.ArchiveSha256);

        if (manifest.Dependencies is null || manifest.Dependencies.Count > 64)
            throw new PackageException("package_manifest_invalid");
        var dependencies = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dependency in manifest.Dependencies)
        {
            if (dependency is null) throw new PackageException("package_manifest_invalid");
            Name(dependency.Id);
            Version(dependency.Version);
            if (dependency.Id == manifest.Id || !dependencies.Add(dependency.Id))
                throw new PackageException("package_manifest_invalid");
        }

        if (manifest.Files is null || manifest.Files.Count is 0 or > MaximumFiles)
            throw new PackageException("package_manifest_invalid");
        // Paths are unique ignoring case, because they land on case-insensitive file systems too,
        // and no file may sit where another file needs a folder.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file is null) throw new PackageException("package_manifest_invalid");
            RelativePath(file.Path);
            Hash(file.Sha256);
            if (file.Bytes <= 0 || !files.Add(file.Path)) throw new PackageException("package_manifest_invalid");
            for (var slash = file.Path.IndexOf('/'); slash >= 0; slash = file.Path.IndexOf('/', slash + 1))
                folders.Add(file.Path[..slash]);
        }
        if (files.Overlaps(folders)) throw new PackageException("package_manifest_invalid");

        if (manifest.EntryPoints is null || manifest.EntryPoints.Count > 3)
            throw new PackageException("package_manifest_invalid");
        var processes = new HashSet<PackageProcess>();
        foreach (var entry in manifest.EntryPoints)
        {
            // One entry per process; its assembly must be a listed .dll and its type a plain
            // namespace-qualified name.
            if (entry is null || !Enum.IsDefined(entry.Process) || !processes.Add(entry.Process) ||
                string.IsNullOrEmpty(entry.Assembly) ||
                !entry.Assembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                !manifest.Files.Any(f => f.Path == entry.Assembly) ||
                string.IsNullOrEmpty(entry.Type) || entry.Type.Length > 512 ||
                !entry.Type.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '+') ||
                !char.IsAsciiLetter(entry.Type[0]) && entry.Type[0] != '_')
                throw new PackageException("package_manifest_invalid");
        }
    }

    private static bool Reserved(string segment)
    {
        var stem = segment.Split('.')[0].ToUpperInvariant();
        return stem is "CON" or "PRN" or "AUX" or "NUL" ||
            stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) &&
            stem[3] is >= '1' and <= '9';
    }
}

/// <summary>
/// The package ids the program knows by name: the base program and the four optional modules.
/// </summary>
public static class PackageIds
{
    public const string Base = "cartridge.base";

    private static readonly HashSet<string> Modules = new(StringComparer.Ordinal)
    {
        "cartridge.sofa", "cartridge.store", "cartridge.sharing", "cartridge.home-assistant",
    };

    public static bool IsModule(string id) => id is not null && Modules.Contains(id);

    /// <summary>
    /// The kind an id stands for; a malformed id throws. Ids other than the base and the modules
    /// (cartridge.contracts, cartridge.runtime, cartridge.aria2, …) are shared packages.
    /// </summary>
    public static PackageKind Kind(string id)
    {
        PackageRules.Name(id);
        return id == Base ? PackageKind.Base : IsModule(id) ? PackageKind.Module : PackageKind.Shared;
    }
}
