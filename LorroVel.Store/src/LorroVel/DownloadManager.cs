/*
 * Keeps a persistent queue of game and patch downloads in JSON journals under the data root and
 * drives each job from its source to a published, registered package folder. Public methods change
 * the journal under _gate: enqueue, pause, reorder, remove, restore and link resolution. TickAsync
 * holds _tickGate, walks the jobs in priority order and calls AdvanceAsync for each. AdvanceAsync
 * resolves TorBox torrents or direct file-host links and starts files one at a time in the
 * transfer engine, then PublishAsync hashes, renames and publishes them. Long steps re-read the
 * journal's intent and the global pause setting, so a pause made by the user wins over work
 * already in flight. Job progress that must survive a restart lives in the journal and in
 * protected link files, while resolved links, ZIP links and destination leases are held only in
 * memory.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorroVel;

/// <summary>
/// When hashFile is null the verification runner hashes with PackagePaths.HashAsync. The clock,
/// when given, replaces the system UTC time only in TickAsync's retry scheduling; link capture ages
/// elsewhere still use DateTimeOffset.UtcNow.
/// </summary>
public sealed class DownloadManager(string dataRoot, ITorBoxClient torbox, ITransferEngine engine, GameCatalog games, ArchiveLibrary archives, StoreCatalog store, IDirectDownloadClient? direct = null, Func<string, CancellationToken, Action<long>, Task<string>>? hashFile = null, Func<DateTimeOffset>? clock = null) : IDownloadLifecycle
{
    private string _dataRoot = dataRoot;
    private ITorBoxClient _torbox = torbox;
    private ITransferEngine _engine = engine;
    private GameCatalog _games = games;
    private ArchiveLibrary _archives = archives;
    private StoreCatalog _store = store;
    private IDirectDownloadClient? _direct = direct;
    private readonly DownloadVerificationRunner _verification = new(hashFile ?? PackagePaths.HashAsync);
    private Func<DateTimeOffset>? _clock = clock;
    /// <summary>
    /// Direct-host files already resolved in this process, keyed by the exact source link. Entries
    /// are dropped when a fresh browser capture arrives or when the engine reports an expired link,
    /// so the next pass resolves that link again.
    /// </summary>
    private readonly ConcurrentDictionary<string, DirectDownloadFile> _directFiles = new(StringComparer.Ordinal);
    /// <summary>
    /// TorBox ZIP download links, keyed by job id rather than by source. They are reused across
    /// passes until the engine reports an expired link.
    /// </summary>
    private readonly ConcurrentDictionary<string, DirectDownloadFile> _torrentZips = new(StringComparer.Ordinal);
    /// <summary>
    /// _gate serialises every read-modify-write of the journals. _tickGate keeps scheduling passes
    /// apart from reordering, removal and ZIP replacement, and wherever both gates are held it is
    /// taken before _gate. _transferGate keeps engine pauses from interleaving with the start of a
    /// new transfer in AdvanceAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1), _tickGate = new(1, 1), _transferGate = new(1, 1);

    /// <summary>
    /// Key identifies a file across passes: "direct:n" for the n-th host link, "n:fileId" for a
    /// file of the n-th torrent and "0:zip" for a TorBox ZIP. Remote and Direct carry the resolved
    /// TorBox job or host link. Zip marks the single-archive case, whose size may still be unknown
    /// (0).
    /// </summary>
    private sealed record ExpectedFile(string Source, RemoteFile File, string Key, RemoteDownload? Remote = null, DirectDownloadFile? Direct = null, bool Zip = false);

    /// <summary>
    /// One destination lease per job id, taken when a job transfers or publishes from complete
    /// files. TickAsync keeps it only while the job is still transferring, verifying, finalizing or
    /// publishing.
    /// </summary>
    private readonly ConcurrentDictionary<string, DownloadDestinationLease> _leases = new();
    private void ReleaseLease(string id)
    {
        // TryRemove makes a second release for the same id a no-op, so callers can release on
        // every settled pass.
        if (_leases.TryRemove(id, out var lease)) lease.Dispose();
    }

    /// <summary>
    /// Active jobs live in the first file and removed jobs in the second. After a restore the same
    /// id can appear in both, and RemovedJobs then hides the removed copy.
    /// </summary>
    private string Journal => Path.Combine(_dataRoot, "downloads.json");
    private string RemovedJournal => Path.Combine(_dataRoot, "removed-downloads.json");
    private string SettingsPath => Path.Combine(_dataRoot, "download-settings.json");

    public DownloadSettings Settings()
    {
        // A saved settings file wins. Without one, the source folder from the archive library's
        // settings becomes the download root with the fixed values 2 and false; with neither, the
        // record's defaults are used.
        var saved = PackagePaths.Read<DownloadSettings>(SettingsPath);
        if (saved != null) return saved;
        var legacy = _archives.Settings().SourceFolder;
        return legacy is null ? new() : new(legacy, 2, false);
    }

    public IReadOnlyList<DownloadJob> Jobs()
    {
        // Stored jobs are returned with their paths re-derived from the current folder library.
        // Callers that Save this list write those derived values back into the journal.
        var folders = new GameFolderLibrary(_dataRoot, _games, _store);
        var indexed = _archives.All();
        return (PackagePaths.Read<DownloadJob[]>(Journal) ?? [])
            .Select(j =>
            {
                // Only jobs that were published get a published path. The library's current folder
                // for the package wins, and the stored path is used only when the library reports
                // none.
                string? published = j.PublishedPath is null ? null : folders.PackagePath(j.PackageId) ?? j.PublishedPath;
                // PackageMissing is set only for complete jobs, and only when an indexed archive
                // with the same package id, or the same path compared case-insensitively, is
                // marked unavailable.
                return j with
                {
                    PublishedPath = published,
                    DestinationPath = published ?? folders.ExpectedPublicationPath(j) ?? j.DestinationRoot,
                    PackageMissing = j.State == "complete" && indexed.Any(a =>
                        !a.Available && (a.PackageId == j.PackageId || a.Path.Equals(published, StringComparison.OrdinalIgnoreCase)))
                };
            }).ToArray();
    }

    private void Save(IReadOnlyList<DownloadJob> jobs) => PackagePaths.Write(Journal, jobs);

    public IReadOnlyList<DownloadJob> RemovedJobs()
    {
        // Ids still in the active journal are filtered out, because RestoreAsync and a user
        // re-enqueue add a job back without deleting its removed entry.
        var active = Jobs().Select(j => j.Id).ToHashSet(StringComparer.Ordinal);
        return (PackagePaths.Read<DownloadJob[]>(RemovedJournal) ?? [])
            .Where(j => !active.Contains(j.Id)).ToArray();
    }

    /// <summary>
    /// Resumes a job and chooses where it re-enters: complete stays complete, a saved verification
    /// returns to verifying, and a pending host part index returns to host_captcha. A Filecrypt
    /// source without a saved link list goes to captcha, and anything else to queued. Retry time
    /// and error code are cleared, so TickAsync treats the job as due at once.
    /// </summary>
    private DownloadJob Running(DownloadJob job) => job with
    {
        Intent = "running", Message = null, RetryCount = 0, RetryAt = null, ErrorCode = null,
        State = job.State == "complete" ? "complete"
            : job.Verification is not null ? "verifying"
            : job.ResolutionIndex is not null ? "host_captcha"
            : StoreLinks.Filecrypt(job.Source) && ProtectedLinks.Load(_dataRoot, job.Id).Count == 0 ? "captcha"
            : "queued"
    };

    /// <summary>
    /// Checkpoint callback for AdvanceAsync and TickAsync, whose job snapshot may be stale. Intent
    /// and Priority are always taken from the journal, so a pause or reorder made meanwhile is
    /// kept. It throws when the job is no longer in the journal, and it waits on _gate
    /// synchronously.
    /// </summary>
    private void PersistJob(DownloadJob update)
    {
        _gate.Wait();
        try
        {
            var jobs = Jobs().ToList();
            int i = jobs.FindIndex(j => j.Id == update.Id);
            if (i < 0) throw new InvalidDataException("Downloadjournalen mangler jobbet.");
            var current = jobs[i];
            var state = update.State;
            // When the user no longer wants the job running, a non-final state is forced towards a
            // pause. Example: with journal intent paused, an update state of transferring becomes
            // pausing; if IntentAsync has already settled the job to paused or cancelled, that
            // settled state is kept.
            if (state != "complete" && current.Intent != "running")
            {
                if (state is not ("paused" or "cancelled" or "pausing")) state = "pausing";
                if (state == "pausing" && current.State is "paused" or "cancelled") state = current.State;
            }
            // Verification progress is kept only in states that can resume it. Other states drop
            // it, so Running does not send the job back to verifying.
            var verification = state is "verifying" or "pausing" or "paused" or "cancelled" ? update.Verification : null;
            // PersistVerification may have written later progress for the same run while the
            // caller worked. The newer entry (same StartedUtc, later UpdatedUtc) then wins over
            // the caller's older copy.
            if (verification is not null && current.Verification is { } latest &&
                latest.StartedUtc == verification.StartedUtc && latest.UpdatedUtc > verification.UpdatedUtc)
                verification = latest;
            jobs[i] = update with { Intent = current.Intent, Priority = current.Priority, State = state, Verification = verification };
            Save(jobs);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Progress callback of the verification runner. It reads the raw journal and writes only while
    /// the job is still verifying, still running, in the same run (StartedUtc) and not globally
    /// paused, so a late callback cannot revive a paused job or a replaced run.
    /// </summary>
    private void PersistVerification(string id, DownloadVerification progress)
    {
        _gate.Wait();
        try
        {
            var jobs = PackagePaths.Read<DownloadJob[]>(Journal) ?? [];
            int index = Array.FindIndex(jobs, j => j.Id == id);
            if (index < 0 || jobs[index].State != "verifying" || jobs[index].Intent != "running" ||
                jobs[index].Verification?.StartedUtc != progress.StartedUtc || Settings().Paused) return;
            jobs[index] = jobs[index] with { Verification = progress };
            Save(jobs);
        }
        finally { _gate.Release(); }
    }

    public async Task ConfigureAsync(DownloadSettings settings, CancellationToken ct)
    {
        // Example: a relative folder, or 0 or 5 concurrent games, is rejected before anything is
        // written.
        if (!Path.IsPathFullyQualified(settings.DestinationRoot) || settings.ConcurrentGames is < 1 or > 4)
            throw new ArgumentException("Vælg en fuld downloadmappe og 1–4 samtidige downloads.");
        await _gate.WaitAsync(ct);
        try { PackagePaths.Write(SettingsPath, settings); }
        finally { _gate.Release(); }
        // A global pause cancels every job's hash run here; the engine transfers themselves are
        // paused by the next TickAsync pass.
        if (settings.Paused) foreach (var job in Jobs()) _verification.Cancel(job.Id);
    }

    public async Task<DownloadJob> EnqueueAsync(
        StoreEntry entry, string source, string kind, string? gameId, CancellationToken ct, string? requiredVersion = null, bool userRequested = true,
        string? transferFormat = null)
    {
        // Only magnet, supported file-host and Filecrypt links are accepted. A TorBox ZIP is
        // allowed only for a base game from a magnet link.
        if (!StoreLinks.Magnet(source) && !StoreLinks.Download(source) && !StoreLinks.Filecrypt(source))
            throw new ArgumentException("Denne downloadkilde er endnu ikke understøttet.");
        string format = transferFormat ?? "files";
        if (format is not ("files" or "torbox_zip") || (format == "torbox_zip" && (kind != "base" || !StoreLinks.Magnet(source))))
            throw new ArgumentException("ZIP-download gennem TorBox er kun til grundspil med magnetlink.");
        await _gate.WaitAsync(ct);
        try
        {
            var jobs = Jobs().ToList();
            // The package id is the first 24 hex characters of SHA-256 over "postId|kind|source",
            // with "|gameId|variant" appended for patches. The same base source therefore maps to
            // one package whatever game asks for it, while one patch for two games gives two
            // packages.
            string packageId = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{entry.Id}|{kind}|{source}" + (kind == "patch" ? $"|{gameId}|{entry.Variant}" : "")))).Substring(0, 24);
            // Base jobs match only by package id. A patch also matches an older job by post,
            // source, game and variant even when the package id differs. Active jobs are preferred
            // over removed ones.
            var existing = jobs.FirstOrDefault(j => j.PackageId == packageId || (kind == "patch" && j.Kind == kind && j.PostId == entry.Id && j.Source == source && j.GameId == gameId && j.Variant == entry.Variant));
            var removed = RemovedJobs().FirstOrDefault(j => j.PackageId == packageId ||
                (kind == "patch" && j.Kind == kind && j.PostId == entry.Id && j.Source == source && j.GameId == gameId && j.Variant == entry.Variant));
            var previous = existing ?? removed;
            // A user re-download of a completed base game is handled here. When the earlier
            // published files are still present, the old job moves to the removed journal and out
            // of the active list, and a fresh job is created below with the old game id and
            // PreviousJobId. For any other probe result, the old job is reused or restored as
            // usual.
            if (kind == "base" && userRequested && previous?.State == "complete" &&
                previous.PublishedPath is { } priorPath)
            {
                // A retained path is only evidence for old files; newer publication
                // metadata and installed files remain the source of truth.
                var presence = await Task.Run(() => PackagePresenceProbe.Read(previous.DestinationRoot, priorPath, ct), ct);
                if (presence == PackagePresence.Present)
                {
                    // Both ids are resolved through the game catalog, so two names for one game
                    // pass, while two different games stop the download.
                    if (gameId is not null && previous.GameId is not null && _games.ResolveId(gameId) != _games.ResolveId(previous.GameId))
                        throw new InvalidDataException("Den tidligere download er knyttet til et andet spil. Ret kildekoblingen først.");
                    // Any earlier removed copy of the same id is replaced, so the removed journal
                    // keeps one entry per id.
                    var pruned = (PackagePaths.Read<DownloadJob[]>(RemovedJournal) ?? [])
                        .Where(j => j.Id != previous.Id).Append(previous).ToArray();
                    PackagePaths.Write(RemovedJournal, pruned);
                    jobs.RemoveAll(j => j.Id == previous.Id);
                    existing = null;
                    removed = null;
                    gameId = previous.GameId ?? gameId;
                }
            }
            if (existing is not null)
            {
                // A known patch is reconciled with the source's version step. Conflicting versions
                // stop the enqueue, a missing Version or RequiredVersion is filled in, and the
                // title becomes the game name followed by the version.
                if (kind == "patch" && entry.Version is not null)
                {
                    if ((existing.Version is not null && !GameVersion.Matches(existing.Version, entry.Version)) ||
                        (existing.RequiredVersion is not null && requiredVersion is not null &&
                             !GameVersion.Matches(existing.RequiredVersion, requiredVersion)))
                        throw new InvalidDataException("Den gemte downloads version passer ikke til kildens opdateringstrin.");
                    var upgraded = existing with
                    {
                        Version = existing.Version ?? entry.Version,
                        RequiredVersion = existing.RequiredVersion ?? requiredVersion,
                        Title = _games.Find(existing.GameId ?? "") is { } updateGame
                            ? $"{updateGame.Name} · {existing.Version ?? entry.Version}" : existing.Title
                    };
                    string? manifestPath = null;
                    PackageManifest? publicationManifest = null;
                    string? publicationRoot = existing.PublishedPath;
                    // A completed patch must still match its published manifest. If the folder is
                    // gone, RepairPatchPublication rebuilds it first; a missing or foreign
                    // manifest stops the enqueue rather than being overwritten.
                    if (publicationRoot is not null && existing.State == "complete")
                    {
                        if (!Directory.Exists(publicationRoot))
                        {
                            publicationRoot = new GameFolderLibrary(_dataRoot, _games, _store)
                                .RepairPatchPublication(upgraded, ct);
                            upgraded = upgraded with { PublishedPath = publicationRoot, DestinationPath = publicationRoot };
                        }
                        manifestPath = Path.Combine(publicationRoot, "cartridge-package.json");
                        publicationManifest = PackagePaths.Read<PackageManifest>(manifestPath) ??
                            throw new InvalidDataException("Pakkebeskrivelsen mangler.");
                        if (publicationManifest.JobId != existing.Id || publicationManifest.PackageId != existing.PackageId ||
                            publicationManifest.PostId != existing.PostId || publicationManifest.GameId != existing.GameId ||
                            publicationManifest.Kind != "patch" || publicationManifest.Variant != existing.Variant ||
                            (publicationManifest.Version is not null && !GameVersion.Matches(publicationManifest.Version, upgraded.Version)) ||
                            (publicationManifest.RequiredVersion is not null && upgraded.RequiredVersion is not null &&
                             !GameVersion.Matches(publicationManifest.RequiredVersion, upgraded.RequiredVersion)))
                            throw new InvalidDataException("Pakkebeskrivelsen passer ikke til den gemte opdatering.");
                    }
                    // Records compare by value, so an unchanged job causes no journal write.
                    if (upgraded != existing)
                    {
                        existing = upgraded;
                        jobs[jobs.FindIndex(j => j.Id == existing.Id)] = existing;
                        Save(jobs);
                    }
                    // The manifest is rewritten only when version, required version or title
                    // differ. The publication is then repaired against the updated job, and a
                    // changed path is saved.
                    if (manifestPath is not null)
                    {
                        if (publicationManifest!.Version != existing.Version ||
                            publicationManifest.RequiredVersion != existing.RequiredVersion ||
                            publicationManifest.Title != existing.Title)
                            PackagePaths.Write(manifestPath, publicationManifest with
                            {
                                Version = existing.Version,
                                RequiredVersion = existing.RequiredVersion,
                                Title = existing.Title
                            });
                        var repairedPath = new GameFolderLibrary(_dataRoot, _games, _store).RepairPatchPublication(existing, ct);
                        if (repairedPath != existing.PublishedPath)
                        {
                            existing = existing with { PublishedPath = repairedPath, DestinationPath = repairedPath };
                            jobs[jobs.FindIndex(j => j.Id == existing.Id)] = existing;
                            Save(jobs);
                        }
                    }
                }
                // An existing job is returned as it is, even when paused; only a user request
                // revives a cancelled one through Running.
                if (userRequested && existing.Intent == "cancelled") { existing = Running(existing); jobs[jobs.FindIndex(j => j.Id == existing.Id)] = existing; Save(jobs); }
                return existing;
            }
            if (removed is not null)
            {
                // Automatic enqueues (userRequested false) never revive a job the user removed and
                // just return it. A user request puts it back at the end of the queue.
                if (!userRequested) return removed;
                var restored = Running(removed) with { Priority = jobs.Count };
                jobs.Add(restored);
                Save(jobs);
                return restored;
            }
            // A base game without a game id takes the one catalog game linked to this post and
            // variant. With several linked games it refuses; with none it gets the synthetic id
            // "package:" plus the package id, which Register adds to the catalog when the job
            // completes.
            if (kind == "base" && gameId is null)
            {
                var gameIds = _store.Sources().Where(s => s.PostId == entry.Id && s.Variant == entry.Variant)
                    .Select(s => _games.Find(s.GameId)?.Id).Where(id => id is not null).Distinct().ToArray();
                if (gameIds.Length > 1) throw new InvalidDataException("Flere spil bruger denne kilde. Vælg download fra det rigtige spil.");
                gameId = gameIds.SingleOrDefault() ?? $"package:{packageId}";
            }
            else if (gameId is not null) gameId = _games.ResolveId(gameId);
            // New jobs join the end of the queue (Priority is the current count). They start in
            // captcha for Filecrypt sources and in queued otherwise. A base job is flagged as
            // previously downloaded when an older job existed or the store entry says so.
            var job = new DownloadJob(Guid.NewGuid().ToString("N"), packageId, entry.Id, entry.Title, source,
                Settings().DestinationRoot, StoreLinks.Filecrypt(source) ? "captcha" : "queued", "running", null, false, null, jobs.Count, null, null, kind, gameId, entry.Version, entry.Variant, requiredVersion,
                null, null, null, format, kind == "base" && (previous is not null || entry.PreviouslyDownloaded), previous?.Id);
            jobs.Add(job); Save(jobs); return job;
        }
        finally { _gate.Release(); }
    }


    /// <summary>
    /// Works in two phases so slow engine calls run without holding _gate. First the intent is
    /// saved and the state set to pausing, or kept complete. Then verification is cancelled,
    /// transfers paused and the lease freed, and only after that does the job settle to paused or
    /// cancelled.
    /// </summary>
    public async Task IntentAsync(string id, string intent, CancellationToken ct)
    {
        if (intent is not ("running" or "paused" or "cancelled")) throw new ArgumentException("Ugyldig køhandling.");
        IReadOnlyList<DownloadFile> files;
        await _gate.WaitAsync(ct);
        try
        {
            var jobs = Jobs().ToList();
            var index = jobs.FindIndex(j => j.Id == id);
            if (index < 0) throw new ArgumentException("Downloaden findes ikke.");
            jobs[index] = intent == "running"
                ? Running(jobs[index])
                : jobs[index] with { Intent = intent, Message = null, State = jobs[index].State == "complete" ? "complete" : "pausing" };
            Save(jobs);
            files = jobs[index].Files ?? [];
        }
        finally { _gate.Release(); }
        // Resuming needs no engine work; the next TickAsync pass picks the job up.
        if (intent == "running") return;
        _verification.Cancel(id);
        // If the engine does not confirm the pause this throws, and the job is left in pausing
        // with its intent already saved.
        await PauseFilesAsync(files, ct);
        ReleaseLease(id);
        await _gate.WaitAsync(ct);
        try
        {
            var jobs = Jobs().ToList();
            var index = jobs.FindIndex(j => j.Id == id);
            // The job is settled only if its intent was not changed in between and it did not
            // complete meanwhile. Speeds are zeroed because nothing transfers any more.
            if (index >= 0 && jobs[index].Intent == intent && jobs[index].State != "complete")
            {
                jobs[index] = jobs[index] with
                {
                    State = intent == "cancelled" ? "cancelled" : "paused",
                    Files = jobs[index].Files?.Select(f => f with { Speed = 0 }).ToArray()
                };
                Save(jobs);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Holds _transferGate, so AdvanceAsync cannot start a transfer between a pause and its check.
    /// The engine must then report paused, complete, removed or error. A null status is accepted,
    /// and any other state throws.
    /// </summary>
    private async Task PauseFilesAsync(IReadOnlyList<DownloadFile> files, CancellationToken ct)
    {
        await _transferGate.WaitAsync(ct);
        try
        {
            foreach (var file in files.Where(f => !f.Complete))
            {
                await _engine.PauseAsync(file.Gid, ct);
                var status = await _engine.StatusAsync(file.Gid, ct);
                if (status is not null && status.State is not ("paused" or "complete" or "removed" or "error"))
                    throw new InvalidOperationException("Downloadmotoren har endnu ikke bekræftet pause.");
            }
        }
        finally { _transferGate.Release(); }
    }

    /// <summary>
    /// Prioritize moves the job to the front; MoveAsync shifts it by one place.
    /// </summary>
    public Task PrioritizeAsync(string id, CancellationToken ct) => ReorderAsync(id, null, ct);
    public Task MoveAsync(string id, int direction, CancellationToken ct)
    {
        if (direction is not (-1 or 1)) throw new ArgumentException("Ugyldig flytning.");
        return ReorderAsync(id, direction, ct);
    }

    private async Task ReorderAsync(string id, int? direction, CancellationToken ct)
    {
        await _tickGate.WaitAsync(ct);
        try
        {
        await _gate.WaitAsync(ct);
        try
        {
            // Priorities are renumbered 0..n-1 in the new order, which also closes gaps left by
            // earlier removals.
            var jobs = Jobs().OrderBy(j => j.Priority).ToList();
            var index = jobs.FindIndex(j => j.Id == id);
            if (index < 0) throw new ArgumentException("Downloaden findes ikke.");
            // The target is clamped to the list. Example: with three jobs, moving the last one by
            // +1 gives the same index, so nothing is written and nothing is paused.
            var targetIndex = direction is null ? 0 : Math.Clamp(index + direction.Value, 0, jobs.Count - 1);
            if (targetIndex == index) return;
            var job = jobs[index];
            jobs.RemoveAt(index);
            jobs.Insert(targetIndex, job);
            Save(jobs.Select((j, i) => j with { Priority = i }).ToArray());
        }
        finally { _gate.Release(); }

        // After a real reorder, every transferring job is paused and returned to queued while
        // _tickGate is still held. The next pass then hands out the slots again in the new order.
        foreach (var active in Jobs().Where(j => j.State == "transferring"))
        {
            await PauseFilesAsync(active.Files ?? [], ct);
            ReleaseLease(active.Id);
            PersistJob(active with { State = "queued", Files = active.Files?.Select(f => f with { Speed = 0 }).ToArray() });
        }
        }
        finally { _tickGate.Release(); }
    }

    /// <summary>
    /// IntentAsync first pauses the job and settles it as cancelled. Under both gates the job is
    /// then marked cancelled again, all its engine downloads are removed (complete ones included),
    /// and it moves to the removed journal. RestoreAsync or a user enqueue can bring it back from
    /// there.
    /// </summary>
    public async Task RemoveAsync(string id, CancellationToken ct)
    {
        await IntentAsync(id, "cancelled", ct);
        await _tickGate.WaitAsync(ct);
        try
        {
        await _gate.WaitAsync(ct);
        try
        {
            var jobs = Jobs().ToList();
            var job = jobs.SingleOrDefault(j => j.Id == id) ?? throw new ArgumentException("Downloaden findes ikke.");
            job = job with { Intent = "cancelled", State = job.State == "complete" ? "complete" : "cancelled" };
            jobs[jobs.FindIndex(j => j.Id == id)] = job;
            Save(jobs);
            await PauseFilesAsync(job.Files ?? [], ct);
            foreach (var file in job.Files ?? [])
                await _engine.RemoveAsync(file.Gid, ct);
            var removed = (PackagePaths.Read<DownloadJob[]>(RemovedJournal) ?? [])
                .Where(j => j.Id != id).Append(job).ToArray();
            PackagePaths.Write(RemovedJournal, removed);
            jobs.RemoveAll(j => j.Id == id);
            // The remaining jobs are renumbered from 0, so priorities stay contiguous.
            Save(jobs.OrderBy(j => j.Priority).Select((j, i) => j with { Priority = i }).ToArray());
        }
        finally { _gate.Release(); }
        }
        finally { _tickGate.Release(); }
    }

    /// <summary>
    /// Restoring an id that is still active does nothing. Otherwise the removed copy rejoins at the
    /// end of the queue through Running; its removed-journal entry stays but is hidden by
    /// RemovedJobs.
    /// </summary>
    public async Task RestoreAsync(string id, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var jobs = Jobs().ToList();
            if (jobs.Any(j => j.Id == id)) return;
            var job = RemovedJobs().SingleOrDefault(j => j.Id == id) ?? throw new ArgumentException("Downloaden findes ikke.");
            jobs.Add(Running(job) with { Priority = jobs.Count });
            Save(jobs);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Turns an unfinished TorBox ZIP base job into a per-file job that keeps the same RemoteId, so
    /// AdvanceAsync finds the existing TorBox job instead of creating one. Only a job with a known
    /// remote id and no creation in progress qualifies.
    /// </summary>
    public async Task<DownloadJob> ReplaceLegacyZipAsync(string id, CancellationToken ct)
    {
        var old = Jobs().SingleOrDefault(j => j.Id == id) ?? throw new ArgumentException("Downloaden findes ikke.");
        if (old.TransferFormat != "torbox_zip" || old.Kind != "base" || old.State == "complete" || old.CreationStarted || string.IsNullOrWhiteSpace(old.RemoteId))
            throw new InvalidOperationException("Et nyt enkeltfil-job kræver et kendt eksisterende TorBox-job. Afklar et ukendt udfald først.");
        await IntentAsync(id, "cancelled", ct);
        // The replacement gets a new id, so its incoming folder, which is keyed by job id, is
        // separate; the partial ZIP stays in the old job's folder.
        await _tickGate.WaitAsync(ct);
        try
        {
            await _gate.WaitAsync(ct);
            try
            {
                // The old job is read again under the lock, because the check above ran before the
                // cancellation.
                var jobs = Jobs().ToList();
                old = jobs.Single(j => j.Id == id);
                var replacement = old with
                {
                    Id = Guid.NewGuid().ToString("N"), State = "queued", Intent = "running", TransferFormat = "files", Files = null,
                    Verification = null, PublishedPath = null, DestinationPath = null, PreviousJobId = id, RetryCount = 0, RetryAt = null,
                    ErrorCode = null, ResolutionIndex = null, Message = "Henter originale filer fra det eksisterende TorBox-job. Den delvise ZIP er bevaret."
                };
                var removed = (PackagePaths.Read<DownloadJob[]>(RemovedJournal) ?? []).Where(j => j.Id != id).Append(old).ToArray();
                PackagePaths.Write(RemovedJournal, removed);
                jobs.RemoveAll(j => j.Id == id);
                jobs.Add(replacement);
                Save(jobs);
                return replacement;
            }
            finally { _gate.Release(); }
        }
        finally { _tickGate.Release(); }
    }

    /// <summary>
    /// Accepts the link list the user took from a Filecrypt container: 1 to 500 links, all on
    /// supported file hosts, and only while the job waits in captcha. Links and an optional
    /// password are stored through ProtectedLinks under the job id, and the job is queued.
    /// </summary>
    public async Task ResolveAsync(string id, IReadOnlyList<string> links, CancellationToken ct, string? password = null)
    {
        if (links.Count is < 1 or > 500 || links.Any(l => !StoreLinks.Download(l))) throw new ArgumentException("Linklisten indeholder en ukendt filhost.");
        await _gate.WaitAsync(ct);
        try
        {
            var jobs = Jobs().ToList();
            int index = jobs.FindIndex(j => j.Id == id && j.State == "captcha");
            if (index < 0) throw new ArgumentException("Linkafklaringen er ikke aktiv.");
            ProtectedLinks.Save(_dataRoot, id, links);
            if (!string.IsNullOrWhiteSpace(password)) ProtectedLinks.SavePassword(_dataRoot, id, password);
            jobs[index] = jobs[index] with { State = "queued", Message = null };
            Save(jobs);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The archive password saved with a container's link list (ResolveAsync), which the user needs
    /// to unpack the finished files; null when none was given.
    /// </summary>
    public string? ArchivePassword(string id)
    {
        // Removed jobs count too, so the password stays readable after a job leaves the queue.
        if (!Jobs().Any(j => j.Id == id) && !RemovedJobs().Any(j => j.Id == id)) throw new ArgumentException("Downloaden findes ikke.");
        return ProtectedLinks.Password(_dataRoot, id);
    }

    /// <summary>
    /// Returns the link the user must open for the pending host part. That is the entry at
    /// ResolutionIndex in the saved container list, or the job's own source when it is not a
    /// Filecrypt container.
    /// </summary>
    public string InteractionSource(string id)
    {
        var job = Jobs().SingleOrDefault(j => j.Id == id && j.State == "host_captcha")
            ?? throw new ArgumentException("Filhostens linkafklaring er ikke aktiv.");
        var sources = StoreLinks.Filecrypt(job.Source) ? ProtectedLinks.Load(_dataRoot, id) : [job.Source];
        if (job.ResolutionIndex is not { } i || i < 0 || i >= sources.Count)
            throw new InvalidDataException("Filhostens kilde mangler.");
        return sources[i];
    }

    /// <summary>
    /// Stores one browser-captured download for the part waiting in host_captcha, then moves the
    /// job to the next unresolved part or back to queued.
    /// </summary>
    public async Task<DownloadJob> ResolveHostAsync(string id, BrowserDownload file, CancellationToken ct, int? resolutionIndex = null)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // InteractionSource also requires the job to be in host_captcha with a valid part
            // index.
            string source = InteractionSource(id);
            var jobs = Jobs().ToList();
            int index = jobs.FindIndex(j => j.Id == id);
            if (jobs[index].Intent != "running" || Settings().Paused)
                throw new InvalidOperationException("Downloaden er sat på pause eller stoppet. Genoptag den før linkafklaringen.");
            // A resolutionIndex, when given, must equal the pending part, so a submission for a
            // part already handled is refused rather than overwriting it.
            if (resolutionIndex is { } expectedPart && jobs[index].ResolutionIndex != expectedPart)
                throw new InvalidDataException("Filhostens arkivdel er allerede afklaret.");
            // The capture must come from the same provider as the source and have a positive size.
            // The user agent and cookie are limited to 1024 and 16000 characters and may not
            // contain control characters.
            if (!DirectDownloadClient.SameProvider(source, file.Url) || file.Bytes <= 0 || file.UserAgent?.Length > 1024 || file.Cookie?.Length > 16000 ||
                new[] { file.UserAgent, file.Cookie }.Any(s => s is not null && s.Any(char.IsControl)))
                throw new InvalidDataException("Filhostens downloadoplysninger er ugyldige.");
            PackagePaths.SafeFile(Path.Combine(_dataRoot, "validation"), file.Name);
            // The capture is saved as [source, JSON with the capture time] under
            // "{id}-direct-{part}". The in-memory resolution of that source is dropped, so
            // DirectFileAsync uses the capture.
            ProtectedLinks.Save(_dataRoot, $"{id}-direct-{jobs[index].ResolutionIndex}", [source, JsonSerializer.Serialize(file with { CapturedUtc = DateTimeOffset.UtcNow })]);
            _directFiles.TryRemove(source, out _);
            var sources = StoreLinks.Filecrypt(jobs[index].Source) ? ProtectedLinks.Load(_dataRoot, id) : [jobs[index].Source];
            int? next = null;
            // Finds the first part that is not complete, not resolved in memory and without a
            // saved capture for its current source. Example: with three parts, part 0 complete and
            // part 1 just captured, part 2 is next and the message counts it as part 3 of 3.
            for (int part = 0; part < sources.Count; part++)
            {
                if (jobs[index].Files?.ElementAtOrDefault(part)?.Complete != true && !_directFiles.ContainsKey(sources[part]) &&
                    (ProtectedLinks.Load(_dataRoot, $"{id}-direct-{part}") is not [string savedSource, _] || savedSource != sources[part]))
                {
                    next = part;
                    break;
                }
            }
            jobs[index] = jobs[index] with
            {
                State = next is null ? "queued" : "host_captcha",
                ResolutionIndex = next,
                Message = next is { } partIndex ? $"Afklarer arkivdel {partIndex + 1} af {sources.Count}…" : "Alle arkivdele er afklaret. Henter direkte til netværksdrevet."
            };
            Save(jobs);
            return jobs[index];
        }
        finally { _gate.Release(); }
    }

    private async Task<DirectDownloadFile> DirectFileAsync(DownloadJob job, string source, int index, bool refresh, CancellationToken ct)
    {
        // Captured URLs intentionally survive app close so short resolver sessions
        // are not discarded immediately. They are reused only for this exact job,
        // same provider, and a conservative 20-minute freshness window.
        var envelope = ProtectedLinks.Load(_dataRoot, job.Id + "-direct-" + index);
        // A saved capture for the same source takes precedence over the host resolver. An envelope
        // cleared to an empty list after an expired link falls through to the resolver. Example: a
        // capture 25 minutes old is still used on a first pass (refresh false), but raises an
        // interaction request when a transfer needs a fresh link.
        if (envelope.Count == 2 && envelope[0] == source)
        {
            var captured = JsonSerializer.Deserialize<BrowserDownload>(envelope[1]);
            if (captured?.CapturedUtc is { } capturedAt && (!refresh || DateTimeOffset.UtcNow - capturedAt < TimeSpan.FromMinutes(20)) &&
                DirectDownloadClient.SameProvider(source, captured.Url))
                return new(captured.Name, captured.Bytes, captured.Url, null, captured.UserAgent, captured.Cookie);
            // A capture for this source that is too old, or from another provider, sends the job
            // back to host_captcha through the caller's catch.
            throw new DirectDownloadInteractionException();
        }
        // Without a capture, non-refresh calls reuse this process's resolution, while refresh
        // always asks the host again and replaces the cached entry.
        if (!refresh && _directFiles.TryGetValue(source, out var cached)) return cached;
        if (_direct is null) throw new InvalidDataException("Den direkte downloadmotor mangler. Opdater Kit.");
        var file = await _direct.ResolveAsync(source, ct);
        _directFiles[source] = file;
        return file;
    }

    /// <summary>
    /// Moves one job as far forward as it can in one pass and returns it for the caller to persist.
    /// persist is called for intermediate checkpoints that must survive a crash. With allowTransfer
    /// false it can still build the file list, but it pauses engine work and leaves the job queued.
    /// </summary>
    private async Task<DownloadJob> AdvanceAsync(DownloadJob job, Action<DownloadJob> persist, bool allowTransfer, CancellationToken ct)
    {
        bool verifyPackage = job.Kind != "patch";
        bool verifying = job.State == "verifying";
        var folders = new GameFolderLibrary(_dataRoot, _games, _store);
        // The target folder is the library's current folder for the package, else the stored
        // published path, else "Cartridge-{packageId}" under the destination root. It is then
        // checked with PackagePaths.SafeFile against that root.
        string publishedPath = folders.PackagePath(job.PackageId) ?? job.PublishedPath ??
            Path.Combine(job.DestinationRoot, "Cartridge-" + job.PackageId);
        PackagePaths.SafeFile(job.DestinationRoot, Path.GetRelativePath(job.DestinationRoot, publishedPath));
        // An existing target folder means an earlier pass got as far as publishing. It is reused
        // only when its manifest names this job. Base packages are hashed again and patches are
        // size-checked before the job is registered and completed.
        if (Directory.Exists(publishedPath))
        {
            var manifest = PackagePaths.Read<PackageManifest>(Path.Combine(publishedPath, "cartridge-package.json"));
            if (manifest?.JobId != job.Id) throw new InvalidDataException("Pakkemappen findes allerede og overskrives ikke.");
            if (verifyPackage)
            {
                (bool verified, _, job) = await VerifyAsync(job, publishedPath, manifest!.Files, "package", persist, ct);
                if (!verified) return job;
            }
            else ValidateSizes(publishedPath, manifest!.Files);
            // Intent and global pause are checked again after the possibly long hash, so
            // publication does not override a pause.
            if (Jobs().Single(j => j.Id == job.Id).Intent != "running" || Settings().Paused)
                return job;
            // A folder other than the default Cartridge- path is published again through the
            // folder library, from this job's incoming folder, before registration.
            if (publishedPath != Path.Combine(job.DestinationRoot, "Cartridge-" + job.PackageId))
            {
                publishedPath = folders.Publish(
                    job with { PublishedPath = publishedPath }, Path.Combine(job.DestinationRoot, ".cartridge-incoming", job.Id), ct);
            }
            Register(job, publishedPath);
            return job with
            {
                State = "complete", PublishedPath = publishedPath, Message = "Pakken er klar."
            };
        }
        string incoming = Path.Combine(job.DestinationRoot, ".cartridge-incoming", job.Id);
        // When every file is already complete, for example after a crash during hashing, the job
        // goes straight to PublishAsync, which skips files that already have LocalSha256. The
        // lease is taken again because leases live only in memory.
        if (job.Files is { Count: > 0 } transferred && transferred.All(f => f.Complete))
        {
            // Crash recovery after every member was durably transferred must
            // reuse the captured destination instead of recalculating it.
            AcquireLease(job);
            return await PublishAsync(job, incoming, publishedPath, persist, ct);
        }
        // For a verifying job with unfinished files, the hash run is cancelled. Files whose
        // .partial is exactly full size and has no .partial.aria2 beside it are marked complete.
        // Example: a 4 GB file with 4 GB downloaded and a 4 GB .partial counts as done, while a 3
        // GB .partial stays pending and its transfer continues below.
        if (verifying && job.Files is { Count: > 0 } prior)
        {
            _verification.Cancel(job.Id);
            var restore = prior.Select(f => !f.Complete &&
                f.ExpectedBytes > 0 && f.DownloadedBytes == f.ExpectedBytes &&
                File.Exists(PackagePaths.SafeFile(incoming, f.Name) + ".partial") &&
                new FileInfo(PackagePaths.SafeFile(incoming, f.Name) + ".partial").Length == f.ExpectedBytes &&
                !File.Exists(PackagePaths.SafeFile(incoming, f.Name) + ".partial.aria2")
                ? f with { Complete = true, Speed = 0 } : f).ToArray();
            job = job with { Files = restore, State = "queued", Verification = null, Message = "Henter de resterende filer før filkontrollen…" };
            persist(job);
            // Engine entries of files that have just become complete are removed; cleanup failures
            // are only recorded.
            foreach (var file in restore.Where(f => f.Complete && prior.Any(old => old.Id == f.Id && !old.Complete)))
                await CleanupFileAsync(job.Id, file.Gid, ct);
            if (restore.All(f => f.Complete))
                return await PublishAsync(job, incoming, publishedPath, persist, ct);
        }
        // Torrents need a TorBox key; direct host links do not.
        bool torrent = StoreLinks.Magnet(job.Source);
        if (torrent && !_torbox.IsConfigured)
            return job with { State = "needs_key", Message = "Torrentdownloads kræver en TorBox-nøgle. Direkte filhostdownloads kræver ingen nøgle." };
        IReadOnlyList<string> sources = StoreLinks.Filecrypt(job.Source)
            ? ProtectedLinks.Load(_dataRoot, job.Id)
            : new[] { job.Source };
        // A Filecrypt job with no saved link list goes back to captcha so the user can supply the
        // links.
        if (sources.Count == 0) return job with { State = "captcha" };
        var expected = new List<ExpectedFile>();
        if (!torrent)
        {
            // The first direct pass, before any file list exists, records direct_preparing while
            // the host links are resolved.
            if (job.Files is null || job.Files.Count == 0)
            {
                job = job with
                {
                    State = "direct_preparing",
                    Message = "Finder filerne hos filhosten…"
                };
                persist(job);
            }
            for (int n = 0; n < sources.Count; n++)
            {
                try
                {
                    // Saved files line up with sources by index only when the counts match. Then
                    // their name, size and hash are reused without asking the host.
                    if (job.Files is { } savedFiles && savedFiles.Count == sources.Count)
                    {
                        // The source is either complete or a trustworthy host checkpoint.
                        // Never re-enter captcha services merely to print its
                        // already-known filename in the UI.
                        var saved = savedFiles[n];
                        expected.Add(new(sources[n], new(n.ToString(), saved.Name, saved.ExpectedBytes, saved.Sha256),
                            $"direct:{n}"));
                        continue;
                    }
                    // Otherwise each link is resolved: a saved capture first, then the in-memory
                    // cache, then the host. A host that needs a browser step stops the pass in
                    // host_captcha at that part, after any running files are paused.
                    var directFile = await DirectFileAsync(job, sources[n], n, false, ct);
                    expected.Add(new(sources[n], new(n.ToString(), directFile.Name, directFile.Bytes, directFile.Sha256), $"direct:{n}", null, directFile));
                }
                catch (DirectDownloadInteractionException captcha)
                {
                    await PauseFilesAsync(job.Files ?? [], ct);
                    return job with { State = "host_captcha", ResolutionIndex = n, Message = captcha.Message };
                }
            }
        }
        else
        {
            // RemoteId holds one TorBox id per source, comma-separated and in source order; an
            // empty value means no id has been recorded yet.
            var torrentIds = (job.RemoteId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var torrentDownloads = new List<RemoteDownload>();
            for (int i = 0; i < sources.Count; i++)
            {
                string? expectedRemoteId = i < torrentIds.Count ? torrentIds[i] : null;
                var remote = await _torbox.FindAsync(sources[i], expectedRemoteId, ct);
                // If a recorded id is no longer returned by TorBox, the job waits for the user. If
                // CreationStarted is set without a recorded id, an earlier create may have
                // succeeded unseen, so the job stops as unknown instead of creating another.
                // Otherwise CreationStarted is persisted before CreateAsync and cleared again on a
                // rate limit.
                if (remote is null)
                {
                    if (expectedRemoteId is not null)
                        return job with { State = "waiting_source", Message = "TorBox-jobbet er ikke tilgængeligt. Kontrollér det i TorBox." };
                    if (job.CreationStarted && expectedRemoteId is null)
                        return job with { State = "unknown", Message = "TorBox-oprettelsen blev afbrudt. Kontrollér TorBox før en ny oprettelse." };
                    job = job with { CreationStarted = true, State = "preparing" };
                    persist(job);
                    try { remote = await _torbox.CreateAsync(sources[i], ct); }
                    catch (DownloadRateLimitedException)
                    {
                        job = job with { CreationStarted = false }; persist(job); throw;
                    }
                    torrentIds.Add(remote.Id);
                    job = job with { RemoteId = string.Join(',', torrentIds), CreationStarted = false };
                    persist(job);
                }
                // If TorBox matches the source to a different job than the recorded id, an
                // InvalidDataException is thrown, which TickAsync treats as not transient and
                // stops in error.
                if (expectedRemoteId is not null && remote.Id != expectedRemoteId)
                    throw new InvalidDataException("TorBox returnerede et andet job end den gemte identitet.");
                // A remote job that was found for a source without a recorded id gets its id
                // appended, so later passes ask for it by id.
                if (i >= torrentIds.Count)
                {
                    torrentIds.Add(remote.Id);
                    job = job with { RemoteId = string.Join(',', torrentIds), CreationStarted = false };
                    persist(job);
                }
                // A torrent that TorBox is still preparing returns preparing, and TickAsync
                // schedules the next check 5 seconds later.
                if (!remote.Ready)
                    return job with { State = "preparing", Message = "TorBox klargør filerne…" };
                torrentDownloads.Add(remote);
            }
            // ZIP mode expects exactly one TorBox job and fetches it as one archive whose size may
            // still be 0. Otherwise every file of every torrent becomes its own expected file.
            if (job.TransferFormat == "torbox_zip" && job.Kind == "base")
            {
                if (torrentDownloads.Count != 1) throw new InvalidDataException("Et ZIP-grundspil skal have ét TorBox-job.");
                var zip = await TorrentZipAsync(job, torrentDownloads[0].Id, false, ct);
                expected.Add(new(sources[0], new("zip", zip.Name, zip.Bytes, null), "0:zip", torrentDownloads[0], zip, true));
            }
            else expected.AddRange(torrentDownloads.SelectMany((r, n) => r.Files.Select(f => new ExpectedFile(sources[n], f, $"{n}:{f.Id}", r))));
        }
        var expectedArray = expected.ToArray();
        if (expectedArray.Length == 0) throw new InvalidDataException("Kilden har ingen tilgængelige filer.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rejects negative sizes, a member named like the package manifest, names ending in
        // .aria2, and two names that resolve to the same incoming path case-insensitively.
        foreach (var expectedFile in expectedArray)
        {
            if (expectedFile.File.Bytes < 0 || Path.GetFileName(expectedFile.File.Name).Equals("cartridge-package.json", StringComparison.OrdinalIgnoreCase) ||
                expectedFile.File.Name.EndsWith(".aria2", StringComparison.OrdinalIgnoreCase) ||
                !names.Add(PackagePaths.SafeFile(incoming, expectedFile.File.Name))) throw new InvalidDataException("Kilden har dublerede eller ugyldige filer.");
        }
        // A member may not be named like another member's temporary file. Example: members
        // "data.bin" and "data.bin.partial" would share a path during transfer, so the source is
        // refused.
        if (names.Any(p => names.Contains(p + ".partial") || names.Contains(p + ".partial.aria2")))
            throw new InvalidDataException("Kilden har filnavne i konflikt med downloadens midlertidige filer.");
        // Saved files are kept, so progress and identity proofs survive. A new list uses the
        // expected key as Id and, as Gid, the first 16 lowercase hex characters of SHA-256(jobId +
        // key), so a file gets the same engine id after a restart.
        var files = (job.Files?.ToList() ?? expectedArray.Select(e => new DownloadFile($"{e.Key}", e.File.Name, e.File.Bytes,
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(job.Id + e.Key))).Substring(0, 16).ToLowerInvariant(), 0, 0, false, e.File.Sha256)).ToList());
        // Saved files must still match the source: the same count, and for each file an expected
        // one with the same name, the same key for torrents, the same size and the same SHA-256.
        // For a ZIP either size may be 0, and a direct host that offers no hash passes the hash
        // check.
        if (files.Count != expectedArray.Length || files.Any(f => !expectedArray.Any(e =>
            (!torrent || e.Key == f.Id) && e.File.Name == f.Name &&
                (e.File.Bytes == f.ExpectedBytes || (e.Zip && (e.File.Bytes == 0 || f.ExpectedBytes == 0))) &&
                ((!torrent && e.File.Sha256 is null) || string.Equals(e.File.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase)))))
            throw new InvalidDataException("Filidentiteten har ændret sig. Downloaden kræver kontrol.");
        // Once TorBox reports the ZIP size, a saved size of 0 is replaced with it.
        if (job.TransferFormat == "torbox_zip" && files[0].ExpectedBytes == 0 && expectedArray[0].File.Bytes > 0)
            files[0] = files[0] with { ExpectedBytes = expectedArray[0].File.Bytes };
        // Without a transfer slot, the job keeps its file list, any running files are paused, and
        // it waits as queued.
        if (!allowTransfer)
        {
            await PauseFilesAsync(files, ct);
            return job with { State = "queued", Files = files.ToArray(), Message = "I kø til en ledig overførselsplads." };
        }
        AcquireLease(job);
        // Free space is probed only when the job enters transferring, and only for the bytes still
        // missing. Example: files of 6 GB and 2 GB with 4 GB and 2 GB downloaded are probed for 2
        // GB.
        if (job.State != "transferring")
        {
            PackagePaths.Probe(job.DestinationRoot, files.Sum(f => Math.Max(0, f.ExpectedBytes - f.DownloadedBytes)));
        }
        Directory.CreateDirectory(incoming);
        job = job with
        {
            State = "transferring", Files = files,
            Message = job.TransferFormat == "torbox_zip"
                ? "Henter hele spillet som én ZIP-fil til netværksdrevet…"
                : "Henter til netværksdrevet…"
        };
        persist(job);
        // Files are fetched strictly one after another. The loop stops at the first file that is
        // not complete, either after starting it or after recording its progress.
        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            if (f.Complete) continue;
            var partial = PackagePaths.SafeFile(incoming, f.Name) + ".partial";
            var status = await _engine.StatusAsync(f.Gid, ct);
            // An engine error ends the pass with an exception that TickAsync classifies. Source
            // errors carry their own code, permanence and retry time. For source_auth, the saved
            // capture or the cached ZIP link is also forgotten, so the next attempt resolves a
            // fresh one.
            if (status?.State == "error")
            {
                if (status.SourceError is { } sourceError)
                {
                    await _engine.RemoveAsync(f.Gid, ct);
                    if (!torrent && sourceError == "source_auth")
                    {
                        int expectedIndex = Array.FindIndex(expectedArray, e => e.File.Name == f.Name);
                        ProtectedLinks.Save(_dataRoot, $"{job.Id}-direct-{expectedIndex}", []);
                        _directFiles.TryRemove(sources[expectedIndex], out _);
                    }
                    if (sourceError == "source_auth")
                        _torrentZips.TryRemove(job.Id, out _);
                    throw new DownloadSourceException(sourceError,
                        sourceError == "source_auth" ? "Downloadlinket kræver fornyelse eller browserkontrol." :
                        sourceError == "source_rate_limit" ? "Filhosten beder om ventetid." :
                        "Filkilden kunne ikke levere bekræftede bytes. Delvise filer bevares.",
                        status.SourcePermanent, status.RetryAfter);
                }
                // Engine error codes 8, 10, 13 and 32 throw a permanent exception, code 32 as
                // checksum_failed and the others as resume_identity_missing, so the job stops in
                // error with its partial files kept.
                if (status.Error is "8" or "10" or "13" or "32")
                    throw new DownloadSourceException(status.Error == "32" ? "checksum_failed" : "resume_identity_missing",
                        "Kilden kan ikke genoptages sikkert, eller filkontrollen fejlede. Delvise filer bevares; vælg en verificeret kilde efter kontrol.", true);
                // Codes 9, 16, 17 and 18 remove the engine entry and throw an IOException, which
                // TickAsync retries after the back-off.
                if (status.Error is "9" or "16" or "17" or "18")
                {
                    await _engine.RemoveAsync(f.Gid, ct);
                    throw new IOException("Destinationen kunne ikke skrive downloadfilen.");
                }
                // Codes 3 and 22 are handled as an expired link, and the saved capture or cached
                // ZIP link is forgotten. Every remaining error also removes the entry and is
                // retried as source_timeout.
                if (!torrent && status.Error is "3" or "22")
                {
                    int expectedIndex = Array.FindIndex(expectedArray, e => e.File.Name == f.Name);
                    ProtectedLinks.Save(_dataRoot, $"{job.Id}-direct-{expectedIndex}", []);
                    _directFiles.TryRemove(sources[expectedIndex], out _);
                }
                if (job.TransferFormat == "torbox_zip" && status.Error is "3" or "22") _torrentZips.TryRemove(job.Id, out _);
                await _engine.RemoveAsync(f.Gid, ct);
                throw new DownloadSourceException(status.Error is "3" or "22" ? "source_auth" : "source_timeout",
                    status.Error is "3" or "22" ? "Downloadlinket kræver fornyelse. Delvise filer bevares." : "Filkilden blev afbrudt. Delvise filer bevares og prøves igen efter ventetiden.");
            }
            // A missing or paused engine entry is started again here, but only after checking that
            // the user still wants the job running.
            if (status is null || status.State == "paused")
            {
                var intent = Jobs().Single(j => j.Id == job.Id).Intent;
                if (intent != "running" || Settings().Paused)
                    return job with { Intent = intent, State = intent == "cancelled" ? "cancelled" : "paused" };
                // A paused entry is removed, so it can be added again with a fresh link.
                if (status is not null)
                    await _engine.RemoveAsync(f.Gid, ct);
                var expectedItem = expectedArray.Single(e => torrent ? e.Key == f.Id : e.File.Name == f.Name);
                var remote = expectedItem.Direct;
                // Direct files always get a fresh link (refresh true). Its name, size and any host
                // hash must still match the saved file.
                if (!torrent)
                {
                    int expectedIndex = Array.IndexOf(sources.ToArray(), expectedItem.Source);
                    try { remote = await DirectFileAsync(job, expectedItem.Source, expectedIndex, true, ct); }
                    catch (DirectDownloadInteractionException captcha)
                    { return job with { State = "host_captcha", ResolutionIndex = expectedIndex, Message = captcha.Message }; }
                    if (remote.Name != f.Name || remote.Bytes != f.ExpectedBytes ||
                        (remote.Sha256 is not null && !string.Equals(remote.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException("Filidentiteten har ændret sig. Delvise filer bevares til kontrol.");
                }
                // A ZIP link comes from the per-job cache and must keep the saved name and, where
                // both sizes are known, the size. Torrent files get a fresh per-file link from
                // TorBox.
                var zip = expectedItem.Zip ? await TorrentZipAsync(job, expectedItem.Remote!.Id, false, ct) : null;
                if (zip is not null && (zip.Name != f.Name || (zip.Bytes > 0 && f.ExpectedBytes > 0 && zip.Bytes != f.ExpectedBytes)))
                    throw new InvalidDataException("ZIP-filens identitet har ændret sig. Delvise data bevares til kontrol.");
                string freshUrl = zip?.Url ?? (torrent
                    ? await _torbox.LinkAsync(expectedItem.Source, expectedItem.Remote!.Id, expectedItem.File.Id, ct)
                    : remote!.Url);
                var transferSource = torrent
                    ? new DirectDownloadFile(f.Name, f.ExpectedBytes, freshUrl, f.Sha256, null, null)
                    : remote! with { Sha256 = f.Sha256 };
                // A non-empty .partial means the transfer resumes. Without an identity stored at
                // the earlier start it is refused permanently. Otherwise the source just inspected
                // must be resumable from that stored identity before the engine continues the
                // partial file.
                bool resumableDirect = File.Exists(partial) && new FileInfo(partial).Length > 0;
                if (resumableDirect && f.Identity is null)
                    throw new DownloadSourceException("resume_identity_missing",
                        "Delvise filer mangler et filidentitetsbevis og bevares til gennemgang. Vælg et nyt job efter kontrol.",
                        true);
                var identity = await _engine.InspectSourceAsync(transferSource, ct);
                if (resumableDirect && (f.Identity is null || !f.Identity.CanResume(identity.Identity)))
                    throw new DownloadSourceException("resume_identity_missing",
                        "Delvise filer kan ikke genoptages med bekræftet filidentitet. De bevares; vælg et nyt job efter gennemgang.",
                        true);
                // The inspected identity is stored, and its size fills ExpectedBytes when that is
                // still 0, as for a ZIP of unknown size.
                f = f with { Identity = identity.Identity, ExpectedBytes = f.ExpectedBytes > 0 ? f.ExpectedBytes : identity.Identity.Bytes };
                files[i] = f;
                job = job with
                {
                    Files = files.ToArray(),
                    Message = identity.Identity.CanResume(identity.Identity)
                        ? "Henter til den valgte mappe…"
                        : "Henter med én forbindelse. Kilden understøtter ikke sikker genoptagelse; pause bevarer delvise filer til gennemgang."
                };
                persist(job);
                // Intent is re-read after the slow network calls and again under _transferGate,
                // which PauseFilesAsync also holds, so a pause that arrived meanwhile wins over
                // starting the transfer.
                intent = Jobs().Single(j => j.Id == job.Id).Intent;
                if (intent != "running" || Settings().Paused)
                    return job with { Intent = intent, State = intent == "cancelled" ? "cancelled" : "paused" };
                await _transferGate.WaitAsync(ct);
                try
                {
                    intent = Jobs().Single(j => j.Id == job.Id).Intent;
                    if (intent != "running" || Settings().Paused)
                        return job with { Intent = intent, State = "pausing" };
                    await _engine.AddVerifiedAsync(f.Gid, transferSource, partial, identity, ct);
                }
                finally { _transferGate.Release(); }
                // Only one file is started per pass; the next pass reads its status.
                break;
            }
            // For a ZIP, the engine's total size settles an unknown expected size. Example: saved
            // size 0, TotalBytes 0 and a completed transfer of 5 GB give 5 GB. A TotalBytes that
            // differs from a known size, or a completed transfer whose bytes differ from it, is
            // refused.
            if (job.TransferFormat == "torbox_zip")
            {
                long expectedZip = status.TotalBytes is { } total && total > 0 ? total : status.State == "complete" ? status.Bytes : 0;
                if (expectedZip > 0 && f.ExpectedBytes > 0 && expectedZip != f.ExpectedBytes)
                    throw new InvalidDataException("ZIP-filens størrelse har ændret sig. Delvise data bevares til kontrol.");
                if (expectedZip > 0 && f.ExpectedBytes == 0)
                    f = f with { ExpectedBytes = expectedZip };
                if (status.State == "complete" && (expectedZip <= 0 || status.Bytes != expectedZip))
                    throw new InvalidDataException("ZIP-overførslen er ikke komplet.");
            }
            files[i] = f with
            {
                DownloadedBytes = status.Bytes,
                Speed = status.Speed
            };
            // Only a complete file goes on. Its .partial must be exactly the expected size before
            // it is marked complete, and LocalSha256 is cleared so PublishAsync hashes it.
            if (status.State != "complete") break;
            if (!File.Exists(partial) || new FileInfo(partial).Length != f.ExpectedBytes) throw new InvalidDataException("En fildel mangler eller har forkert størrelse.");
            files[i] = files[i] with { Complete = true, LocalSha256 = null, Speed = 0 };
            // Each completion is persisted before the engine entry is removed, so a crash in
            // between still sees the file as complete.
            persist(job with { Files = files.ToArray() });
            await CleanupFileAsync(job.Id, f.Gid, ct);
        }
        job = job with { Files = files.ToArray() };
        // An unfinished job returns with its updated progress, which TickAsync persists before
        // advancing it again on a later pass.
        if (!files.All(f => f.Complete))
        {
            var identity = files.First(f => !f.Complete).Identity;
            if (identity is not null && !identity.CanResume(identity))
                job = job with
                {
                    Message = "Henter med én forbindelse. Kilden understøtter ikke sikker genoptagelse; pause bevarer delvise filer til gennemgang."
                };
            return job;
        }
        return await PublishAsync(job, incoming, publishedPath, persist, ct);
    }
    /// <summary>
    /// The ZIP link is cached per job unless refresh is requested. TorBox's answer must have a
    /// non-negative size and an absolute https URL without user info. The name comes from the job's
    /// single saved file when there is one, so it stays stable across new links, and otherwise from
    /// the title's folder name plus .zip; any hash is dropped.
    /// </summary>
    private async Task<DirectDownloadFile> TorrentZipAsync(DownloadJob job, string remoteId, bool refresh, CancellationToken ct)
    {
        if (!refresh && _torrentZips.TryGetValue(job.Id, out var cached)) return cached;
        var file = await _torbox.ZipAsync(job.Source, remoteId, ct);
        if (file.Bytes < 0 || !Uri.TryCreate(file.Url, UriKind.Absolute, out var url) ||
            url.Scheme != "https" || url.UserInfo.Length > 0)
            throw new InvalidDataException("TorBox returnerede ikke en gyldig ZIP-download.");
        var name = job.Files is { Count: 1 } saved ? saved[0].Name : GameFolderLibrary.FolderName(job.Title) + ".zip";
        file = file with { Name = name, Sha256 = null };
        _torrentZips[job.Id] = file;
        return file;
    }

    /// <summary>
    /// The lease is created once per job id and touched on every call, including when a job resumes
    /// from an all-complete state after a restart.
    /// </summary>
    private void AcquireLease(DownloadJob job) => _leases.GetOrAdd(job.Id, _ => DownloadDestinationLease.Acquire(job)).Touch(job.Id);

    /// <summary>
    /// Engine cleanup after a finished file is best effort. Network and state errors, and
    /// cancellations not caused by ct, are recorded as engine_cleanup diagnostics instead of
    /// failing the pass.
    /// </summary>
    private async Task CleanupFileAsync(string id, string gid, CancellationToken ct)
    {
        try { await _engine.RemoveAsync(gid, ct); }
        catch (Exception ex) when ((ex is HttpRequestException or InvalidOperationException or OperationCanceledException) && !ct.IsCancellationRequested)
        { RecordFailure(id, "engine_cleanup", ex); }
    }
    /// <summary>
    /// Finishes a job whose files are all transferred. It checks the files, hashes each one and
    /// then the whole package (except for patches), renames the .partial files, writes the manifest
    /// and publishes. It returns early as paused or cancelled when the user stops the job, and as
    /// verifying while a hash is still running.
    /// </summary>
    private async Task<DownloadJob> PublishAsync(DownloadJob job, string incoming,
        string published, Action<DownloadJob> persist, CancellationToken ct)
    {
        var files = job.Files!.ToArray();
        var intent = Jobs().Single(j => j.Id == job.Id).Intent;
        if (intent != "running" || Settings().Paused)
            return job with { Intent = intent, State = intent == "cancelled" ? "cancelled" : "paused" };
        job = job with { State = "finalizing", Message = "Filerne er hentet. Gør pakken klar…" };
        persist(job);
        foreach (var file in files)
        {
            // A file may be found under its .partial name or its final name, because a crash after
            // the rename step below leaves the final name.
            var path = PackagePaths.SafeFile(incoming, file.Name);
            if (File.Exists(path + ".partial")) path += ".partial";
            if (!file.Complete || !File.Exists(path) || new FileInfo(path).Length != file.ExpectedBytes)
                throw new InvalidDataException("Alle filer skal være hentet før filkontrollen.");
        }
        // Patches skip hashing. Every other kind hashes files one at a time and skips those that
        // already carry LocalSha256 from an earlier pass.
        if (job.Kind != "patch")
            for (int i = 0; i < files.Length; i++)
            {
                if (files[i].LocalSha256 is not null) continue;
                (bool complete, string hash, job) = await VerifyAsync(job, incoming, [files[i]], "file", persist, ct);
                if (!complete) return job; files[i] = files[i] with { LocalSha256 = hash };
                // Persist each proof before attempting the next hash. A crash or
                // recovery pause must not discard completed validation tokens.
                job = job with { Files = files.ToArray(), Verification = null };
                persist(job);
            }
        // Files are renamed only after every file hash is recorded, and the package check then
        // runs on the final names.
        foreach (var file in files)
        {
            string path = PackagePaths.SafeFile(incoming, file.Name);
            if (File.Exists(path + ".partial")) File.Move(path + ".partial", path);
        }
        if (job.Kind != "patch")
        {
            (bool complete, string packageHash, job) = await VerifyAsync(job, incoming, files, "package", persist, ct);
            if (!complete) return job;
        }
        else ValidateSizes(incoming, files);
        intent = Jobs().Single(j => j.Id == job.Id).Intent;
        if (intent != "running" || Settings().Paused)
            return job with { Intent = intent, State = intent == "cancelled" ? "cancelled" : "paused" };
        // Manifest version 1 records the job id, which AdvanceAsync checks before reusing a
        // published folder. Speeds are zeroed, and a synthetic package game id is used when the
        // job has none.
        var manifest = new PackageManifest(1, job.PackageId, job.Id, job.PostId, job.Title, job.Kind, job.Version, job.Variant, files.Select(f => f with { Speed = 0 }).ToArray(), job.GameId ?? "package:" + job.PackageId, job.RequiredVersion);
        PackagePaths.Write(Path.Combine(incoming, "cartridge-package.json"), manifest);
        // The planned publication path is persisted with state publishing before Publish runs. If
        // a crash follows, AdvanceAsync recognises the folder through its manifest.
        job = job with { State = "publishing", PublishedPath = new GameFolderLibrary(_dataRoot, _games, _store).PublicationPath(job) };
        persist(job);
        published = new GameFolderLibrary(_dataRoot, _games, _store).Publish(job, incoming, ct);
        Register(job, published);
        return job with { State = "complete", PublishedPath = published, Message = "Pakken er klar." };
    }
    /// <summary>
    /// Polls the background verification run for this job and phase. When Complete is false the
    /// hash is not finished, and both callers return the verifying job so a later pass polls again.
    /// A user or global pause cancels the run, and the progress is persisted either way.
    /// </summary>
    private async Task<(bool Complete, string Hash, DownloadJob Job)> VerifyAsync(
        DownloadJob job, string root, IReadOnlyList<DownloadFile> files, string phase, Action<DownloadJob> persist, CancellationToken ct)
    {
        var result = await _verification.PollAsync(job.Id, root, files, phase, p => PersistVerification(job.Id, p), ct);
        if (Jobs().Single(j => j.Id == job.Id).Intent != "running" || Settings().Paused)
            _verification.Cancel(job.Id);
        job = job with
        {
            State = "verifying",
            Verification = result.Progress,
            Message = phase == "file" ? "Kontrollerer den hentede fil: " + result.Progress.FileName : "Slutkontrol af pakken: " + result.Progress.FileName
        };
        persist(job);
        return (result.Complete, result.Hash, job);
    }
    /// <summary>
    /// Size-only check used for patches and for reused published folders. Each file must be marked
    /// complete and exist under its final name with exactly its expected length.
    /// </summary>
    private static void ValidateSizes(string root, IReadOnlyList<DownloadFile> files)
    {
        foreach (var file in files)
        {
            string path = PackagePaths.SafeFile(root, file.Name);
            if (!file.Complete || !File.Exists(path) || new FileInfo(path).Length != file.ExpectedBytes)
                throw new InvalidDataException("Pakken er ikke komplet eller filerne er ændret.");
        }
    }
    /// <summary>
    /// Writes the latest failure of a job to download-diagnostics/{jobId}.json with the exception
    /// type and HResult, but not its message. IO and access errors are swallowed, so a failing
    /// diagnostics write does not hide the original error.
    /// </summary>
    private void RecordFailure(string jobId, string phase, Exception error)
    {
        try
        {
            PackagePaths.Write(Path.Combine(_dataRoot, "download-diagnostics", jobId + ".json"), new
            {
                jobId,
                phase,
                type = error.GetType().Name,
                code = error.HResult,
                at = DateTimeOffset.UtcNow
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Only base games are registered. An unknown game id gets an archive-type catalog entry, the
    /// package path is registered in the archive library, and the store post is linked to the game
    /// when that game has no store source yet.
    /// </summary>
    private void Register(DownloadJob job, string path)
    {
        if (job.Kind != "base") return;
        string gameId = job.GameId ?? "package:" + job.PackageId;
        if (_games.Find(gameId) is null)
            _games.Upsert(new(gameId, ArchiveLibrary.Title(job.Title + ".zip"), "archive", job.PackageId, "", "", false, null, "Ukendt", null, null, null, null, "idle", null));
        _archives.RegisterPackage(gameId, path);
        if (_store.Find(job.PostId) is not null && _store.Source(gameId) is null)
            _store.Link(new(gameId, job.PostId, _store.Find(job.PostId)!.Url, null, "FitGirl", false, null, null, null, null, null));
    }

    /// <summary>
    /// One scheduling pass, run by the store service's background loop. Jobs are taken in priority
    /// order: the first ConcurrentGames jobs that are due may transfer, later ones are held with
    /// their transfers paused. A failing job records its error and the time it is tried again
    /// (Retry-After, or a back-off of 15 s doubling up to 30 min) without stopping the others;
    /// failures that need the user (changed files, a refused source) stop the job in "error".
    /// </summary>
    public async Task TickAsync(CancellationToken ct)
    {
        await _tickGate.WaitAsync(ct);
        try
        {
            // The injected clock, when given, decides which retries are due and when the next ones
            // fall.
            var now = (_clock ?? (static () => DateTimeOffset.UtcNow))();
            var settings = Settings();
            var jobs = Jobs().OrderBy(j => j.Priority).ToArray();
            // Verification runs for jobs no longer in the journal are discarded.
            _verification.Prune(jobs.Select(j => j.Id).ToHashSet(StringComparer.Ordinal));
            if (settings.Paused)
            {
                // Global pause: transfers stop and leases are freed, but intent and order stay, so
                // the jobs continue when the pause is lifted.
                foreach (var job in jobs.Where(j => j.State == "transferring"))
                {
                    await PauseFilesAsync(job.Files ?? [], ct);
                    ReleaseLease(job.Id);
                    PersistJob(job with { State = "queued", Message = "Downloads er sat på pause.", Files = job.Files?.Select(f => f with { Speed = 0 }).ToArray() });
                }
                return;
            }
            int slot = 0;
            foreach (var job in jobs)
            {
                ct.ThrowIfCancellationRequested();
                // Settled and interactive states wait for the user.
                if (job.Intent != "running" || job.State is "complete" or "cancelled" or "captcha" or "host_captcha" or "needs_key" or "unknown" or "error")
                {
                    ReleaseLease(job.Id);
                    continue;
                }
                // A job still waiting for its retry time neither runs nor takes a slot.
                if (job.RetryAt is { } retryAt && retryAt > now) continue;
                // Slots are counted over due jobs in priority order, including jobs skipped just
                // below. Example: with 2 slots and due jobs A, B and C, A and B may transfer,
                // while C is advanced only if it has no file list yet, which builds the list and
                // leaves it queued.
                bool allowTransfer = slot++ < settings.ConcurrentGames;
                // A job without a slot is advanced only to prepare its file list or to pause a
                // transfer it still runs; otherwise its sources are not asked again every pass.
                if (!allowTransfer && job.Files is { Count: > 0 } && job.State != "transferring") continue;
                try
                {
                    // PersistJob is the checkpoint callback, so each checkpoint also respects a
                    // pause made while the pass runs.
                    var result = await AdvanceAsync(job, PersistJob, allowTransfer, ct);
                    // TorBox is asked again about a torrent it is still preparing after 5 s, and a
                    // source that is not available yet after the back-off.
                    var waiting = result.State == "waiting_source";
                    // A preparing job is checked again after 5 s. A waiting_source job waits the
                    // Backoff of its count before this increment. Example: RetryCount 2 waits 60 s
                    // and becomes 3, and transferring or complete resets the count to 0.
                    PersistJob(result with
                    {
                        ErrorCode = waiting ? "source_waiting" : null,
                        RetryCount = result.State is "transferring" or "complete" ? 0 : waiting ? result.RetryCount + 1 : result.RetryCount,
                        RetryAt = result.State == "preparing" ? now.AddSeconds(5) : waiting ? now + Backoff(result.RetryCount) : null
                    });
                    // The lease is kept only while the job is still working on the destination.
                    if (result.State is not ("transferring" or "verifying" or "finalizing" or "publishing")) ReleaseLease(job.Id);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    RecordFailure(job.Id, "tick", ex);
                    var current = Jobs().SingleOrDefault(j => j.Id == job.Id);
                    if (current is null) continue;
                    var source = ex as DownloadSourceException;
                    // Passing faults (network, rate limits, the destination or the engine not
                    // answering) are retried; anything else keeps the partial files for review.
                    bool transient = source is not null
                        ? !source.Permanent && !source.ResumePreserved
                        : ex is HttpRequestException or IOException or TimeoutException or TaskCanceledException or InvalidOperationException or JsonException;
                    // Example: a first HttpRequestException (RetryCount 0) waits 15 s in
                    // waiting_source. A source's own Retry-After wins over the back-off, and a
                    // TorBox rate limit waits at least one minute. An InvalidDataException, such
                    // as a changed file identity, is not transient and stops the job in error with
                    // no retry time.
                    var wait = source?.RetryAfter ?? Backoff(current.RetryCount);
                    if (ex is DownloadRateLimitedException && wait < TimeSpan.FromMinutes(1)) wait = TimeSpan.FromMinutes(1);
                    // Pausing is still attempted after a failure. Its own errors are only
                    // recorded, so the job still receives its error state.
                    try { await PauseFilesAsync(current.Files ?? [], ct); }
                    catch (Exception pause) when (pause is IOException or InvalidOperationException or HttpRequestException) { RecordFailure(job.Id, "pause", pause); }
                    ReleaseLease(job.Id);
                    PersistJob(current with
                    {
                        State = transient ? "waiting_source" : "error",
                        ErrorCode = source?.Code ?? (ex is DownloadRateLimitedException ? "torbox_rate_limit" : transient ? "source_unavailable" : "review_required"),
                        RetryCount = current.RetryCount + 1,
                        RetryAt = transient ? now + wait : null,
                        Message = ex is DownloadSourceException or DownloadRateLimitedException or InvalidDataException or ArgumentException ? ex.Message
                            : transient ? "Kilden eller destinationen svarede ikke. Downloaden prøver igen om lidt."
                            : "Downloaden stoppede ved en uventet fejl. Delvise filer er bevaret til gennemgang.",
                        Files = current.Files?.Select(f => f with { Speed = 0 }).ToArray()
                    });
                }
            }
        }
        finally { _tickGate.Release(); }
    }

    /// <summary>
    /// The wait is 15 s doubled per retry, with the exponent capped at 10 and the result at 1800 s.
    /// Example: 0 retries give 15 s, 4 give 240 s, and 7 give 1920 s, capped to 1800 s.
    /// </summary>
    private static TimeSpan Backoff(int retries) => TimeSpan.FromSeconds(Math.Min(1800, 15 * Math.Pow(2, Math.Min(retries, 10))));

    /// <summary>
    /// Stops all verification runs, pauses every job's engine files and frees the leases without
    /// changing the journal, so states and intents are kept. Jobs still marked transferring have
    /// their paused or missing engine entries started again by a later TickAsync pass.
    /// </summary>
    public async Task SuspendAsync(CancellationToken ct)
    {
        await _verification.StopAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            foreach (var job in Jobs())
            {
                await PauseFilesAsync(job.Files ?? [], ct);
                ReleaseLease(job.Id);
            }
        }
        finally { _gate.Release(); }
    }
}
