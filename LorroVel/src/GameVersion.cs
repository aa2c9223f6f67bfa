/*
 * Parses loosely written version strings into zero-trimmed number lists with an optional patch
 * number and letter suffix, and builds normalizing, matching and ordering on that parse. Read and
 * ReadExecutable take a version from an executable's version details, looking past a launcher to
 * the game's other executables. Resolve then weighs that against receipt proofs, version text
 * files and Windows uninstall entries. Disagreeing sources give a null version, a
 * conflicting-version origin and a problem message.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LorroVel;

public static class GameVersion
{
    /// <summary>
    /// Digits after a B or underscore become Patch and a single letter becomes the lowercased
    /// Suffix; trailing zero parts are dropped but one part is kept, so "v1.2.0b3" gives [1,2] with
    /// patch "3" and "0.0" gives [0]. Blank or other shapes return null.
    /// </summary>
    private static (long[] Numbers, string Patch, string Suffix)? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var match = Regex.Match(value.Trim(), @"\Av?(\d+(?:[.,]\s*\d+)*)(?:(?:B|_)(\d+)|([a-z]))?\z", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        if (!match.Success) return null;

        var numbers = new List<long>();
        foreach (var part in match.Groups[1].Value.Split('.', ','))
        {
            if (!long.TryParse(part.Trim(), out var n)) return null;
            numbers.Add(n);
        }

        while (numbers.Count > 1 && numbers[^1] == 0)
            numbers.RemoveAt(numbers.Count - 1);

        return (numbers.ToArray(), match.Groups[2].Value, match.Groups[3].Value.ToLowerInvariant());
    }

    /// <summary>
    /// Pads back to three parts when the raw input held a dot or comma, and to one part otherwise,
    /// then appends "B" plus the patch and the suffix: "1.2.0" gives "v1.2.0", "7" gives "v7" and
    /// "1,5_2" gives "v1.5.0B2".
    /// </summary>
    public static string? Normalize(string? value)
    {
        var parsed = Parse(value);
        if (parsed is null) return null;
        return "v" + string.Join('.', parsed.Value.Numbers.Concat(Enumerable.Repeat(0L, Math.Max(0, ((value!.Contains('.') || value.Contains(',')) ? 3 : 1) - parsed.Value.Numbers.Length))))
            + (parsed.Value.Patch.Length > 0 ? "B" + parsed.Value.Patch : "")
            + parsed.Value.Suffix;
    }

    /// <summary>
    /// Zero-trimmed numbers and suffixes must be equal, and patches must be equal unless either
    /// side has none, so "1.2" matches "v1.2.0B4" but "1.2B3" does not match "1.2B4"; an
    /// unparseable side never matches.
    /// </summary>
    public static bool Matches(string? a, string? b)
    {
        var left = Parse(a);
        var right = Parse(b);
        return left is not null && right is not null
            && left.Value.Numbers.AsSpan().SequenceEqual(right.Value.Numbers)
            && left.Value.Suffix == right.Value.Suffix
            && (left.Value.Patch.Length == 0 || right.Value.Patch.Length == 0 || left.Value.Patch == right.Value.Patch);
    }

    /// <summary>
    /// Gives the sign of the ordering, or null for unparseable input; missing parts count as zero,
    /// suffixes compare ordinally, and patches decide only when both have one, so "1.2" against
    /// "1.10" is negative and "1.2" against "1.2B5" is 0.
    /// </summary>
    public static int? Compare(string? a, string? b)
    {
        var left = Parse(a);
        var right = Parse(b);
        if (left is null || right is null) return null;
        // A lone number of 1000 or more is treated as a build number and is not ordered against a
        // dotted version, so "12345" against "1.2" returns null.
        if ((left.Value.Numbers.Length == 1 && left.Value.Numbers[0] >= 1_000)
            != (right.Value.Numbers.Length == 1 && right.Value.Numbers[0] >= 1_000))
            return null;
        for (var i = 0; i < Math.Max(left.Value.Numbers.Length, right.Value.Numbers.Length); i++)
        {
            var cmp = (i < left.Value.Numbers.Length ? left.Value.Numbers[i] : 0)
                .CompareTo(i < right.Value.Numbers.Length ? right.Value.Numbers[i] : 0);
            if (cmp != 0) return cmp;
        }
        var suffix = string.CompareOrdinal(left.Value.Suffix, right.Value.Suffix);
        if (suffix != 0) return suffix;
        return left.Value.Patch.Length > 0 && right.Value.Patch.Length > 0
            && long.TryParse(left.Value.Patch, out var leftPatch) && long.TryParse(right.Value.Patch, out var rightPatch)
            ? leftPatch.CompareTo(rightPatch) : 0;
    }

    public static InstalledGameVersion Read(Game game, InstallationReceipt? receipt = null)
    {
        // The launch reference wins when that file exists, else the receipt's executable; with
        // neither, an all-null record is returned.
        var executable = File.Exists(game.LaunchReference) ? game.LaunchReference : receipt?.Executable;
        if (executable is null || !File.Exists(executable))
            return new InstalledGameVersion(null, null, null, null, null, null, null);
        GameFilePaths.EnsureNoLinks(executable);

        var readable = ReadExecutable(executable);
        // When the executable is named launcher, the version comes from the other candidate
        // executables under the install path.
        if (Path.GetFileNameWithoutExtension(executable).Equals("launcher", StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(game.InstallPath))
        {
            var candidates = GameExecutableDiscovery.Candidates(game.InstallPath)
                .Where(path => !path.Equals(executable, StringComparison.OrdinalIgnoreCase)).ToArray();
            var ranked = candidates.Select(path => (Path: path, Score: GameExecutableDiscovery.Score(game.InstallPath, game.SourceTitle ?? game.Name, path))).ToArray();
            var highest = ranked.Select(p => p.Score).DefaultIfEmpty(0).Max();
            // Only candidates within 25 of a top score of at least 100 are read: with a top of
            // 140, 116 is kept and 115 is not; with no candidates the top defaults to 0 and none
            // qualify.
            var payloads = ranked.Where(p => highest >= 100 && p.Score > highest - 25).Select(p => ReadExecutable(p.Path)).ToArray();
            if (payloads.Length == 0)
            {
                var fallback = GameExecutableDiscovery.Choose(game.InstallPath, game.SourceTitle ?? game.Name, candidates);
                if (fallback is not null) payloads = [ReadExecutable(fallback)];
            }
            if (payloads.Length > 0)
            {
                var versions = payloads.Where(p => p.Version is not null).ToArray();
                // Any pair of variant versions that fail to match gives the launcher's record with
                // its version cleared and the distinct versions in the problem.
                if (versions.Any(a => versions.Any(b => !Matches(a.Version, b.Version))))
                    return readable with
                    {
                        Version = null, Origin = "conflicting-version",
                        Problem = "Spillets exe-varianter oplyser forskellige versioner: " + string.Join(", ", versions.Select(p => p.Version).Distinct())
                    };
                // The longest string carries the most detail among matching versions; this record
                // names the variant executable, not the launcher.
                if (versions.Length == payloads.Length) return versions.OrderByDescending(v => v.Version!.Length).First();
                return readable with { Version = null, Origin = "unversioned-variant" };
            }
            // With no variant read, the launcher's own version survives only if its product name
            // has the game's title key.
            if (string.IsNullOrWhiteSpace(readable.ProductName)
                || GameIdentification.TitleKey(readable.ProductName) != GameIdentification.TitleKey(game.SourceTitle ?? game.Name))
                readable = readable with { Version = null };
        }
        return readable;
    }

    internal static InstalledGameVersion ReadExecutable(string executable)
    {
        GameFilePaths.EnsureNoLinks(executable);
        var info = FileVersionInfo.GetVersionInfo(executable);
        var product = info.ProductName;
        var file = info.FileVersion;
        var product_version = info.ProductVersion;
        // Resource values from ExecutableVersionResource replace only the fields they contain, and
        // are read only when the product version does not parse or the product name is blank.
        if (Normalize(product_version) is null || string.IsNullOrWhiteSpace(product))
        {
            try
            {
                var resources = ExecutableVersionResource.Read(executable);
                product = resources.GetValueOrDefault("ProductName") ?? product;
                product_version = resources.GetValueOrDefault("ProductVersion") ?? product_version;
                file = resources.GetValueOrDefault("FileVersion") ?? file;
            }
            catch (InvalidDataException ex) when (ex.Message.StartsWith("Modstridende", StringComparison.Ordinal))
            {
                // A resource failure with this message prefix ends the read as conflicting; other
                // format or overflow failures keep the file details unchanged.
                return new InstalledGameVersion(null, executable, product, file, product_version, "conflicting-version", ex.Message);
            }
            catch (Exception ex) when (ex is BadImageFormatException or InvalidDataException or OverflowException) { }
        }
        var normalized = Normalize(product_version);
        var origin = "file-details";
        // Accepts shapes like "++Game+Main-CL-12345", giving "v12345", but not ones starting
        // "++UE4" or "++UE5" followed by +, - or /; the build must be positive.
        var embedded = Regex.Match(product_version ?? "", @"\A\+\+(?!UE[45](?:\+|[-/]))[A-Za-z0-9_+./-]{1,160}-CL-(\d+)\z", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        if (normalized is null && embedded.Success && long.TryParse(embedded.Groups[1].Value, out var build) && build > 0)
        {
            normalized = Normalize(embedded.Groups[1].Value);
            origin = "embedded-build";
        }
        // Also accepts an identifier, a build of four or more digits and a C-style weekday, month,
        // day, time and year stamp, taking the build.
        var asctime = Regex.Match(product_version ?? "",
            @"\A[A-Za-z][A-Za-z0-9_]*-(\d{4,})-(?:Mon|Tue|Wed|Thu|Fri|Sat|Sun) [A-Za-z]{3} \d{1,2} \d{2}:\d{2}:\d{2} \d{4}\z", RegexOptions.None, TimeSpan.FromSeconds(1));
        if (normalized is null && asctime.Success)
        {
            normalized = Normalize(asctime.Groups[1].Value);
            origin = "embedded-build";
        }
        // A product version starting with "++" that matched neither pattern leaves the version
        // null instead of using the file version.
        if (normalized is null && !(product_version ?? "").StartsWith("++", StringComparison.Ordinal))
            normalized = Normalize(file);
        // All-zero results such as "v0.0.0" or "v0B2" count as no version; "v0a" does not match
        // and is kept.
        if (Matches(normalized, "v0")) normalized = null;
        return new InstalledGameVersion(normalized, executable, product, file, product_version, origin, null);
    }

    public static InstalledGameVersion Resolve(Game game, InstalledGameVersion details, InstallationReceipt? receipt, StoreEntry? entry)
    {
        var root = GameIdentification.InstallationRoot(game, receipt);
        var observations = new List<(string Version, string Origin)>();
        // An executable-level problem is returned before any other source is consulted.
        if (details.Problem is not null) return details;

        if (receipt is not null && !receipt.DirectPatchCompleted)
        {
            if (receipt.VersionEvidence?.Problem is not null)
                return details with
                {
                    Version = null, Origin = "conflicting-version", Problem = receipt.VersionEvidence!.Problem
                };
        }
        var before = receipt?.PackageVersion;
        // The package version counts only if every proof file under the install root keeps its
        // recorded byte length and UTC write time, and a direct patch completed or the evidence
        // holds a version.
        if (before is not null && receipt?.VersionProof is { Count: > 0 } proof
            && (receipt.DirectPatchCompleted || receipt.VersionEvidence?.Version is not null)
            && proof.All(p => File.Exists(PackagePaths.SafeFile(root, p.Name))
                && new FileInfo(PackagePaths.SafeFile(root, p.Name)) is { } f
                && f.Length == p.Bytes && f.LastWriteTimeUtc == p.ModifiedUtc))
        {
            if (receipt.DirectPatchCompleted) return details with { Version = before, Origin = "installed-patch", Problem = null };
            // Without a direct patch, a package version that does not match the evidence version
            // is a conflict; otherwise it is recorded as original-package.
            if (receipt is not null && !receipt.DirectPatchCompleted && receipt.VersionEvidence?.Version is not null
                && !Matches(before, receipt.VersionEvidence.Version))
                return details with { Version = null, Origin = "conflicting-version", Problem = "Kvitteringens version stemmer ikke med originalpakkens oplysninger." };
            observations.Add((before, receipt is not null && !receipt.DirectPatchCompleted
                && receipt.VersionEvidence?.Version is not null ? "original-package" : "installed-patch"));
        }
        // Each file name is checked in the install root and the executable's directory, once per
        // distinct non-null directory; files over 8192 bytes are skipped.
        foreach (var name in new[] { "gameversion.txt", "version.txt", "version.json", "build.version", "patch-version.txt" })
            foreach (var directory in new[] { root, Path.GetDirectoryName(details.Executable) }.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var path = PackagePaths.SafeFile(directory, name);
                if (!File.Exists(path) || new FileInfo(path).Length > 8192) continue;
                var text = File.ReadAllText(path).Trim();
                // The whole text is tried first, then a key like version or productVersion before
                // : or = and a dotted number, so {"version": "1.4.2"} gives "v1.4.2".
                var value = Normalize(text)
                    ?? Normalize(Regex.Match(text, @"(?i)(?:game_?version|product_?version|version)\s*[""']?\s*[:=]\s*[""']?(v?\d+(?:\.\d+)+(?:B\d+)?)", RegexOptions.None, TimeSpan.FromSeconds(1)).Groups[1].Value);
                if (value is not null) observations.Add((value, "version-file"));
            }
        // Uninstall entries are read only on Windows and only when nothing else was found; access
        // failures leave the list empty.
        if (observations.Count == 0 && OperatingSystem.IsWindows())
        {
            try { observations.AddRange(RegistryVersions(root).Select(v => (v, "installed-application"))); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
        }

        if (observations.Count > 0)
        {
            if (observations.Any(a => observations.Any(b => !Matches(a.Version, b.Version))))
                return details with { Version = null, Origin = "conflicting-version", Problem = "Lokale versionsoplysninger er modstridende: " + string.Join(", ", observations.Select(o => o.Version).Distinct()) };
            // Matching observations differ only in padding or patch, so the longest string wins,
            // e.g. "v1.2.0B7" over "v1.2".
            var best = observations.OrderByDescending(o => o.Version.Length).ThenByDescending(o => o.Origin == "installed-patch").First();
            return details with { Version = best.Version, Origin = best.Origin, Problem = null };
        }
        // A generic 1.0.0 or v1 file version is dropped when the store lists a higher one: "1.3"
        // against "v1.0.0" compares as 1.
        if (Matches(details.Version, "v1.0.0"))
        {
            var expected = entry?.Version;
            if (expected is not null
                && Compare(expected, details.Version) is var difference && difference is > 0)
                return details with { Version = null, Origin = "generic-file-version" };
        }
        return details;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IReadOnlyList<string> RegistryVersions(string root)
    {
        var values = new List<string>();
        // Per-user and machine uninstall keys are scanned in both native and WOW6432Node views; an
        // entry counts when its fully qualified InstallLocation equals the root, ignoring case and
        // trailing separators.
        foreach (var scope in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        foreach (var baseKey in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
        {
            using var root_key = scope.OpenSubKey(baseKey);
            if (root_key is null) continue;
            foreach (var name in root_key.GetSubKeyNames())
            {
                using var key = root_key.OpenSubKey(name);
                var location = key?.GetValue("InstallLocation") as string;
                if (location is null || !Path.IsPathFullyQualified(location)
                    || !Path.TrimEndingDirectorySeparator(Path.GetFullPath(location)).Equals(Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
                    continue;
                var version = Normalize(key?.GetValue("DisplayVersion") as string);
                if (version is not null && !Matches(version, "v0")) values.Add(version);
            }
        }
        return values.Distinct().ToArray();
    }
}
