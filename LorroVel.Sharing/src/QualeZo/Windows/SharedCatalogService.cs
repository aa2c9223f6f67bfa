/*
 * Runs as a hosted background loop that keeps a local store catalogue in step with a remote shared
 * catalogue feed, or, when no endpoint is configured, enriches local data from public metadata
 * lookups instead. A remote sync reads the feed state, pages through change batches from the saved
 * checkpoint up to the target revision, stores each page with its checkpoint, then uploads library
 * game records and artwork and pulls back a missing cover. A one-slot semaphore lets only one sync
 * run at a time, and overlapping callers return at once rather than wait. Refresh requests set a
 * flag that the loop polls every two seconds, and each path rewrites the status text in Message.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorroVel;
using Microsoft.Extensions.Hosting;

namespace QualeZo.Windows;

public sealed class SharedCatalogService : BackgroundService, ISharedCatalogService
{
    private readonly StoreCatalog catalog;
    private readonly GameCatalog games;
    private readonly HttpClient http;
    /// <summary>
    /// When supplied, this replaces the per-endpoint secret that LibrarySecret otherwise keeps in a
    /// DPAPI-protected file.
    /// </summary>
    private readonly Func<string>? libraryKey;
    /// <summary>
    /// When null, settings and secrets live under games.DataRoot.
    /// </summary>
    private readonly string? deviceRootOverride;
    /// <summary>
    /// SyncAsync waits on this with a zero timeout, so a second concurrent sync skips instead of
    /// queueing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Starts at 1 so the first loop pass syncs at once; it is read and written only through
    /// Interlocked because RequestRefresh can run on other threads.
    /// </summary>
    private int requested = 1;
    /// <summary>
    /// SyncAsync consumes this through Take to decide whether the library upload asks the server to
    /// check releases.
    /// </summary>
    private readonly CatalogRefreshSchedule checks = new();

    public SharedCatalogService(StoreCatalog catalog, GameCatalog games, HttpClient http,
        Func<string>? libraryKey = null, string? deviceRoot = null)
    {
        this.catalog = catalog;
        this.games = games;
        this.http = http;
        this.libraryKey = libraryKey;
        deviceRootOverride = deviceRoot;
        Message = "Åbner det fælles katalog på Appforge.";
    }

    private string DeviceRoot => deviceRootOverride ?? games.DataRoot;
    /// <summary>
    /// When true, both remote and local sync are skipped, and Configure rejects any non-empty
    /// endpoint.
    /// </summary>
    private bool RestoredLibrary =>
        CartridgeRuntimeData.Location(DeviceRoot) is not null
        || File.Exists(Path.Combine(games.DataRoot, ".cartridge-restored-runtime.json"));
    private string MetadataRoot => Path.Combine(games.DataRoot, "metadata");

    /// <summary>
    /// The settings file is re-read on every access, so an endpoint written by Configure takes
    /// effect on the next sync without a restart.
    /// </summary>
    public bool Enabled => !RestoredLibrary
        && !string.IsNullOrWhiteSpace(SharedCatalogSettings.Load(DeviceRoot).Endpoint);
    public string Message { get; private set; }

    public void RequestRefresh()
    {
        Interlocked.Exchange(ref requested, 1);
        checks.Request(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A blank or whitespace endpoint is stored as an empty string and switches to local mode; any
    /// other value is stored as the absolute URI returned by Validate.
    /// </summary>
    public void Configure(string endpoint)
    {
        endpoint = endpoint.Trim();
        // Clearing the endpoint stays allowed in the restored state, so returning to local mode
        // always works.
        if (RestoredLibrary && endpoint.Length > 0)
            throw new InvalidOperationException(
                "Gendannede data er lokale. Cartridge Hub kræver et verificeret husstandsvalg, før en forbindelse kan aktiveres.");
        PackagePaths.Write(Path.Combine(DeviceRoot, "shared-catalog.json"),
            new SharedCatalogSettings(endpoint.Length == 0 ? "" : SharedCatalogSettings.Validate(endpoint).AbsoluteUri));
        Message = endpoint.Length == 0
            ? "Data gemmes lokalt. Bibliotek og butik kontrolleres i baggrunden."
            : "Henter Appforges katalog i baggrunden.";
        RequestRefresh();
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yielding returns control to the host before the first sync, whose synchronous part would
        // otherwise delay startup.
        await Task.Yield();
        // MinValue makes the first pass due by the timer as well as by the flag.
        var next = DateTimeOffset.MinValue;
        while (!ct.IsCancellationRequested)
        {
            // Reading and clearing the flag happen in one step, so a request that arrives during a
            // sync sets it again and causes another pass within two seconds.
            if (Interlocked.Exchange(ref requested, 0) != 0 || DateTimeOffset.UtcNow >= next)
            {
                // The next due time is set before the sync, so a sync that takes longer than a
                // minute is followed straight away by another one.
                next = DateTimeOffset.UtcNow.AddMinutes(1);
                // The loop stops only when the host token fired; cancellations from anything else,
                // such as an HttpClient timeout, fall through to the next filter and are reported
                // as an unavailable source.
                try { await SyncAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception error) when (error is IOException or HttpRequestException or InvalidDataException or JsonException or ArgumentException or TaskCanceledException or CryptographicException or InvalidOperationException or PlatformNotSupportedException)
                {
                    Message = Enabled
                        ? "Appforge eller internetforbindelsen er utilgængelig. Det gemte katalog og bibliotek kan stadig bruges."
                        : "En datakilde er utilgængelig. De lokale oplysninger kan stadig bruges.";
                }
            }
            // On shutdown this delay throws, which ends the method.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    /// <summary>
    /// With syncLibrary false, the library upload is skipped and the catalogue status message is
    /// set directly.
    /// </summary>
    public async Task SyncAsync(CancellationToken ct, bool syncLibrary = true)
    {
        if (!await gate.WaitAsync(0, ct)) return;
        try
        {
            if (RestoredLibrary)
            {
                Message = "Gendannede data er lokale og uparrede. Cartridge Hub afventer et verificeret husstandsvalg.";
                return;
            }
            if (!Enabled)
            {
                await SyncLocalAsync(ct);
                return;
            }
            var endpoint = SharedCatalogSettings.Validate(SharedCatalogSettings.Load(DeviceRoot).Endpoint);
            var state = await ReadAsync<CatalogFeedState>(new Uri(endpoint, "api/v1/catalog/state"), ct);
            // The epoch must be 8 to 80 characters long and the revision must not be negative.
            if (state.Revision < 0 || state.Epoch.Length is < 8 or > 80) throw new InvalidDataException("Invalid shared catalogue state.");
            var checkpoint = catalog.RemoteCheckpoint();
            // A stored checkpoint is reused only for the same endpoint and epoch and when it is
            // not ahead of the server. For example, checkpoint 40 against server revision 55
            // resumes at 40; checkpoint 60 against 55, or a changed epoch, restarts at 0 and
            // downloads everything again.
            var cursor = checkpoint?.Endpoint == endpoint.AbsoluteUri
                && checkpoint.Epoch == state.Epoch
                && checkpoint.Revision <= state.Revision
                ? checkpoint.Revision : 0;
            while (cursor < state.Revision)
            {
                var update = await ReadAsync<CatalogFeedBatch>(new Uri(endpoint,
                    $"api/v1/catalog/changes?after={cursor}&target={state.Revision}"), ct);
                // Each page must move strictly forward and must not pass the target, so the loop
                // gains at least one revision per page and always ends; a page holds at most 100
                // entries.
                if (update.Epoch != state.Epoch || update.Target != state.Revision
                    || update.Next <= cursor || update.Next > state.Revision || update.Entries.Length > 100)
                    throw new InvalidDataException("Invalid shared catalogue checkpoint.");
                foreach (var entry in update.Entries)
                {
                    StoreLinks.Page(entry.Url);
                    // The whole page is checked before anything is stored, so a bad page stores
                    // nothing, while earlier pages stay stored with their checkpoints.
                    if (entry.Id <= 0 || entry.Title.Length > 1000 || entry.Information?.Description.Length > 12000)
                        throw new InvalidDataException("Invalid shared game information.");
                }
                // When either cover field is set, the cover URL points to the server's cover route
                // for that id; the library link fields are cleared because they describe local
                // state.
                var entries = update.Entries.Select(e => e with
                {
                    CoverUrl = e.CoverUrl is null && e.Information?.CoverUrl is null ? null : new Uri(endpoint, $"api/v1/covers/{e.Id}").AbsoluteUri,
                    LibraryGameId = null,
                    LibraryInstalled = false
                }).ToArray();
                // The checkpoint is stored together with the batch, so an interrupted sync resumes
                // after the last stored page.
                catalog.Batch(entries, null, new(endpoint.AbsoluteUri, state.Epoch, update.Next));
                cursor = update.Next;
            }
            foreach (var ranking in state.Rankings) catalog.Ranking(ranking);
            catalog.Hypervisors(state.Hypervisors);
            SyncLibraryInformation();
            // Message changes here only when the library sync reports success; when it returns
            // false, the message it set is kept.
            if (!syncLibrary || await SyncRemoteLibraryAsync(endpoint, checks.Take(DateTimeOffset.UtcNow), ct))
                Message = $"{catalog.Count:N0} spil · {state.Message ?? "fælles katalog på Appforge."}";
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Reading only the headers first lets ReadResponseAsync check the size before the body is
    /// buffered.
    /// </summary>
    internal async Task<T> ReadAsync<T>(Uri uri, CancellationToken ct)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        return await ReadResponseAsync<T>(response, ct);
    }

    private static async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // The 12,000,000-byte cap is checked against the declared length and again against the
        // bytes actually streamed, because the header may be missing or wrong.
        const int limit = 12_000_000;
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Shared catalogue page is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream(); var buffer = new byte[81_920]; int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // For example, with 11,990,000 bytes buffered, a further read of 81,920 bytes would
            // pass the cap, so this throws before writing it.
            if (memory.Length + read > limit) throw new InvalidDataException("Shared catalogue page is too large.");
            memory.Write(buffer, 0, read);
        }
        // Property names match case-insensitively; a JSON body of null deserialises to null and is
        // rejected.
        return JsonSerializer.Deserialize<T>(memory.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Invalid shared catalogue response.");
    }

    /// <summary>
    /// Copies shared information into local metadata for each game linked to a catalogue post,
    /// skipping links whose game or post is gone or whose post has no information.
    /// </summary>
    public void SyncLibraryInformation()
    {
        foreach (var source in catalog.Sources())
        {
            var game = games.Find(source.GameId);
            var entry = catalog.Find(source.PostId);
            if (game is not null && entry?.Information is { } info) SaveInformation(game, info, entry.Url);
        }
    }

    /// <summary>
    /// Writes shared information into a game's metadata unless the user's chosen source disagrees
    /// with it, keeping local values wherever the shared ones are empty.
    /// </summary>
    private void SaveInformation(Game game, GameInformation info, string? url)
    {
        var metadata = GameMetadataStore.Load(game.Id, MetadataRoot);
        // The provider id is parsed from a fixed external-id key and is used only when the
        // metadata has no SourceId.
        var provider = info.ExternalIds.TryGetValue("RAWG", out var rawg) && int.TryParse(rawg, out var rawgId) ? rawgId : (int?)null;
        var identity = metadata?.SelectedSource ?? (metadata?.SourceId is { } id ? new MetadataIdentity("RAWG", id.ToString()) : null);
        // When an explicit or legacy source is chosen and the information carries a different id
        // for that provider, or none, nothing is changed.
        if (identity is not null && (!info.ExternalIds.TryGetValue(identity.Provider, out var selected) || identity.Id != selected)) return;
        // The source title is updated even when the stored information turns out to be identical.
        games.UpdateSourceTitle(game.Id, info.Title);
        // Comparing serialised JSON skips rewriting the file when nothing has changed.
        if (metadata?.Information is { } cached && JsonSerializer.Serialize(cached) == JsonSerializer.Serialize(info)) return;
        // Empty descriptions or genres keep the stored values, a stored website wins over the post
        // URL, and artwork path, selected source and legacy information are carried over.
        GameMetadataStore.Save(new(game.Id,
            info.Title,
            info.Description.Length > 0 ? info.Description : metadata?.Description ?? "",
            info.Released?.ToString("yyyy-MM-dd") ?? metadata?.Released, info.Genres.Length > 0 ? info.Genres : metadata?.Genres ?? [],
            metadata?.Website ?? url,
            metadata?.ArtworkPath, DateTimeOffset.UtcNow, metadata?.SourceId ?? provider, info, metadata?.SelectedSource, metadata?.LegacyInformation), MetadataRoot);
    }

    /// <summary>
    /// Returns whether information is already stored after the synchronous pass; the refresh it
    /// requests runs later and is not reflected in the result.
    /// </summary>
    public bool ApplyLibraryInformation(Game game)
    {
        SyncLibraryInformation();
        RequestRefresh();
        return GameMetadataStore.Load(game.Id, MetadataRoot)?.Information is not null;
    }

    /// <summary>
    /// The injected HttpClient is disposed too.
    /// </summary>
    public override void Dispose() { gate.Dispose(); http.Dispose(); base.Dispose(); }
    public Task<CartridgeReply> HandleHubAsync(CartridgeRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A missing Source counts as empty and switches to local mode; Configure can throw from
        // here in the restored state.
        if (request.Operation == "hub.configure") Configure(request.Source ?? "");
        else if (request.Operation == "hub.refresh") RequestRefresh();
        else if (request.Operation != "hub.status")
            return Task.FromResult(new CartridgeReply(false, "unsupported_operation"));
        return Task.FromResult(new CartridgeReply(true, Enabled ? "hub_enabled" : "hub_local", Message,
            Hub: new(Enabled, SharedCatalogSettings.Load(DeviceRoot).Endpoint, Message)));
    }

    /// <summary>
    /// Returns the secret for one endpoint, kept in a file named by a hash of the endpoint and
    /// protected for the current Windows user.
    /// </summary>
    private string LibrarySecret(Uri endpoint)
    {
        if (libraryKey is not null) return libraryKey();
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Library credentials use Windows DPAPI.");
        var file = Path.Combine(DeviceRoot, "library-" + LibraryCatalog.Hash(endpoint.AbsoluteUri) + ".dpapi");
        if (File.Exists(file))
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser));
        // The new secret is 32 random bytes written as 64 lowercase hex characters.
        var secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(DeviceRoot);
        // Writing to a unique temporary name and then moving it means the final file never holds
        // partial data; Move throws if the file already appeared, and the finally block removes
        // the temporary file.
        var path = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));
            File.Move(path, file);
            return secret;
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }

    /// <summary>
    /// Builds the upload record for one game, keyed by the hash of its id, which is how
    /// SyncRemoteLibraryAsync matches the replies. The title prefers the source title, then the
    /// metadata title, then the name.
    /// </summary>
    private LibraryGameUpload Upload(Game game)
    {
        var metadata = GameMetadataStore.Load(game.Id, MetadataRoot);
        var key = LibraryCatalog.Hash(game.Id);
        var postId = catalog.Source(game.Id)?.PostId;
        return new(key, game.SourceTitle ?? metadata?.Title ?? game.Name, postId,
            metadata is null
                ? new(game.SourceTitle ?? game.Name, "", null, [], null, null, null,
                    game.UserTitle, game.SortName)
                : new(metadata.Title, metadata.Description, metadata.Released, metadata.Genres,
                    metadata.Website, metadata.SourceId, metadata.Information, game.UserTitle, game.SortName));
    }

    private async Task<bool> SyncRemoteLibraryAsync(Uri endpoint, bool checkReleases, CancellationToken ct)
    {
        var secret = LibrarySecret(endpoint); var incomplete = false;
        // Games go up in chunks of 50; with no games, DefaultIfEmpty still sends one empty request
        // so the release-check flag reaches the server.
        foreach (var chunk in games.All().Chunk(50).DefaultIfEmpty([]))
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "api/v1/library/sync"));
            request.Headers.Add("X-Cartridge-Library-Key", secret);
            request.Content = JsonContent.Create(new LibrarySyncRequest(chunk.Select(Upload).ToArray(), checkReleases));
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // A 404 stops the whole library sync and returns false, so later chunks are not sent.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                Message = "Appforges katalog skal opdateres for at gemme biblioteket. Gemte spil kan stadig bruges.";
                return false;
            }
            response.EnsureSuccessStatusCode();
            var reply = await ReadResponseAsync<LibrarySyncReply>(response, ct);
            foreach (var game in chunk)
            {
                // A reply that omits a game, or lists it twice, throws here, and the loop reports
                // the source as unavailable.
                var remote = reply.Games.SingleOrDefault(g => g.Key == LibraryCatalog.Hash(game.Id))
                    ?? throw new InvalidDataException("Library response omitted a game.");
                if (remote.Information is { } info) SaveInformation(game, info, catalog.Source(game.Id)?.Url);
                // An artwork failure for one game marks the sync incomplete but does not stop the
                // other games; cancellation by the token is let through.
                try { await SyncArtworkAsync(endpoint, secret, game, remote, ct); }
                catch (Exception error) when ((error is IOException or HttpRequestException or InvalidDataException or OperationCanceledException) && !ct.IsCancellationRequested)
                {
                    incomplete = true;
                    Message = "Nogle biblioteksbilleder kunne ikke synkroniseres. Gemte billeder kan stadig bruges; der prøves igen i baggrunden.";
                }
            }
        }
        return !incomplete;
    }
    /// <summary>
    /// Yields each local image with a fixed hashed key, a kind, and a path: the downloaded cover,
    /// the chosen cover and background, their crop originals, then the gallery files.
    /// </summary>
    private IEnumerable<(string Key, string Kind, string Path)> LocalArtwork(Game game)
    {
        var metadata = GameMetadataStore.Load(game.Id, MetadataRoot);
        if (metadata?.ArtworkPath is { } downloaded && File.Exists(downloaded))
            yield return (LibraryCatalog.Hash("metadata-cover"), "cover", downloaded);
        foreach (var cover in new[] { true, false })
        {
            var selected = GameMetadataStore.CustomArtworkPath(game.Id, cover, MetadataRoot);
            if (File.Exists(selected))
                yield return (LibraryCatalog.Hash(cover ? "selected-cover" : "selected-background"),
                    cover ? "cover" : "background", selected);
            var crop = PackagePaths.Read<GameMetadataStore.CropSelection>(selected + ".crop.json");
            // A crop original is used only when its name is a bare file name without directories
            // and exists in the metadata folder.
            if (crop is not null && Path.GetFileName(crop.SourceFile) == crop.SourceFile
                && File.Exists(Path.Combine(MetadataRoot, crop.SourceFile)))
                yield return (LibraryCatalog.Hash(cover ? "original-cover" : "original-background"),
                    cover ? "cover" : "background", Path.Combine(MetadataRoot, crop.SourceFile));
        }
        var gallery = GameArtworkGalleryStore.DirectoryPath(game.Id, MetadataRoot);
        // Gallery files are matched by extension ignoring case, and each one is keyed by its file
        // name.
        if (Directory.Exists(gallery)) foreach (var image in Directory.EnumerateFiles(gallery).Where(p => Path.GetExtension(p).ToLowerInvariant() is ".png" or ".jpg" or ".gif" or ".bmp" or ".img" or ".jpeg" or ".webp" or ".image"))
            yield return (LibraryCatalog.Hash("gallery:" + Path.GetFileName(image)), "gallery", image);
    }

    /// <summary>
    /// Uploads local images that the server lacks or holds with a different hash, then downloads a
    /// cover only when the game has no local cover file.
    /// </summary>
    private async Task SyncArtworkAsync(Uri endpoint, string secret, Game game, LibraryGameState remote, CancellationToken ct)
    {
        foreach (var image in LocalArtwork(game))
        {
            // The size is checked before the file is read into memory.
            if (new FileInfo(image.Path).Length > LibraryCatalog.MaxArtworkBytes) throw new InvalidDataException("Et biblioteksbillede er større end 64 MB.");
            var local = await File.ReadAllBytesAsync(image.Path, ct);
            if (LibraryCatalog.ImageType(local) is null) throw new InvalidDataException("Et biblioteksbillede kunne ikke læses.");
            var hash = Convert.ToHexStringLower(SHA256.HashData(local));
            // An image is skipped when the server already has the same key with the same SHA-256
            // hash.
            if (remote.Artwork.Any(a => a.Key == image.Key && a.Hash == hash)) continue;
            using var request = new HttpRequestMessage(HttpMethod.Put, new Uri(endpoint, $"api/v1/library/{remote.Key}/artwork/{image.Key}?kind={image.Kind}"));
            request.Headers.Add("X-Cartridge-Library-Key", secret);
            request.Content = new ByteArrayContent(local);
            using var response = await http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
        }
        // Metadata is reloaded here because SaveInformation may have rewritten it in the caller.
        var metadata = GameMetadataStore.Load(game.Id, MetadataRoot);
        if (metadata?.ArtworkPath is { } existingCover && File.Exists(existingCover)) return;
        // The server copy of the metadata cover is preferred; otherwise any image of kind cover is
        // used.
        var cover = remote.Artwork.FirstOrDefault(a => a.Key == LibraryCatalog.Hash("metadata-cover"))
            ?? remote.Artwork.FirstOrDefault(a => a.Kind == "cover");
        if (cover is null) return;
        using var download = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint, "api/v1/library/" + remote.Key + "/artwork/" + cover.Key));
        download.Headers.Add("X-Cartridge-Library-Key", secret);
        using var result = await http.SendAsync(download, HttpCompletionOption.ResponseHeadersRead, ct);
        result.EnsureSuccessStatusCode();
        if (result.Content.Headers.ContentLength > LibraryCatalog.MaxArtworkBytes) throw new InvalidDataException("Library image is too large.");
        await using var stream = await result.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream(); var buffer = new byte[81_920]; int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (memory.Length + read > LibraryCatalog.MaxArtworkBytes) throw new InvalidDataException("Library image is too large.");
            memory.Write(buffer, 0, read);
        }
        var bytes = memory.ToArray();
        // Nothing is written unless the size, a recognised image type and the SHA-256 hash
        // reported by the server all match.
        if (bytes.Length > LibraryCatalog.MaxArtworkBytes || LibraryCatalog.ImageType(bytes) is null || Convert.ToHexStringLower(SHA256.HashData(bytes)) != cover.Hash)
            throw new InvalidDataException("Invalid library image.");
        var path = Path.Combine(games.DataRoot, "shared-artwork", LibraryCatalog.Hash(game.Id) + ".image");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes, ct);
        // Without metadata the file is written but no record points to it.
        if (metadata is not null) GameMetadataStore.Save(metadata with { ArtworkPath = path }, MetadataRoot);
    }

    /// <summary>
    /// In local mode, stores library records in a local catalogue, enriches a few due library items
    /// and catalogue entries per pass, and caches covers and artwork locally.
    /// </summary>
    private async Task SyncLocalAsync(CancellationToken ct)
    {
        (byte[], string) downloaded = default;
        var information = new MetadataCatalog(games.DataRoot);
        var library = new LibraryCatalog(games.DataRoot);
        var scope = LibraryCatalog.Hash("local");
        // Unlike the remote path, no games means no Sync call at all.
        foreach (var chunk in games.All().Chunk(50))
            library.Sync(scope, chunk.Select(Upload).ToArray(), information, catalog);
        // Due times are keyed by post id; library items use their negated id, so item 7 is tracked
        // as -7 and never collides with a catalogue entry.
        var checks = information.NextChecks();
        var metadata = new PublicGameInformation(http, information, _ => null, source => catalog.SourceStatus(source, false, "Kilden kunne ikke nås. Lokale oplysninger er bevaret."), source => catalog.SourceStatus(source, true, "Kilden svarer."));
        var all = library.All(scope);
        // At most five unlinked library items per pass, oldest due first; items with no due time
        // sort first because the default is DateTimeOffset.MinValue.
        foreach (var item in all.Where(g => g.Game.PostId is null && (!checks.TryGetValue(-g.Id, out var due) || due <= DateTimeOffset.UtcNow)).OrderBy(g => checks.GetValueOrDefault(-g.Id)).Take(5))
        {
            await metadata.EnrichAsync(new(-item.Id, item.Game.Title, "", DateTimeOffset.UtcNow, null, null, "FitGirl", null, null, null, null, null, null, false, 0, false, null, null, item.Game.Title, null, null, false, null, null, false, null), ct, LibraryCatalog.Seed(item.Game));
            // With the five-second pauses, a full pass of up to 15 lookups takes at least 75
            // seconds.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
        foreach (var entry in catalog.VisibleEntries().Where(e => !checks.TryGetValue(e.Id, out var due) || due <= DateTimeOffset.UtcNow).OrderBy(e => checks.GetValueOrDefault(e.Id)).Take(10))
        {
            var info = await metadata.EnrichAsync(entry, ct);
            catalog.Batch([entry with { Information = info, CanonicalTitle = info.Title, ReleaseDate = info.Released, Genres = info.Genres }]);
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
        SyncLibraryInformation();
        foreach (var game in games.All())
        {
            var item = all.First(g => g.Game.Key == LibraryCatalog.Hash(game.Id));
            if (information.ForPost(-item.Id) is { } info) SaveInformation(game, info, null);
            var localMetadata = GameMetadataStore.Load(game.Id, MetadataRoot);
            if (localMetadata?.Information?.CoverUrl is { } remoteCover
                && (localMetadata.ArtworkPath is null || !File.Exists(localMetadata.ArtworkPath)))
            {
                // A provider cover already saved in the local library store is reused before any
                // download is tried.
                var key = LibraryCatalog.Hash("provider-cover");
                var image = library.ReadArtwork(scope, item.Game.Key, key);
                if (image is null
                    && await StoreArtworkCache.DownloadAsync(http, remoteCover, ct,
                        LibraryCatalog.MaxArtworkBytes) is { } found)
                {
                    downloaded = found;
                    library.SaveArtwork(scope, item.Game.Key, key, "cover", downloaded.Item1);
                    image = downloaded;
                }
                if (image is { } artwork)
                {
                    var path = Path.Combine(games.DataRoot, "shared-artwork", LibraryCatalog.Hash(game.Id) + ".image");
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    await File.WriteAllBytesAsync(path, artwork.Item1, ct);
                    GameMetadataStore.Save(localMetadata with { ArtworkPath = path }, MetadataRoot);
                }
                downloaded = default;
            }
            foreach (var image in LocalArtwork(game))
            {
                if (new FileInfo(image.Path).Length > LibraryCatalog.MaxArtworkBytes) throw new InvalidDataException("Et biblioteksbillede er større end 64 MB.");
                var local = await File.ReadAllBytesAsync(image.Path, ct);
                // Files with an unrecognised image type are skipped here, whereas the remote path
                // throws on them; images already stored with the same key and hash are not saved
                // again.
                if (LibraryCatalog.ImageType(local) is not null && !library.Artwork(scope, item.Game.Key).Any(a => a.Key == image.Key && a.Hash == Convert.ToHexStringLower(SHA256.HashData(local))))
                    library.SaveArtwork(scope, item.Game.Key, image.Key, image.Kind, local);
            }
        }
        // Sources that are marked unavailable are named in the status message.
        var warnings = catalog.ActiveSourceStatuses().Where(s => !s.Available).Select(s => s.Source).ToArray();
        Message = $"{catalog.Count:N0} spil · data gemmes lokalt." + (warnings.Length == 0 ? "" : " Utilgængelige kilder: " + string.Join(", ", warnings) + ".");
    }
}
