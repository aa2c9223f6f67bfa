/*
 * Finds a Steam entry for a game, builds and saves its metadata record, and downloads a cover and
 * a gallery of screenshots. RefreshAsync and SelectAsync take one semaphore, so record writes
 * never interleave. RefreshCoreAsync picks a Steam app id from the stored selection, from the
 * game's own Steam id, or from a single exact title match, and then hands it to SelectCoreAsync.
 * SelectCoreAsync fetches the details, downloads a landscape cover, merges supplemental
 * contributions and saves through the save delegate. ArtworkAsync takes a second semaphore and
 * needs a saved record with a Steam selection.
 */
using LorroVel;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QualeZo.Windows;

/// <summary>Searches Steam and fetches proper cover and screenshot artwork.</summary>
public sealed class PublicGameMetadataClient : IDisposable, IPublicGameMetadata
{
    private readonly HttpClient _http;
    private readonly SteamGameMetadata _provider;
    /// <summary>
    /// Receives each finished record; SelectCoreAsync calls it only after every await has
    /// completed.
    /// </summary>
    private readonly Action<GameMetadata> _save;
    private readonly Func<string, GameMetadata?> _load;
    private readonly string? _galleryRoot;
    /// <summary>
    /// Only the public constructor sets this, so Dispose leaves an injected HttpClient usable by
    /// whoever owns it.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Supplies extra metadata contributions for a Steam selection; when null, only the Steam
    /// information is merged.
    /// </summary>
    private readonly Func<MetadataContribution, CancellationToken, Task<IReadOnlyList<MetadataContribution>>>? _supplement;
    /// <summary>
    /// Serialises ArtworkAsync calls so that two gallery refreshes for a game never write the
    /// cached gallery at the same time.
    /// </summary>
    private readonly SemaphoreSlim _galleryGate = new(1);
    /// <summary>
    /// Shared by RefreshAsync and SelectAsync, so a refresh and a manual selection cannot overwrite
    /// each other's record.
    /// </summary>
    private readonly SemaphoreSlim _metadataGate = new(1);
    /// <summary>
    /// Owns its HTTP client. Selections are saved to the metadata store, gallery images go under
    /// the metadata folder of dataRoot (the device's data root when null), and a selection is
    /// supplemented from the keyless public sources (LaunchBox, Wikipedia, Metacritic).
    /// </summary>
    public PublicGameMetadataClient(string? dataRoot)
        : this(CreateHttpClient(), GameMetadataStore.Save, null, MetadataRoot(dataRoot), null)
    {
        // The chained constructor passes a null supplement, so this constructor builds the keyless
        // source on the same client and assigns it afterwards.
        _ownsHttpClient = true;
        var information = new PublicGameInformation(_http, new MetadataCatalog(dataRoot ?? CartridgePaths.DataRoot), _ => null);
        _supplement = information.KeylessSupplementAsync;
    }
    /// <summary>
    /// The 30-second timeout covers every request made through the owned client, including each
    /// image download.
    /// </summary>
    private static HttpClient CreateHttpClient() => new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// When load is null, records are read from GameMetadataStore; a null galleryRoot is passed
    /// straight through to the stores.
    /// </summary>
    internal PublicGameMetadataClient(HttpClient http, Action<GameMetadata> save, Func<string, GameMetadata?>? load = null, string? galleryRoot = null, Func<MetadataContribution, CancellationToken, Task<IReadOnlyList<MetadataContribution>>>? supplement = null)
    {
        _http = http;
        _provider = new SteamGameMetadata(http);
        _save = save;
        _load = load ?? GameMetadataStore.Load;
        _galleryRoot = galleryRoot;
        _supplement = supplement;
    }
    public void Dispose()
    {
        _metadataGate.Dispose();
        _galleryGate.Dispose();
        if (_ownsHttpClient) _http.Dispose();
    }
    public bool IsConfigured => true;
    public async Task<IReadOnlyList<GameArtworkCandidate>> ArtworkAsync(Game game, CancellationToken ct, bool refresh = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        await _galleryGate.WaitAsync(ct);
        try
        {
            // A game must have a saved metadata record before it can have a gallery; otherwise
            // this throws InvalidOperationException.
            var selected = _load(game.Id) ?? throw new InvalidOperationException("Vælg først spiloplysninger til spillet.");
            // Images saved under an older source id stay visible and are appended after the Steam
            // images in every result.
            var legacy = selected.SourceId is { } sourceId
                ? GameArtworkGalleryStore.Load(game.Id, sourceId, _galleryRoot)?.Images ?? []
                : [];
            var choice = selected.SelectedSource;
            // A selection from another provider, or one with a non-numeric id, only ever sees the
            // legacy images.
            if (choice?.Provider != "Steam" || !int.TryParse(choice.Id, out var id))
                return legacy;
            var cached = GameArtworkGalleryStore.LoadSteam(game.Id, id, _galleryRoot);
            // A non-empty cache is served without any network call unless refresh is set;
            // DistinctBy keeps the first entry for each id.
            if (!refresh && cached is { Images.Length: > 0 })
                return cached.Images.Concat(legacy).DistinctBy(value => value.Id).ToArray();
            SteamMetadataDetails? details;
            // Network, parse and timeout failures fall back to whatever images exist. The
            // cancellation check makes sure a cancel from the caller still propagates instead of
            // being hidden by that fallback.
            try { details = await DetailsAsync(id, ct); }
            catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or TaskCanceledException)
            {
                ct.ThrowIfCancellationRequested();
                if (cached is not null || legacy.Length > 0)
                    return (cached?.Images ?? []).Concat(legacy).ToArray();
                // Rethrows only when there is no cache and no legacy image to show.
                throw;
            }
            if (details is null)
                return (cached?.Images ?? []).Concat(legacy).ToArray();
            // Limits the gallery to two concurrent image downloads.
            using var downloads = new SemaphoreSlim(2);
            // Downloads that fail return null and are dropped by OfType. New images come before
            // cached ones, and since an id is a hash of its URL, duplicates collapse. For example,
            // 6 new images plus 5 distinct cached ones keep the 6 new images and the first 2
            // cached.
            var fresh = (await Task.WhenAll(details.ArtworkUrls.Select(async url =>
            {
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
                await downloads.WaitAsync(ct);
                try { return await DownloadCandidateAsync(game, url, id, ct); }
                finally { downloads.Release(); }
            }))).OfType<GameArtworkCandidate>()
                .Concat(cached?.Images ?? [])
                .DistinctBy(image => image.Id)
                .Take(8)
                .ToArray();
            // Re-reads the record after the downloads finish. The gallery is saved only if the
            // selection still compares equal to the choice read at the start and at least one
            // image survived, so an empty result never replaces the cache.
            if (_load(game.Id)?.SelectedSource == choice && fresh.Length > 0)
                GameArtworkGalleryStore.SaveSteam(game.Id, new GameArtworkGallery(id, fresh, "RAWG"), _galleryRoot);
            return fresh.Concat(legacy).DistinctBy(value => value.Id).ToArray();
        }
        finally
        {
            _galleryGate.Release();
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task<GameArtworkCandidate?> DownloadCandidateAsync(Game game, string url, int steamAppId, CancellationToken ct)
    {
        // Returns null for URLs that SafeImage rejects or that are not absolute, so they never
        // produce a candidate.
        if (!SteamGameMetadata.SafeImage(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        // The same URL always maps to the same 24-hex-character id and file name, which is what
        // the DistinctBy calls rely on.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 24);
        var directory = GameArtworkGalleryStore.DirectoryPath(game.Id, _galleryRoot);
        var path = Path.Combine(directory, id + ".jpg");
        // A unique temporary name means two downloads aimed at the same target never write to the
        // same temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            // A missing Content-Length compares as false here and passes, so the streaming loop
            // below enforces the same 25,000,000-byte cap.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 25_000_000) return null;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            var chunk = new byte[81_920];
            int read;
            while ((read = await source.ReadAsync(chunk, ct)) > 0)
            {
                if (buffer.Length + read > 25_000_000) return null;
                buffer.Write(chunk, 0, read);
            }
            buffer.Position = 0;
            using var image = System.Drawing.Image.FromStream(buffer, false, true);
            // Requires at least 512×288 and at most 48,000,000 pixels. For example, 1920×1080
            // (2,073,600 pixels) passes, while 8000×7000 (56,000,000 pixels) is rejected.
            if (image.Width < 512 || image.Height < 288 || (long)image.Width * image.Height > 48_000_000) return null;
            Directory.CreateDirectory(directory);
            await File.WriteAllBytesAsync(temporary, buffer.ToArray(), ct);
            // The file is written completely before this move replaces any earlier file at the
            // target path.
            File.Move(temporary, path, true);
            return new GameArtworkCandidate(id, path, image.Width, image.Height, "Steam", null, "https://store.steampowered.com/app/" + steamAppId + "/");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException or ArgumentException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
        {
            // A cancellation from the caller propagates; every other listed failure just drops
            // this one image.
            ct.ThrowIfCancellationRequested();
            return null;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private static string MetadataRoot(string? dataRoot) => Path.Combine(CartridgeRuntimeData.Root(dataRoot ?? CartridgePaths.DataRoot), "metadata");
    public async Task<GameMetadata?> RefreshAsync(Game game, CancellationToken ct)
    {
        await _metadataGate.WaitAsync(ct);
        try { return await RefreshCoreAsync(game, ct); }
        finally { _metadataGate.Release(); }
    }
    private async Task<GameMetadata?> RefreshCoreAsync(Game game, CancellationToken ct)
    {
        var previous = _load(game.Id);
        // A stored Steam selection is fetched again by its app id, so a refresh picks up changed
        // store details.
        if (previous?.SelectedSource is { Provider: "Steam", Id: var providerId }
            && int.TryParse(providerId, out var selectedAppId))
            return await SelectCoreAsync(game, selectedAppId, ct);
        // A record from another source, or with a non-Steam selection, is returned unchanged.
        if (previous?.SourceId is not null || previous?.SelectedSource is not null) return previous;
        if (game.Provider == "steam"
            && int.TryParse(game.ProviderId, out var appId))
            return await SelectCoreAsync(game, appId, ct);
        // Archive games are matched on the title that ArchiveLibrary derives from the name with
        // ".zip" appended.
        var title = game.Provider == "archive" ? ArchiveLibrary.Title(game.Name + ".zip") : game.Name;
        // Only results from the first page whose normalized key equals the title's key count as
        // matches.
        var candidates = (await SearchAsync(title, 1, ct))
            .Where(item => GameTitleMatch.Key(item.Title) == GameTitleMatch.Key(title))
            .ToArray();
        // Tries the broadened title once, and only when the exact title found nothing. A game is
        // selected only when there is exactly one match, so two equal-key results give null.
        if (candidates.Length == 0 && GameTitleMatch.Broaden(title) != title)
        {
            title = GameTitleMatch.Broaden(title);
            candidates = (await SearchAsync(title, 1, ct))
                .Where(item => GameTitleMatch.Key(item.Title) == GameTitleMatch.Key(title))
                .ToArray();
        }
        // Never guess metadata from catalog fragments such as "l-047" or "rom".
        return candidates.Length == 1 ? await SelectCoreAsync(game, candidates[0].Id, ct) : null;
    }
    public Task<IReadOnlyList<MetadataCandidate>> SearchAsync(string query, int page, CancellationToken ct) => _provider.SearchAsync(query, page, ct);
    public Task<SteamMetadataDetails?> DetailsAsync(int id, CancellationToken ct) => _provider.DetailsAsync(id, ct);
    public async Task<GameMetadata> SelectAsync(Game game, int steamAppId, CancellationToken ct)
    {
        await _metadataGate.WaitAsync(ct);
        try { return await SelectCoreAsync(game, steamAppId, ct); }
        finally { _metadataGate.Release(); }
    }
    private async Task<GameMetadata> SelectCoreAsync(Game game, int steamAppId, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Rejects zero and negative app ids before any request is made.
        if (steamAppId <= 0) throw new ArgumentException("Ugyldigt spilvalg.");
        // Preflight before changing records or artwork; cancellation must leave the previous assignment intact.
        var details = await DetailsAsync(steamAppId, ct) ?? throw new InvalidDataException("Det valgte Steam-spil kunne ikke læses.");
        var previous = _load(game.Id);
        var information = details.Information;
        // When the same app is chosen again, the current cover becomes the baseline that a
        // download must beat, so it is not replaced by a smaller image.
        var preserveArtwork = previous?.SelectedSource == new MetadataIdentity("Steam", steamAppId.ToString());
        // Returns null when no image qualifies; the record then keeps its previous ArtworkPath.
        var artwork = await DownloadArtworkAsync(game, details.ArtworkUrls, ct, preserveArtwork, steamAppId);
        var supplemental = _supplement is null
            ? Array.Empty<MetadataContribution>()
            : await _supplement(information, ct);
        // The Steam information is placed first in the sequence given to the merge. The id of the
        // merged record keeps the earlier id, or "game:" plus the game id for a first selection.
        var merged = GameInformationMerge.Merge(
            previous?.Information?.Id ?? "game:" + game.Id,
            game.Name,
            supplemental.Prepend(information));
        // Keeps any existing legacy information. Otherwise, a record built from an older SourceId
        // with no selection turns its information into the legacy copy.
        var legacy = previous?.LegacyInformation ?? (previous?.SourceId is not null && previous.SelectedSource is null
            ? previous.Information
            : null);
        var metadata = new GameMetadata(game.Id, merged.Title, merged.Description,
            merged.Released?.ToString("yyyy-MM-dd"), merged.Genres, information.Url,
            artwork ?? previous?.ArtworkPath, DateTimeOffset.UtcNow, previous?.SourceId,
            merged, new MetadataIdentity("Steam", steamAppId.ToString()), legacy);
        _save(metadata);
        return metadata;
    }
    /// <summary>
    /// Lowercases the name and keeps only letters and digits, so "Half-Life 2" becomes "halflife2";
    /// null gives an empty string.
    /// </summary>
    internal static string Normalize(string name) => new(Array.FindAll((name ?? "").ToLowerInvariant().ToCharArray(), char.IsLetterOrDigit)!);
    /// <summary>
    /// Removes a RAWG resize or crop prefix to reach the full-size image, so
    /// "/media/crop/600/400/games/a.jpg" becomes "/media/games/a.jpg"; any other URL is returned
    /// unchanged.
    /// </summary>
    internal static string OriginalArtworkUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "media.rawg.io") return url;
        var path = Regex.Replace(uri.AbsolutePath, @"^/media/(?:resize|crop)/\d+/\d+/", "/media/");
        return new UriBuilder(uri) { Path = path }.Uri.AbsoluteUri;
    }
    [SupportedOSPlatform("windows")]
    private async Task<string?> DownloadArtworkAsync(Game game, string[] sources, CancellationToken ct, bool preserveExisting, int steamAppId)
    {
        var existing = preserveExisting ? _load(game.Id) : null;
        // A preserved cover counts only if its file still exists; an unreadable file leaves the
        // baseline at zero pixels.
        var artworkPath = existing?.ArtworkPath is { } existingPath && File.Exists(existingPath) ? existingPath : null;
        long bestPixels = 0;
        if (artworkPath is not null)
        {
            try
            {
                using var current = System.Drawing.Image.FromFile(artworkPath);
                bestPixels = (long)current.Width * current.Height;
            }
            catch (Exception exception) when (exception is ArgumentException or OutOfMemoryException or IOException or System.Runtime.InteropServices.ExternalException)
            {
                // An invalid previous cover is simply not a protected fallback.
            }
        }
        // Tries each URL first in its original-size form and then as given, with duplicates
        // removed.
        foreach (var url in sources.Where(value => !string.IsNullOrWhiteSpace(value)).SelectMany(value => new[] { OriginalArtworkUrl(value), value }).Distinct())
        {
            if (!SteamGameMetadata.SafeImage(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            try
            {
                using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 25_000_000) continue;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                using var buffer = new MemoryStream();
                var chunk = new byte[81_920];
                int read;
                while ((read = await source.ReadAsync(chunk, ct)) > 0)
                {
                    if (buffer.Length + read > 25_000_000) throw new InvalidDataException("artwork_too_large");
                    buffer.Write(chunk, 0, read);
                }
                buffer.Position = 0;
                using var image = System.Drawing.Image.FromStream(buffer, false, true);
                var pixels = (long)image.Width * image.Height;
                // Portrait images are skipped, and a candidate must have strictly more pixels than
                // the current best. With a 1920×1080 baseline, a 1280×720 image is ignored.
                if (image.Width < image.Height || pixels <= bestPixels) continue;
                // The file name carries the app id, so covers for different Steam selections never
                // overwrite each other.
                var path = Path.ChangeExtension(GameMetadataStore.ArtworkPath(game.Id, _galleryRoot), null) + "-steam-" + steamAppId + ".jpg";
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path + ".tmp", buffer.ToArray(), ct);
                File.Move(path + ".tmp", path, true);
                artworkPath = path;
                bestPixels = pixels;
                // Stops searching once an image of at least 3840×2160 has been saved.
                if (image.Width >= 3840 && image.Height >= 2160) break;
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException or ArgumentException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
            {
                // An unavailable mirror should not leave the game without its existing cover.
                ct.ThrowIfCancellationRequested();
            }
        }
        // Gives the best downloaded path, the preserved existing cover, or null.
        return artworkPath;
    }
}
