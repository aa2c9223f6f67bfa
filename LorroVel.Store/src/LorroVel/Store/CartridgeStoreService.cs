/*
 * Turns each Cartridge pipe request into a CartridgeReply and runs two background loops beside the
 * request handlers. HandleAsync picks a private handler by the operation string, and any exception
 * a handler throws is turned into a failure reply with a code, so callers get replies rather than
 * faults. The download loop and the catalogue loop each sleep on their own one-slot semaphore with
 * a timeout, and handlers that change the queue, the settings or the sync request call Wake to cut
 * that sleep short. Handlers share the DownloadManager and StoreCatalog with the loops and read
 * fresh snapshots of jobs, games and sources on every call.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QualeZo.Windows;

namespace LorroVel.Store;

/// <summary>
/// The Store behind the Cartridge pipe: the coordinator forwards every store.*, download.* and
/// game.versions operation here. Catalogue operations read the FitGirl catalogue (StoreCatalog,
/// refreshed by FitGirlCatalogProvider); download operations drive the DownloadManager queue. In the
/// background the service keeps the catalogue in sync (hourly, at once after store.sync) and runs
/// the download scheduling pass every couple of seconds (Store:TickMilliseconds, default 2000) and
/// at once after a queue change. Stopping suspends the downloads.
/// </summary>
/// <remarks>
/// Operations and the request fields they read:
/// store.status, store.sync; store.browse / store.search (Search, Page, StoreGenre, StoreLanguage,
/// StoreYear, StoreSort, StorePeriod); store.details (StoreId); store.options; store.rankings;
/// store.torbox (ApiKey: sets the TorBox key, blank removes it);
/// download.list, download.removed; download.enqueue / download.start / download.redownload
/// (StoreId, Source, GameId); download.pause, download.resume / download.restart,
/// download.cancel, download.prioritize, download.move_up, download.move_down, download.remove,
/// download.restore, download.replace_zip (JobId); download.settings (Downloads);
/// download.links (JobId, Links, ArchivePassword; without Links the container is read directly);
/// download.password (JobId); download.host (JobId); download.host.resolve (JobId,
/// DirectDownload, HostResolutionIndex); game.versions (GameId).
/// </remarks>
public sealed class CartridgeStoreService : BackgroundService, ICartridgeStoreService
{
    private readonly DownloadManager _downloads;
    private readonly StoreCatalog _store;
    private readonly GameCatalog _games;
    private readonly ArchiveLibrary _archives;
    private readonly FitGirlCatalogProvider _catalog;
    private readonly TorBoxClient _torbox;
    private readonly FilecryptResolverClient _filecrypt;
    private readonly IServiceProvider _services;
    private readonly ILogger<CartridgeStoreService>? _logger;
    private readonly TimeSpan _tick;
    /// <summary>
    /// Decides when a catalogue sync is due; the catalogue loop only asks it after each wait, and
    /// RequestSync and failed syncs feed it.
    /// </summary>
    private readonly CatalogRefreshSchedule _schedule = new();
    /// <summary>
    /// Each semaphore holds at most one permit, so any number of wakes before the loop next waits
    /// add up to a single early pass.
    /// </summary>
    private readonly SemaphoreSlim _downloadWake = new(0, 1), _catalogWake = new(0, 1);
    private readonly LibraryGameVersions _versions = new();
    /// <summary>
    /// MinValue makes the first successful sync also run the audit.
    /// </summary>
    private DateTimeOffset _lastAudit = DateTimeOffset.MinValue;

    public CartridgeStoreService(DownloadManager downloads, StoreCatalog store, GameCatalog games, ArchiveLibrary archives,
        FitGirlCatalogProvider catalog, TorBoxClient torbox, FilecryptResolverClient filecrypt, IServiceProvider services,
        IConfiguration? configuration = null, ILogger<CartridgeStoreService>? logger = null)
    {
        _downloads = downloads;
        _store = store;
        _games = games;
        _archives = archives;
        _catalog = catalog;
        _torbox = torbox;
        _filecrypt = filecrypt;
        _services = services;
        _logger = logger;
        // The setting is clamped to 100–60000 ms: "50" gives 100 ms, "120000" gives 60000 ms, and
        // a missing or non-numeric value gives 2000 ms.
        _tick = TimeSpan.FromMilliseconds(int.TryParse(configuration?["Store:TickMilliseconds"], out var tick) ? Math.Clamp(tick, 100, 60_000) : 2000);
    }

    /// <summary>
    /// The returned task completes only when both loops have ended, which happens on cancellation
    /// or, for the catalogue loop, a cancelled sync.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(CatalogLoopAsync(stoppingToken), DownloadLoopAsync(stoppingToken));

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The loops end first, so no scheduling pass starts transfers while they are suspended.
        await base.StopAsync(cancellationToken);
        // Suspension gets the host's shutdown token, so it can be cut short if shutdown runs out
        // of time.
        await _downloads.SuspendAsync(cancellationToken);
    }

    private async Task DownloadLoopAsync(CancellationToken ct)
    {
        // Yielding first lets ExecuteAsync hand its task back to the host before any scheduling
        // pass runs, so startup is not held up by the first tick.
        await Task.Yield();
        while (!ct.IsCancellationRequested)
        {
            // An OperationCanceledException thrown while the service is still running is treated
            // as an ordinary failure; only the exception type is logged, so messages never reach
            // the log.
            try { await _downloads.TickAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger?.LogWarning("Download scheduling failed: {ErrorType}", ex.GetType().Name); }
            // The wait ends on a wake or after _tick; either way the next pass follows, so _tick
            // is the longest gap after a pass finishes, not a fixed rate.
            try { await _downloadWake.WaitAsync(_tick, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task CatalogLoopAsync(CancellationToken ct)
    {
        await Task.Yield();
        while (!ct.IsCancellationRequested)
        {
            // Checked after every wait, so with the one-minute timeout below a due sync starts at
            // most about a minute late unless a wake arrives sooner.
            if (_schedule.Take(DateTimeOffset.UtcNow))
            {
                try
                {
                    // A failing sync skips discovery and the audit and goes to the failure branch.
                    await _catalog.SyncAsync(ct);
                    await _catalog.RefreshDiscoveryAsync(ct);
                    // The audit reads every post id once a day and refetches posts that are
                    // missing or stored under an older schema.
                    if (DateTimeOffset.UtcNow - _lastAudit > TimeSpan.FromDays(1))
                    {
                        await _catalog.AuditAsync(ct);
                        // Stamped only after the audit succeeds, so a failed audit is tried again
                        // on the next due sync.
                        _lastAudit = DateTimeOffset.UtcNow;
                    }
                    _store.SourceStatus("FitGirl", true, "Kataloget er opdateret.");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    _logger?.LogWarning("Store catalogue sync failed: {ErrorType}", ex.GetType().Name);
                    // Tells the schedule the attempt failed, so the next try comes sooner than the
                    // regular interval.
                    _schedule.Retry(DateTimeOffset.UtcNow);
                    _store.SourceStatus("FitGirl", false, "Kataloget kunne ikke opdateres. Der prøves igen om fem minutter.");
                }
            }
            // A one-minute timeout bounds how late an hourly sync can start; RequestSync wakes the
            // loop sooner.
            try { await _catalogWake.WaitAsync(TimeSpan.FromMinutes(1), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Release on a semaphore that already holds its permit throws SemaphoreFullException; ignoring
    /// it makes repeated wakes harmless.
    /// </summary>
    private static void Wake(SemaphoreSlim signal)
    {
        try { signal.Release(); }
        catch (SemaphoreFullException) { }
    }

    public async Task<CartridgeReply> HandleAsync(CartridgeRequest request, CancellationToken ct)
    {
        // The catch clauses below are tried in order; anything not matched, including an
        // OperationCanceledException for the caller's own token, leaves HandleAsync. An
        // HttpRequestException or a TaskCanceledException raised while ct is not cancelled always
        // becomes source_unavailable.
        try
        {
            // Every async handler is awaited inside the try, so its exceptions reach the catch
            // clauses; an unknown operation gets a failure reply rather than an exception.
            return request.Operation switch
            {
                "store.status" => Status(),
                "store.sync" => RequestSync(),
                "store.browse" or "store.search" => Browse(request),
                "store.details" => await DetailsAsync(request, ct),
                "store.options" => new CartridgeReply(true, "store_options", StoreOptions: _store.Browse().Options),
                "store.rankings" => Rankings(),
                "store.torbox" => await TorBoxAsync(request, ct),
                "download.list" => Queue("downloads"),
                "download.removed" => new CartridgeReply(true, "removed_downloads", Downloads: _downloads.RemovedJobs()),
                "download.enqueue" or "download.start" or "download.redownload" => await EnqueueAsync(request, ct),
                "download.pause" => await IntentAsync(request, "paused", ct),
                "download.resume" or "download.restart" => await IntentAsync(request, "running", ct),
                "download.cancel" => await IntentAsync(request, "cancelled", ct),
                "download.prioritize" => await QueueChangeAsync(request, id => _downloads.PrioritizeAsync(id, ct)),
                "download.move_up" => await QueueChangeAsync(request, id => _downloads.MoveAsync(id, -1, ct)),
                "download.move_down" => await QueueChangeAsync(request, id => _downloads.MoveAsync(id, 1, ct)),
                "download.remove" => await QueueChangeAsync(request, id => _downloads.RemoveAsync(id, ct)),
                "download.restore" => await QueueChangeAsync(request, id => _downloads.RestoreAsync(id, ct)),
                "download.replace_zip" => await QueueChangeAsync(request, id => _downloads.ReplaceLegacyZipAsync(id, ct)),
                "download.settings" => await SettingsAsync(request, ct),
                "download.links" => await LinksAsync(request, ct),
                "download.password" => Password(request),
                "download.host" => Host(request),
                "download.host.resolve" => await ResolveHostAsync(request, ct),
                "game.versions" => Versions(request, ct),
                _ => new CartridgeReply(false, "unknown_operation")
            };
        }
        // The manager's own messages are Danish and meant for the user; other faults get a plain
        // explanation.
        catch (DownloadSourceException ex) { return new CartridgeReply(false, ex.Code, ex.Message); }
        catch (DownloadRateLimitedException ex) { return new CartridgeReply(false, "torbox_rate_limit", ex.Message); }
        // A source that times out (HttpClient cancels on its own timeout) is unavailable, not a
        // cancelled request.
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested) { return new CartridgeReply(false, "source_unavailable", "Kilden svarer ikke lige nu. Prøv igen om lidt."); }
        catch (ArgumentException ex) { return new CartridgeReply(false, "invalid_request", ex.Message); }
        catch (InvalidDataException ex) { return new CartridgeReply(false, "download_conflict", ex.Message); }
        catch (InvalidOperationException ex) { return new CartridgeReply(false, "operation_refused", ex.Message); }
        catch (PlatformNotSupportedException) { return new CartridgeReply(false, "platform_unsupported", "Funktionen kræver Windows."); }
        catch (IOException) { return new CartridgeReply(false, "storage_unavailable", "Destinationen eller datamappen kunne ikke bruges."); }
    }

    private CartridgeReply Status()
    {
        // The store reports syncing until a sync has completed at least once (CompletedUtc still
        // null).
        var state = _store.State();
        // The FitGirl status message from the last sync, or null before one was recorded.
        var source = _store.SourceStatuses().FirstOrDefault(s => s.Source == "FitGirl");
        return new CartridgeReply(true, state.CompletedUtc is null ? "store_syncing" : "store_ready", source?.Message,
            StoreTotal: _store.Count, TorBoxConfigured: _torbox.IsConfigured, DownloadQueue: DownloadQueueSummary.From(_downloads.Jobs()));
    }

    private CartridgeReply RequestSync()
    {
        // A request within five minutes of the last sync is ignored by the schedule.
        _schedule.Request(DateTimeOffset.UtcNow);
        // Without the wake the catalogue loop could sleep up to a minute before asking the
        // schedule.
        Wake(_catalogWake);
        // The status reply is reused with only its code and message replaced.
        return Status() with { Code = "store_sync_requested", Message = "Kataloget opdateres." };
    }

    private CartridgeReply Browse(CartridgeRequest request)
    {
        // Searches longer than 200 characters are refused as invalid_request.
        if (request.Search?.Length > 200) throw new ArgumentException("Søgningen er for lang.");
        // Unknown sorts fall back to "newest"; for example StoreSort "rating" browses as "newest".
        var sort = request.StoreSort is "newest" or "oldest" or "updated" or "title" or "popular" ? request.StoreSort : "newest";
        // An unknown period becomes null, which browses without a period filter.
        var period = request.StorePeriod is "week" or "month" or "year" ? request.StorePeriod : null;
        var result = _store.Browse(request.Search ?? "", request.Page, request.StoreGenre, request.StoreLanguage, request.StoreYear, sort, period, Presenter());
        return new CartridgeReply(true, "store_entries",
            StoreEntries: result.Entries.Select(StorePresentation.Summary).ToArray(), StoreTotal: result.Total, StoreOptions: result.Options,
            StoreFeatured: result.Featured.Select(StorePresentation.Summary).ToArray(), StoreRankings: result.Rankings, TorBoxConfigured: _torbox.IsConfigured);
    }

    private CartridgeReply Rankings()
    {
        // Browsing with defaults only to get its featured list and rankings; the entries are not
        // returned.
        var result = _store.Browse(presentation: Presenter());
        return new CartridgeReply(true, "store_rankings", StoreFeatured: result.Featured.Select(StorePresentation.Summary).ToArray(), StoreRankings: result.Rankings);
    }

    private async Task<CartridgeReply> DetailsAsync(CartridgeRequest request, CancellationToken ct)
    {
        // A missing StoreId surfaces as invalid_request through HandleAsync.
        var id = request.StoreId ?? throw new ArgumentException("Vælg et spil i butikken.");
        var entry = _store.Find(id);
        // A post that is missing or was read under an older schema is fetched from the store; a
        // stored post is still shown when the store cannot be reached.
        if (entry is null || entry.DetailSchema < StorePresentation.Schema)
        {
            // HTTP errors are swallowed when a stored entry exists (the stored one is shown) or on
            // 404 (the reply becomes store_entry_not_found); any other HTTP error reaches
            // HandleAsync as source_unavailable.
            try { await _catalog.DetailsAsync(id, ct); }
            catch (HttpRequestException error) when (entry is not null || error.StatusCode == System.Net.HttpStatusCode.NotFound) { }
            // Read again because the fetch writes the post into the store.
            entry = _store.Find(id);
        }
        if (entry is null) return new CartridgeReply(false, "store_entry_not_found", "Spillet findes ikke i butikken.");
        // A source link counts only while its game still exists in the library.
        var source = _store.Sources().FirstOrDefault(s => s.PostId == id && _games.Find(s.GameId) is not null);
        return new CartridgeReply(true, "store_entry", StoreEntry: Presenter()(entry),
            Downloads: _downloads.Jobs().Where(j => j.PostId == id).ToArray(), GameSource: source, TorBoxConfigured: _torbox.IsConfigured);
    }

    /// <summary>
    /// Adds what this device knows to catalogue entries: the library game linked to the post, whether
    /// it is installed, and whether the post was downloaded before.
    /// </summary>
    private Func<StoreEntry, StoreEntry> Presenter()
    {
        // Built once per Presenter call, so the returned function answers from this snapshot and
        // each entry lookup is a dictionary hit.
        var games = _games.All().ToDictionary(g => g.Id, StringComparer.Ordinal);
        // When several sources link one post to library games, the first source's game is used.
        var linked = _store.Sources().Where(s => games.ContainsKey(s.GameId)).GroupBy(s => s.PostId).ToDictionary(g => g.Key, g => games[g.First().GameId]);
        // Removed jobs are included, so a completed download that was later removed still marks
        // its post as downloaded.
        var downloaded = _downloads.Jobs().Concat(_downloads.RemovedJobs()).Where(j => j.State == "complete").Select(j => j.PostId).ToHashSet();
        return entry => linked.TryGetValue(entry.Id, out var game)
            ? entry with { LibraryGameId = game.Id, LibraryInstalled = game.IsInstalled, PreviouslyDownloaded = downloaded.Contains(entry.Id) }
            : entry with { PreviouslyDownloaded = downloaded.Contains(entry.Id) };
    }

    private async Task<CartridgeReply> TorBoxAsync(CartridgeRequest request, CancellationToken ct)
    {
        // A null ApiKey only reports whether a key is set; the key is changed only when the field
        // is present.
        if (request.ApiKey is not null)
        {
            _torbox.Configure(request.ApiKey);
            // Torrent jobs that stopped for the missing key continue once a key is stored.
            if (_torbox.IsConfigured)
                foreach (var job in _downloads.Jobs().Where(j => j.State == "needs_key" && j.Intent == "running"))
                    await _downloads.IntentAsync(job.Id, "running", ct);
            // Woken even when no job was restarted, so a key change is seen on the next pass.
            Wake(_downloadWake);
        }
        return _torbox.IsConfigured
            ? new CartridgeReply(true, "torbox_configured", "TorBox-nøglen er gemt.", TorBoxConfigured: true)
            : new CartridgeReply(true, "torbox_missing", "Torrentdownloads kræver en TorBox-nøgle. Direkte filhostdownloads kræver ingen nøgle.", TorBoxConfigured: false);
    }

    private CartridgeReply Queue(string code, string? message = null)
    {
        // Ascending priority, so the lowest number comes first.
        var jobs = _downloads.Jobs().OrderBy(j => j.Priority).ToArray();
        return new CartridgeReply(true, code, message, Downloads: jobs, DownloadSettings: _downloads.Settings(),
            TorBoxConfigured: _torbox.IsConfigured, DownloadQueue: DownloadQueueSummary.From(jobs));
    }

    private async Task<CartridgeReply> EnqueueAsync(CartridgeRequest request, CancellationToken ct)
    {
        var id = request.StoreId ?? throw new ArgumentException("Vælg et spil i butikken.");
        var entry = _store.Find(id);
        // A post the store does not hold fails without an exception.
        if (entry is null) return new CartridgeReply(false, "store_entry_not_found", "Spillet findes ikke i butikken.");
        if (_store.Excluded(entry)) return new CartridgeReply(false, "store_entry_blocked", "Denne udgivelse kan ikke hentes fra Cartridge.");
        var sources = entry.Sources ?? [];
        // Without a chosen source, a magnet is preferred when a TorBox key exists, otherwise the
        // first direct or container link.
        var source = request.Source ?? sources.FirstOrDefault(s => _torbox.IsConfigured && StoreLinks.Magnet(s))
            ?? sources.FirstOrDefault(s => StoreLinks.Download(s) || StoreLinks.Filecrypt(s));
        // Whether chosen or picked, the source must be one of the post's own links (ordinal
        // match), so no other URL can be queued here; no usable link also ends here.
        if (source is null || !sources.Contains(source, StringComparer.Ordinal))
            throw new ArgumentException("Kilden hører ikke til spillets side i butikken.");
        // A blank GameId is passed as null.
        var job = await _downloads.EnqueueAsync(Presenter()(entry), source, "base", string.IsNullOrWhiteSpace(request.GameId) ? null : request.GameId, ct);
        Wake(_downloadWake);
        // The queue reply's Downloads list is narrowed to the new job.
        return Queue("download_queued", "Downloaden er sat i kø.") with { Downloads = [job] };
    }

    private async Task<CartridgeReply> IntentAsync(CartridgeRequest request, string intent, CancellationToken ct)
    {
        await _downloads.IntentAsync(JobId(request), intent, ct);
        Wake(_downloadWake);
        // Any intent other than running or paused, here only cancelled, maps to
        // download_cancelled.
        return Queue(intent switch { "running" => "download_resumed", "paused" => "download_paused", _ => "download_cancelled" });
    }

    private async Task<CartridgeReply> QueueChangeAsync(CartridgeRequest request, Func<string, Task> change)
    {
        // The change receives the validated job id; its exceptions are mapped by HandleAsync.
        await change(JobId(request));
        Wake(_downloadWake);
        return Queue("downloads");
    }

    private async Task<CartridgeReply> SettingsAsync(CartridgeRequest request, CancellationToken ct)
    {
        // Without settings in the request only the current settings are returned.
        if (request.Downloads is { } settings)
        {
            await _downloads.ConfigureAsync(settings, ct);
            Wake(_downloadWake);
        }
        return Queue("download_settings");
    }

    private async Task<CartridgeReply> LinksAsync(CartridgeRequest request, CancellationToken ct)
    {
        var id = JobId(request);
        var links = request.Links;
        var password = request.ArchivePassword;
        if (links is not { Count: > 0 })
        {
            // Without a pasted list the container page itself is read; a page that only shows its
            // links after a captcha leaves the job waiting for the user.
            var job = _downloads.Jobs().SingleOrDefault(j => j.Id == id && j.State == "captcha")
                ?? throw new ArgumentException("Linkafklaringen er ikke aktiv.");
            // Only Filecrypt sources are read automatically; any other source, or a page that
            // cannot be read, asks for a pasted list.
            var resolved = StoreLinks.Filecrypt(job.Source) ? await _filecrypt.TryResolvePackageAsync(job.Source, ct) : null;
            if (resolved is null)
                return new CartridgeReply(false, "links_required", "Containeren kræver en kontrol i browseren. Indsæt linklisten fra containeren.", DownloadSource: job.Source);
            links = resolved.Links;
            // A password sent with the request wins; the container's password is used only when
            // none was sent.
            password ??= resolved.Password;
        }
        await _downloads.ResolveAsync(id, links, ct, password);
        Wake(_downloadWake);
        // The reply's Downloads list is narrowed to the resolved job.
        return Queue("download_links_saved", "Linklisten er gemt.") with { Downloads = _downloads.Jobs().Where(j => j.Id == id).ToArray() };
    }

    /// <summary>
    /// The stored password travels in the reply's message field.
    /// </summary>
    private CartridgeReply Password(CartridgeRequest request) =>
        _downloads.ArchivePassword(JobId(request)) is { } password
            ? new CartridgeReply(true, "archive_password", password)
            : new CartridgeReply(false, "archive_password_missing", "Der er ikke gemt et arkivpassword til denne download.");

    private CartridgeReply Host(CartridgeRequest request)
    {
        var id = JobId(request);
        // The reply is always a success; the message tells the user what to do in the browser.
        var source = _downloads.InteractionSource(id);
        return new CartridgeReply(true, "host_check_required", "Åbn linket i browseren, og start downloaden der. Cartridge henter derefter filen direkte.",
            Downloads: _downloads.Jobs().Where(j => j.Id == id).ToArray(), DownloadSource: source);
    }

    private async Task<CartridgeReply> ResolveHostAsync(CartridgeRequest request, CancellationToken ct)
    {
        var file = request.DirectDownload ?? throw new ArgumentException("Browserens download mangler.");
        var job = await _downloads.ResolveHostAsync(JobId(request), file, ct, request.HostResolutionIndex);
        Wake(_downloadWake);
        // A job that still needs the host's check reports host_check_required instead of a
        // resolved host.
        return Queue(job.State == "host_captcha" ? "host_check_required" : "download_host_resolved", job.Message) with { Downloads = [job] };
    }

    private CartridgeReply Versions(CartridgeRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.GameId)) throw new ArgumentException("Vælg et spil.");
        var game = _games.Find(request.GameId);
        if (game is null) return new CartridgeReply(false, "game_not_found");
        // Versions are read from this game's archives and the store's records for the game; the
        // token is passed on although the method is synchronous.
        var versions = _versions.Read(_archives.All().Where(a => a.GameId == game.Id), _store.LibraryVersions(game.Id), ct);
        var source = _store.Source(game.Id);
        var entry = source is null ? null : _store.Find(source.PostId);
        // The known version becomes the reply's message; the store entry is decorated by Presenter
        // only when the game has a linked post.
        return new CartridgeReply(true, "library_versions", LibraryGameVersions.KnownVersion(versions),
            LibraryVersions: versions, GameSource: source, StoreEntry: entry is null ? null : Presenter()(entry),
            Downloads: _downloads.Jobs().Where(j => j.GameId == game.Id).ToArray());
    }

    /// <summary>
    /// Blank ids and ids over 64 characters are refused and reach the caller as invalid_request.
    /// </summary>
    private static string JobId(CartridgeRequest request) =>
        string.IsNullOrWhiteSpace(request.JobId) || request.JobId.Length > 64 ? throw new ArgumentException("Vælg en download.") : request.JobId;

    /// <summary>
    /// A game whose linked catalogue post is hidden (a hypervisor-bypass repack or not a game) is
    /// neither offered nor started.
    /// </summary>
    public bool BlocksGame(string id)
    {
        // The id is resolved first, so any id the game catalogue resolves is checked against the
        // same linked post.
        var source = _store.Source(_games.ResolveId(id));
        return source is not null && _store.Find(source.PostId) is { } entry && _store.Excluded(entry);
    }

    /// <summary>
    /// The shared catalogue (the Sharing module) owns library information when it is active;
    /// otherwise the information the store catalogue holds for the game's linked post is used,
    /// unless the user picked another metadata source for the game.
    /// </summary>
    public bool ApplyLibraryInformation(Game game)
    {
        // Looked up on each call, so the shared catalogue takes over completely whenever it is
        // registered.
        if (_services.GetService<ISharedCatalogService>() is { } shared) return shared.ApplyLibraryInformation(game);
        var source = _store.Source(game.Id);
        if (source is null || _store.Find(source.PostId)?.Information is not { } info) return false;
        var metadata = GameMetadataStore.Load(game.Id);
        var selected = metadata?.SelectedSource;
        // When the user chose a metadata source, the post must carry the same id for that
        // provider; for example a chosen id 42 against a stored 41 leaves everything unchanged and
        // returns false.
        if (selected is not null && (!info.ExternalIds.TryGetValue(selected.Provider, out var chosen) || chosen != selected.Id)) return false;
        _games.UpdateSourceTitle(game.Id, info.Title);
        // Non-empty catalogue values replace saved ones and empty ones keep them; a saved website
        // is kept before the post URL, and artwork, source id and legacy information are always
        // carried over.
        GameMetadataStore.Save(new GameMetadata(game.Id, info.Title,
            info.Description.Length > 0 ? info.Description : metadata?.Description ?? "",
            info.Released?.ToString("yyyy-MM-dd") ?? metadata?.Released, info.Genres.Length > 0 ? info.Genres : metadata?.Genres ?? [],
            metadata?.Website ?? source.Url, metadata?.ArtworkPath, DateTimeOffset.UtcNow, metadata?.SourceId, info, selected, metadata?.LegacyInformation));
        return true;
    }

    public override void Dispose()
    {
        // Both semaphores are released before the base disposal.
        _downloadWake.Dispose();
        _catalogWake.Dispose();
        base.Dispose();
    }
}
