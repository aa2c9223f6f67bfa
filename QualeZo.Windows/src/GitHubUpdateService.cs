using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using LorroVel;
using Microsoft.Extensions.Configuration;

namespace QualeZo.Windows;

/// <summary>
/// Checks a GitHub-style releases endpoint for a newer Kit installer, downloads it into the update
/// folder, verifies its SHA-256 against the release's published digest and hands it to the update
/// launcher. The endpoint is a setting ("Updates:ReleasesUrl", also given as the environment
/// variable Updates__ReleasesUrl): either one release (…/releases/latest) or a list of releases.
/// Without it no update is looked for.
/// </summary>
public sealed partial class GitHubUpdateService
{
    public const string ReleasesUrlKey = "Updates:ReleasesUrl";
    /// <summary>An installer larger than this is refused before it is downloaded.</summary>
    private const long MaximumInstallerBytes = 1L << 30;

    private readonly Uri? _releases;
    private readonly IUpdateLauncher _launcher;
    private readonly HttpClient _http;
    private readonly Func<string> _downloadRoot;
    private readonly Version _current;

    public GitHubUpdateService(IConfiguration configuration, IUpdateLauncher launcher)
        : this(configuration[ReleasesUrlKey], launcher, CreateClient(), () => UpdateCacheCleanup.DefaultRoot,
            typeof(GitHubUpdateService).Assembly.GetName().Version ?? new Version(0, 0))
    {
    }

    internal GitHubUpdateService(string? releasesUrl, IUpdateLauncher launcher, HttpClient http, Func<string> downloadRoot, Version current)
    {
        _releases = Uri.TryCreate(releasesUrl, UriKind.Absolute, out var uri) && Allowed(uri) ? uri : null;
        _launcher = launcher;
        _http = http;
        _downloadRoot = downloadRoot;
        _current = Normalize(current);
    }

    public async Task<(bool Available, string Message, Version LatestVersion)> CheckAsync(CancellationToken ct)
    {
        if (_releases is null) return (false, "Automatisk opdatering er ikke sat op.", _current);
        var release = (await ReleasesAsync(ct)).MaxBy(item => item.Version);
        if (release is null) return (false, "Der blev ikke fundet nogen udgivelse.", _current);
        return release.Version > _current
            ? (true, $"Version {Text(release.Version)} er klar til installation.", release.Version)
            : (false, $"Du har den nyeste version ({Text(_current)}).", release.Version);
    }

    /// <summary>
    /// Installs the newest release, or exactly <paramref name="target"/> when one is given. The
    /// installer is started only after its digest has been checked; a file that does not match is
    /// deleted.
    /// </summary>
    public async Task<(bool InstallerStarted, string Message)> InstallAsync(CancellationToken ct, string currentPage, Version? target = null)
    {
        if (_releases is null) return (false, "Automatisk opdatering er ikke sat op.");
        var releases = await ReleasesAsync(ct);
        var release = target is null
            ? releases.MaxBy(item => item.Version)
            : releases.FirstOrDefault(item => item.Version == Normalize(target));
        if (release is null)
            return (false, target is null ? "Der blev ikke fundet nogen udgivelse." : $"Version {Text(Normalize(target))} blev ikke fundet.");
        if (target is null && release.Version <= _current) return (false, $"Du har den nyeste version ({Text(_current)}).");
        var digest = release.Sha256 ?? await ChecksumAssetAsync(release, ct);
        if (digest is null) return (false, "Opdateringen kan ikke kontrolleres, fordi udgivelsen mangler en SHA-256-kontrolsum.");
        if (release.Size > MaximumInstallerBytes) return (false, "Opdateringen er for stor.");

        var root = _downloadRoot();
        Directory.CreateDirectory(root);
        var installer = Path.Combine(root, release.FileName);
        var partial = installer + ".download";
        string actual;
        long length;
        try
        {
            using var response = await _http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using (var body = await response.Content.ReadAsStreamAsync(ct))
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                length = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    length += read;
                    if (length > MaximumInstallerBytes) throw new InvalidDataException("update_too_large");
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                await file.FlushAsync(ct);
                actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
        }
        catch
        {
            TryDelete(partial);
            throw;
        }
        if (!actual.Equals(digest, StringComparison.OrdinalIgnoreCase) || release.Size > 0 && length != release.Size)
        {
            TryDelete(partial);
            return (false, "Den hentede opdatering kunne ikke bekræftes og er slettet.");
        }
        File.Move(partial, installer, overwrite: true);
        _launcher.Launch(installer, release.Version, currentPage);
        return (true, $"Version {Text(release.Version)} installeres. Kit lukker og åbner igen bagefter.");
    }

    private sealed record Release(Version Version, string FileName, Uri DownloadUrl, long Size, string? Sha256, Uri? ChecksumUrl);

    /// <summary>
    /// The usable releases: not drafts, prereleases only for Alpha installs, and only those with an
    /// installer asset whose version agrees with the tag.
    /// </summary>
    private async Task<IReadOnlyList<Release>> ReleasesAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _releases);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        using var response = await _http.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return [];
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct));
        var items = document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray().ToArray()
            : [document.RootElement];
        var prerelease = RalnodorInstallation.Current.IsAlpha;
        var releases = new List<Release>();
        foreach (var item in items)
        {
            if (item.ValueKind != JsonValueKind.Object || Flag(item, "draft") || Flag(item, "prerelease") && !prerelease) continue;
            var tag = item.TryGetProperty("tag_name", out var tagValue) && tagValue.ValueKind == JsonValueKind.String ? tagValue.GetString() : null;
            if (!item.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array) continue;
            var assetList = assets.EnumerateArray().Where(asset => asset.ValueKind == JsonValueKind.Object).ToArray();
            var installer = assetList
                .Select(asset => (Asset: asset, Match: InstallerName().Match(StringOf(asset, "name") ?? "")))
                .Where(candidate => candidate.Match.Success)
                // The current product name wins over the old one when a release carries both.
                .OrderBy(candidate => candidate.Match.Groups[1].Value == "QualeZo" ? 0 : 1)
                .FirstOrDefault();
            if (installer.Match is not { Success: true } || !Version.TryParse(installer.Match.Groups[2].Value, out var assetVersion)) continue;
            var version = Normalize(assetVersion);
            if (tag is not null && Version.TryParse(tag.TrimStart('v', 'V'), out var tagVersion) && Normalize(tagVersion) != version) continue;
            if (!Uri.TryCreate(StringOf(installer.Asset, "browser_download_url"), UriKind.Absolute, out var download) || !Allowed(download)) continue;
            var name = installer.Match.Value;
            var size = installer.Asset.TryGetProperty("size", out var sizeValue) && sizeValue.TryGetInt64(out var bytes) ? bytes : 0;
            // GitHub publishes "sha256:<hex>" for each asset; older releases carry a
            // "<installer>.sha256" asset instead.
            var digest = StringOf(installer.Asset, "digest") is { } published && published.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                && Sha256Hex().IsMatch(published[7..]) ? published[7..].ToLowerInvariant() : null;
            var checksum = assetList.FirstOrDefault(asset => string.Equals(StringOf(asset, "name"), name + ".sha256", StringComparison.OrdinalIgnoreCase));
            Uri? checksumUrl = checksum.ValueKind == JsonValueKind.Object
                && Uri.TryCreate(StringOf(checksum, "browser_download_url"), UriKind.Absolute, out var checksumUri) && Allowed(checksumUri)
                ? checksumUri : null;
            releases.Add(new Release(version, name, download, size, digest, checksumUrl));
        }
        return releases;
    }

    /// <summary>The first 64-digit hex word of the release's .sha256 asset, as sha256sum writes it.</summary>
    private async Task<string?> ChecksumAssetAsync(Release release, CancellationToken ct)
    {
        if (release.ChecksumUrl is null) return null;
        var text = await _http.GetStringAsync(release.ChecksumUrl, ct);
        var word = text.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return word is not null && Sha256Hex().IsMatch(word) ? word.ToLowerInvariant() : null;
    }

    private static bool Flag(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static string? StringOf(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Downloads go over HTTPS; plain HTTP is accepted only on this machine.</summary>
    private static bool Allowed(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;

    /// <summary>
    /// Missing components count as zero, so every version has four and prints with three or four,
    /// and 0.2.1 and 0.2.1.0 compare equal.
    /// </summary>
    internal static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private static string Text(Version version) => version.ToString(version.Revision > 0 ? 4 : 3);

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("QualeZo-Kit",
            (typeof(GitHubUpdateService).Assembly.GetName().Version ?? new Version(0, 0)).ToString()));
        return client;
    }

    [GeneratedRegex("^(QualeZo|SteamMachineHelper)-(\\d+\\.\\d+\\.\\d+(?:\\.\\d+)?)-Setup\\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex InstallerName();

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Hex();
}
