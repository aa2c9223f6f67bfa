/*
 * Carries out a setup restart in stages. The running process first records a prepared intent in a
 * journal. The Host then stops the shell and itself and launches a replacement. That replacement
 * waits for the parent to exit and applies the prepared setup, data backup or restore, or program
 * update. Each prepare method refuses while downloads or data jobs could still write, closes the
 * shell through the coordinator, and writes the intent. ContinueAsync confirms the intent,
 * ReplyWritten queues its id for TakeRequest, and StopAndLaunchAsync moves the journal through
 * stopping, ready, launching and started. The static WaitForParentAsync and ActivateInReplacement
 * run in the replacement and end in activated or review.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using LorroVel;
using LorroVel.ModuleContracts;

namespace QualeZo.Windows;

// Prepared setup activation is only a request. The Host stops the shell and
// writers, and the prepared input is then activated in a fresh replacement
// process.
public sealed class CartridgeSetupLifecycle
{
    /// <summary>
    /// One-permit semaphore held for the whole run of each prepare method and of
    /// StopAndLaunchAsync, so a new intent cannot be written while a stop and launch is reading and
    /// advancing the current one. ContinueAsync and ReplyWritten do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CartridgeSetup setup;
    private readonly CartridgeCoordinator coordinator;
    private readonly SessionJournal sessions;
    private readonly LorroVel.GameCatalog catalog;
    private readonly ICartridgeGameRuntime games;
    private readonly ICartridgeLauncher shell;
    private readonly ISetupRestartProcess process;
    private readonly LorroVel.IDownloadLifecycle? downloads;
    private readonly CartridgeDataService? data;
    private readonly LorroVel.ModuleContracts.ICartridgePackageLifecycle? packages;
    /// <summary>
    /// Id of an accepted restart waiting for the Host. ReplyWritten sets it only while it is empty
    /// and TakeRequest clears it, both through Interlocked, so the reply path and the Host can use
    /// it from different threads.
    /// </summary>
    private string? _queued;

    public CartridgeSetupLifecycle(
        CartridgeSetup setup,
        CartridgeCoordinator coordinator,
        SessionJournal sessions,
        GameCatalog catalog,
        ICartridgeGameRuntime games,
        ICartridgeLauncher shell,
        ISetupRestartProcess process,
        LorroVel.IDownloadLifecycle? downloads = null,
        CartridgeDataService? data = null,
        LorroVel.ModuleContracts.ICartridgePackageLifecycle? packages = null)
    {
        this.setup = setup;
        this.coordinator = coordinator;
        this.sessions = sessions;
        this.catalog = catalog;
        this.games = games;
        this.shell = shell;
        this.process = process;
        this.downloads = downloads;
        this.data = data;
        this.packages = packages;
    }

    /// <summary>
    /// A new CartridgeSetupRestart over the same setup is built on every access, so no journal
    /// object is kept between calls here.
    /// </summary>
    private CartridgeSetupRestart Journal => new(setup);

    public async Task<CartridgeReply> PrepareAsync(long revision, string? confirmation, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var state = setup.Status();
            // The caller's revision must match the saved setup, and no setup step may be pending.
            // For example, a client that read revision 4 after the setup moved to 5 gets
            // setup_choice_changed.
            if (state.Revision != revision || state.NextStep is not null)
            {
                return new CartridgeReply(
                    false,
                    "setup_choice_changed",
                    "Åbn opsætningen igen for at læse de gemte valg."
                );
            }

            // A repeated request after an earlier prepare returns the existing intent only if it
            // is still "prepared" and was written by this same process. An intent from another
            // process, or one that has moved on, needs review.
            if (state.Activation == "requested")
            {
                var existing = Journal.Read();
                return existing is { State: "prepared" } && IsThisParent(existing)
                    ? Ready(existing)
                    : Review();
            }

            if (!string.Equals(state.Activation, "none", StringComparison.Ordinal)) return Review();
            // Refuses while any saved download could still write files (see DownloadsStopped) or
            // the data service reports Busy.
            if (!DownloadsStopped() || (data?.Busy ?? false)) return JobsRunning();

            // Close the shell first.
            return await coordinator.ExecuteExitAsync(
                new CartridgeRequest(
                    1, "cartridge.close", null, null, confirmation, null, null, null, null, null, null, null, 1,
                    null, null, null, null, null, false, null, null, null, null, null, null, null, null, null,
                    false, null, null, null, null, null, null, null, null, null, null, null, null, null, 0,
                    null, false
                ),
                async _ =>
                {
                    // Runs after the coordinator has handled the close, so migration review is
                    // checked again at the last moment before the intent is written.
                    if (sessions.RequiresMigrationReview()) return Review();
                    var parent = process.Current();
                    var selection = new CartridgeModuleSelection(1, state.Features);
                    // A package plan is prepared only when a package lifecycle was supplied. A
                    // null planId gives an intent without a package activation, and
                    // StopAndLaunchAsync then skips every package step.
                    var planId = packages is null
                        ? null
                        : await packages.PrepareSelectionAsync(
                            (int)selection.Features(),
                            PackageJobs(),
                            ct
                        );
                    // The intent stores the parent's id, start ticks, executable path and hash.
                    // IsThisParent later compares all four, so a reused process id alone does not
                    // match.
                    var intent = Journal.Prepare(
                        revision,
                        parent.Id,
                        parent.StartedUtcTicks,
                        parent.Executable,
                        parent.Sha256,
                        planId
                    );
                    return Ready(intent);
                },
                ct
            );
        }
        catch (Exception ex) when (Expected(ex))
        {
            // Only the exception kinds listed in Expected become a review reply. Cancellation and
            // any other exception propagate, and the gate is still released.
            return Review();
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<CartridgeReply> ContinueAsync(long revision, string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var intent = Journal.Read();
            var state = setup.Status();
            // A plain setup intent (no data task and not program-only) needs the setup to show
            // activation "requested", as PrepareAsync leaves it. Data and program-update intents
            // instead need "none" or "active", the states their prepare methods accept.
            var valid = intent is not null
                && intent.Id == id
                && intent.State == "prepared"
                && intent.SetupRevision == revision
                && state.Revision == revision
                && (intent.DataTask is null && !intent.ProgramOnly
                    ? state.Activation == "requested"
                    : state.Activation is "none" or "active");

            // The null-forgiving operator is sound here because valid is false whenever intent is
            // null, and the || returns Review before IsThisParent is called.
            return Task.FromResult(!valid || !IsThisParent(intent!)
                ? Review()
                : new CartridgeReply(
                    true,
                    "setup_restart_accepted",
                    "Cartridge genstarter med dine gemte valg.",
                    ConfirmationId: intent!.Id
                ));
        }
        catch (Exception ex) when (Expected(ex))
        {
            return Task.FromResult(Review());
        }
    }

    public void ReplyWritten(CartridgeRequest request, CartridgeReply reply)
    {
        // The id is queued only for a successful setup.restart reply that echoes the request's
        // confirmation id. CompareExchange against null keeps the first id if two such replies
        // arrive before TakeRequest.
        if (request.Operation == "setup.restart"
            && reply.Success
            && reply.Code == "setup_restart_accepted"
            && reply.ConfirmationId == request.ConfirmationId
            && reply.ConfirmationId is { } id)
            Interlocked.CompareExchange(ref _queued, id, null);
    }

    /// <summary>
    /// Reads and clears in one atomic step, so each queued id is handed out at most once.
    /// </summary>
    public string? TakeRequest() => Interlocked.Exchange(ref _queued, null);

    public async Task StopAndLaunchAsync(
        string id,
        Func<CancellationToken, Task> stopHost,
        CancellationToken ct
    )
    {
        await _gate.WaitAsync(ct);
        try
        {
            var intent = Journal.Read() ?? throw RestartReview();
            // The intent is checked again under the gate. Advance names the expected from-state,
            // so each step assumes the journal is still where this method left it.
            if (intent.Id != id || intent.State != "prepared" || !IsThisParent(intent)) throw RestartReview();
            Journal.Advance(id, "prepared", "stopping");

            // A recorded package plan with no package lifecycle throws rather than skipping the
            // package stop.
            if (intent.PackageActivationId is { } planId)
                (packages ?? throw RestartReview()).BeginStop(planId);

            // Stop the shell first, then the Host.
            await shell.CloseAsync(ct);
            await stopHost(ct);

            // After both stops, nothing may still be writing: the shell process, any catalog game,
            // a pending migration review, unsettled downloads or a busy data service. Any one of
            // them throws, and the journal stays at "stopping".
            var clean = !process.ShellIsRunning()
                && !catalog.All().Any(games.IsRunning)
                && !sessions.RequiresMigrationReview()
                && DownloadsStopped()
                && !(data?.Busy ?? false);
            if (!clean)
                throw RestartReview();
            Journal.Advance(id, "stopping", "ready");

            var runtimeId = intent.PackageActivationId;
            if (runtimeId is not null)
            {
                var jobs = PackageJobs();
                // The digest is the lowercase hex SHA-256 of the JSON for the current setup state
                // and the sorted job checkpoints. It is published together with those jobs.
                var stateDigest = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                    new { state = setup.Status(), jobs }
                )));
                await (packages ?? throw RestartReview()).PublishStoppedAsync(runtimeId, jobs, stateDigest, ct);
            }

            // "launching" is recorded before Start. If Start throws, the journal shows that a
            // launch was attempted and never reaches "started".
            Journal.Advance(id, "ready", "launching");
            if (runtimeId is not null) (packages ?? throw RestartReview()).BeginRestart(runtimeId);
            var child = this.process.Start(id, intent.ExecutableSha256);
            // The child's id and start ticks stored here are what WaitForParentAsync and
            // ActivateInReplacement later compare with the running replacement.
            Journal.Advance(id, "launching", "started", child.Id, child.StartedUtcTicks);
        }
        finally
        {
            _gate.Release();
        }
    }

    // The replacement waits until the parent that launched it has exited.
    public static async Task WaitForParentAsync(
        CartridgeSetup setup,
        string id,
        ISetupRestartProcess process,
        TimeSpan timeout,
        CancellationToken ct
    )
    {
        var restart = new CartridgeSetupRestart(setup);
        var intent = restart.Read() ?? throw RestartReview();
        var witness = process.Current();
        restart.CheckCandidate(id, witness.Executable, witness.Sha256);
        // Throws if this process has the parent's id, or if a child was recorded whose id or start
        // ticks differ from this process. When no child has been recorded yet, the check passes.
        if (intent.ParentId == witness.Id
            || intent.ChildId is { } childId
                && (childId != witness.Id || intent.ChildStartedUtcTicks != witness.StartedUtcTicks))
            throw RestartReview();

        var waited = Stopwatch.StartNew();
        // Polls every 100 ms until the parent, matched by id, start ticks and executable, is gone.
        // With a 30-second timeout, that is about 300 polls before RestartReview is thrown.
        // Cancellation ends the wait through Task.Delay.
        while (process.IsAlive(
            intent.ParentId,
            intent.ParentStartedUtcTicks,
            intent.Executable
        ))
        {
            if (waited.Elapsed >= timeout) throw RestartReview();
            await Task.Delay(100, ct);
        }
    }

    public static CartridgeSetupState ActivateInReplacement(
        CartridgeSetup setup,
        string id,
        ISetupRestartProcess process,
        SessionJournal sessions,
        GameCatalog catalog,
        ICartridgeGameRuntime games
    )
    {
        var restart = new CartridgeSetupRestart(setup);
        var intent = restart.Read() ?? throw RestartReview();
        var witness = process.Current();
        // Passes CheckActivation two facts: whether the parent has exited, and whether the shell,
        // all games and migration review are idle.
        restart.CheckActivation(
            id,
            witness.Executable,
            witness.Sha256,
            !process.IsAlive(intent.ParentId, intent.ParentStartedUtcTicks, intent.Executable),
            !process.ShellIsRunning()
                && !catalog.All().Any(games.IsRunning)
                && !sessions.RequiresMigrationReview()
        );
        if (intent.ChildId is { } childId
            && (childId != witness.Id || intent.ChildStartedUtcTicks != witness.StartedUtcTicks))
            throw RestartReview();

        // Moves from whatever state the intent holds into "activating" and records this process as
        // the witness.
        restart.Advance(id, intent.State, "activating", witness.Id, witness.StartedUtcTicks);
        // A program-only intent needs no setup or data work here, so it goes straight to
        // activated.
        if (intent.ProgramOnly)
        {
            restart.Advance(id, "activating", "activated");
            return setup.Status();
        }

        CartridgeSetupState activated;
        // If the data task fails with an expected kind, the journal moves to "review" and the
        // exception is rethrown. Any other exception leaves the journal at "activating".
        if (intent.DataTask is { } task)
        {
            try
            {
                ExecuteData(setup, task);
                restart.Advance(id, "activating", "activated");
                activated = setup.Status();
            }
            catch (Exception ex) when (Expected(ex))
            {
                restart.Advance(id, "activating", "review");
                throw;
            }
        }
        else
        {
            // Activation runs before the journal is marked activated. If it throws, the journal
            // stays at "activating".
            activated = setup.ActivateAfterWritersStopped(true);
            restart.Advance(id, "activating", "activated");
        }
        return activated;
    }

    private bool IsThisParent(CartridgeSetupRestartIntent intent)
    {
        var current = process.Current();
        // All four identity fields must match. The path and the hash are compared
        // case-insensitively.
        return intent.ParentId == current.Id
            && intent.ParentStartedUtcTicks == current.StartedUtcTicks
            && intent.Executable.Equals(current.Executable, StringComparison.OrdinalIgnoreCase)
            && intent.ExecutableSha256.Equals(current.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the live download lifecycle if one exists, then downloads.json under the device root,
    /// then an empty list. An empty list makes DownloadsStopped true.
    /// </summary>
    private IReadOnlyList<DownloadJob> SavedDownloads()
        => downloads?.Jobs()
            ?? PackagePaths.Read<DownloadJob[]>(
                Path.Combine(setup.DeviceRoot, "downloads.json")
            ) ?? [];

    // Only these durable states promise that no install/repair promoter can
    // still write a file. "paused" with CreationStarted lets an already-running
    // installer finish; setup refuses until that state reaches clean
    // Paused/Complete/Cancelled.
    private bool DownloadsStopped()
        => SavedDownloads().All(job => job.State switch
        {
            "complete" or "cancelled" => true,
            "paused" => !job.CreationStarted,
            _ => false,
        });

    /// <summary>
    /// Maps each job to a checkpoint. Complete or cancelled becomes completed, paused and queued
    /// keep their names, and any other state becomes running. The flag is set only when both Intent
    /// and State are "paused", and each job's JSON is hashed. Ordinal sorting by id keeps the
    /// order, and so the digest in StopAndLaunchAsync, the same for the same job set.
    /// </summary>
    private IReadOnlyList<CartridgeJobCheckpoint> PackageJobs() => SavedDownloads()
        .Select(job => new CartridgeJobCheckpoint(
            "download",
            job.Id,
            job.State switch
            {
                "complete" or "cancelled" => "completed",
                "paused" => "paused",
                "queued" => "queued",
                _ => "running",
            },
            job.Intent == "paused" && job.State == "paused",
            Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(job)))
        ))
        .OrderBy(job => job.Id, StringComparer.Ordinal)
        .ToArray();

    private CartridgeReply Ready(CartridgeSetupRestartIntent intent)
    {
        var state = setup.Status();
        var all = setup.ProfilesFor(state);
        // Returns the first page of profiles, limited by ProfilePageSize, with the total count and
        // offset 0.
        return new(
            true,
            "setup_restart_ready",
            "Valgene er gemt. Genstarten er klargjort.",
            ConfirmationId: intent.Id,
            Setup: new(state, [.. all.Take(CartridgeSetupBackend.ProfilePageSize)], all.Count, 0, setup.SuggestedPlayerRoot)
        );
    }

    private static CartridgeReply JobsRunning() => new(
        false,
        "setup_jobs_running",
        "Sæt downloads på pause, vent på Pauset, og lad en igangværende USB-kopi afslutte, før Cartridge genstartes. Filer og kø bevares."
    );

    private static CartridgeReply Review() => new(
        false,
        "setup_review_required",
        "En tidligere aktivitet eller genstart skal afklares først. Valg, filer og journaler er bevaret."
    );

    /// <summary>
    /// This is an IOException, one of the kinds Expected accepts. The prepare methods therefore
    /// turn it into a review reply, while StopAndLaunchAsync lets it propagate.
    /// </summary>
    private static IOException RestartReview() => new(
        "Opsætningen kunne ikke genstartes sikkert. Valg, filer og journaler er bevaret til gennemgang."
    );

    private static bool Expected(Exception ex) => ex is IOException or InvalidDataException
        or UnauthorizedAccessException or InvalidOperationException or ArgumentException
        or JsonException or Microsoft.Data.Sqlite.SqliteException or System.ComponentModel.Win32Exception;

    public async Task<CartridgeReply> PrepareDataAsync(
        long revision,
        CartridgeDataRestart command,
        string? confirmation,
        CancellationToken ct
    )
    {
        await _gate.WaitAsync(ct);
        try
        {
            command.Validate();
            var state = setup.Status();
            if (state.Revision != revision
                || state.Activation is not ("none" or "active"))
                return Review();
            var existing = Journal.Read();
            // Repeating the same data command, compared with ==, returns the existing prepared
            // intent if this process wrote it.
            if (existing is { State: "prepared" } && existing.DataTask == command && IsThisParent(existing))
                return Ready(existing);
            // A backup needs a chosen active folder; a restore does not.
            if (command.Kind == "backup_capture" && LorroVel.PlayerDataBinding.Location(setup.DeviceRoot) is null)
                return new CartridgeReply(
                    false,
                    "data_setup_required",
                    "Vælg eller gendan først spillerdata."
                );
            // The same writer check as PrepareAsync: downloads must be settled and the data
            // service idle.
            if (!DownloadsStopped() || (data?.Busy ?? false))
                return JobsRunning();
            return await coordinator.ExecuteExitAsync(
                new CartridgeRequest(
                    1, "cartridge.close", null, null, confirmation, null, null, null, null, null, null, null, 1,
                    null, null, null, null, null, false, null, null, null, null, null, null, null, null, null,
                    false, null, null, null, null, null, null, null, null, null, null, null, null, null, 0,
                    null, false
                ),
                _ =>
                {
                    if (sessions.RequiresMigrationReview()) return Task.FromResult(Review());
                    var parent = process.Current();
                    // No package plan is prepared for data restarts; the intent carries the data
                    // command instead.
                    var intent = Journal.PrepareData(
                        revision,
                        command,
                        parent.Id,
                        parent.StartedUtcTicks,
                        parent.Executable,
                        parent.Sha256
                    );
                    return Task.FromResult(Ready(intent));
                },
                ct
            );
        }
        catch (Exception ex) when (Expected(ex))
        {
            return Review();
        }
        finally
        {
            _gate.Release();
        }
    }

    private static void ExecuteData(
        CartridgeSetup setup,
        CartridgeDataRestart command
    )
    {
        command.Validate();
        var backup = new CartridgeBackup(setup.DeviceRoot);
        // A backup capture only prepares the backup and returns; the restore steps below do not
        // run.
        if (command.Kind == "backup_capture")
        {
            backup.PrepareAfterWritersStopped(
                true,
                command.IncludeSharedPlayerData,
                command.OperationId
            );
            return;
        }
        // Prepares the restored runtime only when the current runtime's import id differs from the
        // operation id. A repeated run after that preparation skips straight to activating the
        // restore.
        if (LorroVel.CartridgeRuntimeData.Location(setup.DeviceRoot)?.ImportId
            != command.OperationId)
        {
            backup.PrepareRestoredRuntimeAfterWritersStopped(
                command.OperationId,
                true
            );
        }
        backup.ActivateRestoreAfterWritersStopped(
            command.OperationId,
            command.Destination,
            true,
            command.Resume
        );
    }

    public async Task<CartridgeReply> PrepareProgramUpdateAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // A program update needs the package lifecycle, and it can proceed only when there is
            // no prior intent or the prior one reached "activated".
            if (packages is null) return Review();
            var state = setup.Status();
            var prior = Journal.Read();
            if (state.Activation is not ("none" or "active")
                || prior is not null && prior.State is not "activated")
                return Review();
            if (!DownloadsStopped() || (data?.Busy ?? false))
                return JobsRunning();
            // Unlike the other prepare methods, this close request carries no confirmation.
            return await coordinator.ExecuteExitAsync(
                new CartridgeRequest(
                    1, "cartridge.close", null, null, null, null, null, null, null, null, null, null, 1,
                    null, null, null, null, null, false, null, null, null, null, null, null, null, null, null,
                    false, null, null, null, null, null, null, null, null, null, null, null, null, null, 0,
                    null, false
                ),
                async _ =>
                {
                    if (sessions.RequiresMigrationReview()) return Review();
                    var parent = process.Current();
                    // A null plan means no module changes. The success reply is returned and no
                    // intent is written.
                    var planId = await packages.PrepareUpdateAsync(PackageJobs(), ct);
                    // No module change.
                    if (planId is null)
                        return new CartridgeReply(
                            true,
                            "package_current",
                            "Alle valgte moduler er opdateret."
                        );
                    // Uses the revision read before the shell was closed, since this method takes
                    // no revision from the caller.
                    var intent = Journal.PrepareProgramUpdate(
                        state.Revision,
                        planId,
                        parent.Id,
                        parent.StartedUtcTicks,
                        parent.Executable,
                        parent.Sha256
                    );
                    return Ready(intent);
                },
                ct
            );
        }
        catch (Exception ex) when (Expected(ex))
        {
            return Review();
        }
        finally
        {
            _gate.Release();
        }
    }
}
