/*
 * Switches which verified package combination is active under a root directory, using a state
 * machine that can recover from a crash. Each operation writes a fixed intent header and a
 * replaceable progress file under activations/<id>. current-activation.json points to the
 * operation by id and header hash, and active.json holds the registry that readers resolve. Each
 * advancing step takes the directory lock, reloads and cross-checks the operation, requires an
 * allowed starting state and a matching active.json, then saves progress before and after any
 * registry write. Operations go prepare, quiesce, publish, restart, ready, or follow the mirrored
 * rollback path; ReconcilePublicationAsync finishes an interrupted publish or rollback.
 */
using System.Security.Cryptography;
namespace LorroVel.Packaging;
/// Crash-recoverable package selection and activation manager.
public sealed class PackageRegistry(
    string root,
    PackageCatalogVerifier verifier,
    TimeProvider? timeProvider = null)
{
    /// <summary>
    /// _paths and _store share the same root, and every file path below is built through
    /// _paths.Under.
    /// </summary>
    readonly PackagePaths _paths = new(root);
    /// <summary>
    /// The store gets the same time provider as _time, falling back to the system clock when none
    /// is passed.
    /// </summary>
    readonly PackageStore _store = new(root, verifier, timeProvider ?? TimeProvider.System);
    readonly PackageCatalogVerifier _verifier = verifier;
    readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Invoked with a step label, such as "prepared", "publishing" or "registry_published", right
    /// after that step has been saved and before the method goes on or returns.
    /// </summary>
    internal Action<string>? Boundary { get; set; }
    /// Atomically records a verified combination and a fresh restart checkpoint.
    public async Task<PackageActivationStatus> PrepareAsync(
        PackagePlan plan, PackageCompatibility compatibility, long expectedRevision,
        IReadOnlyList<PackageJobCheckpoint> originalJobs, CancellationToken ct = default)
    {
        using var lease = _paths.Lock();
        var previous = ReadRegistry();
        // Optimistic revision check. With no active.json the caller must pass 0; with a registry
        // at revision 4 the caller must pass 4, and the new desired registry gets 5.
        if ((previous?.Revision ?? 0) != expectedRevision)
            throw new PackageException("package_registry_changed");
        var currentOperation = ReadOperation();
        RequireLineage(previous, currentOperation);
        // A new operation may start only when there is none, or when the current one is ready,
        // rollback_ready or cancelled. Any mid-flight state must be finished first.
        if (currentOperation is { Progress.State: not ("ready" or "rollback_ready" or "cancelled") })
            throw Review();
        ValidateJobs(originalJobs, allowRunning: true);
        originalJobs = Freeze(originalJobs);
        // The plan is selected again from its own catalog and combination id, so the packages used
        // come from that selection and not from the caller's plan object.
        var checkedPlan = PackagePlan.Select(plan.Catalog, plan.Combination.Id, compatibility);
        if (checkedPlan.Packages.Any(p => p.Manifest.Kind == PackageKind.ProtectedHelper))
            throw new PackageException("package_protected_installer_required");
        // Schema changes are refused here: every package must write the current data schema, and
        // the previous registry must already use it.
        if (checkedPlan.Packages.Any(p => p.Manifest.WriteSchema != compatibility.DataSchema) ||
            previous is not null && previous.DataSchema != compatibility.DataSchema)
            throw new PackageException("package_data_migration_required");
        await RequireInstalledAsync(checkedPlan, ct);
        if (previous is not null)
        {
            // Resolving the previous registry checks its stored selection and installed packages
            // again before it is recorded as the rollback target. A package set identical to the
            // active one is rejected.
            var resolved = await ResolveAsync(previous, compatibility, ct);
            RequireRegistryOwner(previous);
            if (SamePackages(resolved.Plan, checkedPlan)) throw new PackageException("package_already_active");
        }
        var selection = PersistSelection(checkedPlan);
        // The "N" format gives 32 lowercase hex digits, the only spelling that ReadOperation and
        // ValidateRegistry accept.
        var id = Guid.NewGuid().ToString("N");
        // The desired registry uses format 1, revision expectedRevision + 1, this operation's id
        // and the persisted selection hash.
        var desired = new PackageActiveRegistry(1, checked(expectedRevision + 1), id, selection, compatibility.DataSchema);
        var header = new PackageActivationHeader(1, id, previous, desired, compatibility);
        var directory = _paths.Under("activations", id);
        _paths.Create(directory);
        var headerBytes = PackageJson.Write(header);
        // This hash of the exact intent bytes is stored in both progress and pointer, which binds
        // them to this header.
        var hash = Hash(headerBytes);
        // intent.json is written once; later steps only replace progress.json.
        PackagePaths.WriteNew(_paths.Under("activations", id, "intent.json"), headerBytes);
        var progress = new PackageActivationProgress(1, hash, "prepared", null,
            Freeze(originalJobs), []);
        // Progress is saved before the pointer is switched. Until the replacement, ReadOperation
        // still follows the older operation, so a crash here leaves only an activation directory
        // that nothing points to.
        SaveProgress(id, progress);
        PackagePaths.Replace(_paths.Under("current-activation.json"),
            PackageJson.Write(new PackageActivationPointer(1, id, hash)));
        Boundary?.Invoke("prepared");
        return Status(header, progress);
    }
    /// Returns the current durable operation without resolving or mutating files.
    public PackageActivationStatus? Status()
    {
        // A missing root is reported as no operation, without taking the lock.
        if (!Directory.Exists(_paths.Root)) return null;
        using var lease = _paths.Lock();
        var operation = ReadOperation();
        return operation is null ? null : Status(operation.Value.Header, operation.Value.Progress);
    }
    /// <summary>
    /// Runs the same checks as AcquireActiveAsync, but the read lock is released before the
    /// selection is returned.
    /// </summary>
    public async Task<PackageActiveSelection?> ActiveAsync(
        PackageCompatibility compatibility, CancellationToken ct = default)
    {
        using var lease = await AcquireActiveAsync(compatibility, ct);
        return lease?.Selection;
    }
    /// Resolves and verifies the active selection and returns it together with its read lock.
    public async Task<PackageActiveLease?> AcquireActiveAsync(
        PackageCompatibility compatibility, CancellationToken ct = default)
    {
        if (!Directory.Exists(_paths.Root)) return null;
        // On success the lease passes to the caller, who must dispose it. On every other path it
        // is disposed here.
        var lease = await _paths.LockForReadAsync(ct).ConfigureAwait(false);
        try
        {
            var registry = ReadRegistry();
            var current = ReadOperation();
            // Rejects a registry that does not fit the current state, for example active.json
            // already showing the desired registry while the operation is only quiesced.
            RequireLineage(registry, current);
            if (registry is null)
            {
                lease.Dispose();
                return null;
            }
            var selection = await ResolveAsync(registry, compatibility, ct);
            // The owner is the operation named by the registry's OperationId, which may be older
            // than the current operation.
            var owner = RequireRegistryOwner(registry);
            if (owner.Progress.State is "ready" or "rollback_ready")
                ValidateReadiness(selection.Plan, owner.Progress.Readiness);
            // The null-forgiving access holds here: RequireLineage has already thrown for a
            // registry with no current operation.
            var state = current!.Value.Progress.State;
            // In prepared or cancelled, active.json still belongs to an older operation, so that
            // owner's state is reported instead.
            if (state is "prepared" or "cancelled") state = owner.Progress.State;
            return new PackageActiveLease(
                selection with
                {
                    Readiness = Freeze(owner.Progress.Readiness),
                    ActivationState = state
                }, lease);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Only a prepared operation can start quiescing or be cancelled; Advance offers cancellation
    /// from no other state.
    /// </summary>
    public PackageActivationStatus BeginQuiesce(string id) =>
        Advance(id, ["prepared"], "quiescing");

    public PackageActivationStatus CancelBeforeEffects(string id) =>
        Advance(id, ["prepared"], "cancelled");

    public PackageActivationStatus ConfirmQuiescence(string id, PackageQuiescence witness)
    {
        using var lease = _paths.Lock();
        var operation = RequireOperation(id, ["quiescing"]);
        // fresh: true requires the witness to have been observed within 30 seconds of now, with
        // the schema of the desired registry.
        ValidateQuiescence(witness, operation.Header.Desired.DataSchema, fresh: true);
        witness = Freeze(witness);
        // The stopped jobs must be the same inventory that was recorded at prepare time.
        RequireJobTransition(operation.Progress.OriginalJobs, witness.Jobs);
        var progress = operation.Progress with { State = "quiesced", Quiescence = Freeze(witness) };
        SaveProgress(id, progress);
        Boundary?.Invoke("quiesced");
        return Status(operation.Header, progress);
    }
    public async Task<PackageActivationStatus> PublishAsync(
        string id, PackageQuiescence current, CancellationToken ct = default)
    {
        using var lease = _paths.Lock();
        var operation = RequireOperation(id, ["quiesced"]);
        // The new witness must match the recorded one on data hash and job list, and ResolveAsync
        // then checks the desired selection again.
        RequireCurrentQuiescence(operation, current); current = Freeze(current);
        await ResolveAsync(operation.Header.Desired, operation.Header.Compatibility, ct);
        // Checked a second time after the await, so the 30-second freshness window is measured
        // just before publishing and not before verification.
        RequireCurrentQuiescence(operation, current);
        RequireRegistry(operation.Header.Previous);
        // publishing is saved before active.json is replaced. A crash between the two leaves a
        // state that RequireLineage accepts with either registry and that
        // ReconcilePublicationAsync can finish.
        var progress = operation.Progress with { State = "publishing" };
        SaveProgress(id, progress);
        Boundary?.Invoke("publishing");
        WriteRegistry(operation.Header.Previous, operation.Header.Desired);
        Boundary?.Invoke("registry_published");
        progress = progress with { State = "published" };
        SaveProgress(id, progress);
        return Status(operation.Header, progress);
    }
    public async Task<PackageActivationStatus> ReconcilePublicationAsync(
        string id, CancellationToken ct = default)
    {
        using var lease = _paths.Lock();
        var operation = RequireOperation(id, ["publishing", "rolling_back"]);
        // Finishes a publish or rollback cut off between its two progress saves. The target is
        // resolved first, so a selection that fails to resolve stops the call before anything is
        // written.
        var rollback = operation.Progress.State == "rolling_back";
        var registry = rollback ? RollbackRegistry(operation.Header)
            : operation.Header.Desired;
        await ResolveAsync(registry, operation.Header.Compatibility, ct);
        var source = rollback ? operation.Header.Desired : operation.Header.Previous;
        // source is what active.json held before the write. If it is still there the write is
        // redone; otherwise RequireRegistry demands that the target is already present.
        if (ReadRegistry() == source) WriteRegistry(source, registry);
        RequireRegistry(registry);
        var progress = operation.Progress with { State = rollback ? "rolled_back" : "published" };
        SaveProgress(id, progress);
        return Status(operation.Header, progress);
    }
    public PackageActivationStatus BeginRestart(string id)
    {
        using var lease = _paths.Lock();
        var operation = RequireOperation(id, ["published", "rolled_back"]);
        var rollback = operation.Progress.State == "rolled_back";
        // Restart begins only while active.json holds the registry this operation published or
        // rolled back to.
        RequireRegistry(rollback ? RollbackRegistry(operation.Header)
            : operation.Header.Desired);
        var progress = operation.Progress with { State = rollback ? "rollback_restarting" : "restarting" };
        SaveProgress(id, progress); Boundary?.Invoke(progress.State);
        return Status(operation.Header, progress);
    }
    public async Task<PackageActivationStatus> AcknowledgeReadyAsync(
        string id, bool parentExited, bool writersStopped, long expectedRevision,
        IReadOnlyList<PackageRuntimeReadiness> readiness, CancellationToken ct = default)
    {
        using var lease = _paths.Lock();
        var operation = RequireOperation(id, ["restarting", "rollback_restarting"]);
        // Both flags must be true; either one false stops the step with the review error.
        if (!parentExited || !writersStopped) throw Review();
        var rollback = operation.Progress.State == "rollback_restarting";
        var registry = rollback ? RollbackRegistry(operation.Header)
            : operation.Header.Desired;
        // The caller names the revision being acknowledged: the desired revision for a forward
        // restart, desired + 1 for a rollback.
        if (expectedRevision != registry.Revision) throw Review();
        // At most five entries. Because ValidateReadiness requires one entry per base or module
        // package, only plans with five or fewer of those can reach a ready state.
        if (readiness is null || readiness.Count > 5) throw new PackageException("package_readiness_invalid");
        readiness = Freeze(readiness);
        RequireRegistry(registry);
        var selection = await ResolveAsync(registry, operation.Header.Compatibility, ct);
        ValidateReadiness(selection.Plan, readiness);
        var progress = operation.Progress with
        {
            State = rollback ? "rollback_ready" : "ready",
            Readiness = Freeze(readiness)
        };
        SaveProgress(id, progress); Boundary?.Invoke(progress.State);
        return Status(operation.Header, progress);
    }
    public PackageActivationStatus BeginRollbackQuiesce(
        string id, IReadOnlyList<PackageJobCheckpoint> originalJobs)
    {
        using var lease = _paths.Lock();
        // Rollback may start from published, restarting or ready while active.json still holds the
        // desired registry. An operation with no previous registry cannot roll back.
        var operation = RequireOperation(id, ["published", "restarting", "ready"]);
        if (operation.Header.Previous is null) throw new PackageException("package_previous_selection_missing");
        RequireRegistry(operation.Header.Desired);
        ValidateJobs(originalJobs, allowRunning: true);
        // Clears quiescence and readiness and replaces the job inventory, in line with
        // ReadOperation's rules that rollback_quiescing has no witness and non-ready states have
        // no readiness.
        var progress = operation.Progress with
        {
            State = "rollback_quiescing",
            Quiescence = null,
            OriginalJobs = Freeze(originalJobs),
            Readiness = []
        };
        SaveProgress(id, progress); Boundary?.Invoke(progress.State);
        return Status(operation.Header, progress);
    }
    public async Task<PackageActivationStatus> ConfirmRollbackQuiescenceAsync(
        string id, PackageQuiescence witness, CancellationToken ct = default)
    {
        using var lease = _paths.Lock();
        var operation = RequireOperation(id, ["rollback_quiescing"]);
        // The witness is checked against the desired schema, which PrepareAsync made equal to the
        // previous registry's schema.
        ValidateQuiescence(witness, operation.Header.Desired.DataSchema, fresh: true);
        witness = Freeze(witness);
        RequireJobTransition(operation.Progress.OriginalJobs, witness.Jobs);
        var previous = RollbackRegistry(operation.Header);
        // The rollback target is resolved before quiescence is recorded, so a previous selection
        // that no longer verifies fails before any registry write.
        await ResolveAsync(previous, operation.Header.Compatibility with { DataSchema = witness.DataSchema }, ct);
        var progress = operation.Progress with { State = "rollback_quiesced", Quiescence = Freeze(witness) };
        SaveProgress(id, progress);
        return Status(operation.Header, progress);
    }
    /// <summary>
    /// Mirrors PublishAsync with the two registries swapped. A crash between the rolling_back and
    /// rolled_back saves is finished by ReconcilePublicationAsync.
    /// </summary>
    public async Task<PackageActivationStatus> PublishRollbackAsync(
        string id, PackageQuiescence current, CancellationToken ct = default)
    {
        using var lease = _paths.Lock();
        var operation = RequireOperation(id, ["rollback_quiesced"]);
        RequireCurrentQuiescence(operation, current);
        current = Freeze(current);
        var previous = RollbackRegistry(operation.Header);
        await ResolveAsync(previous, operation.Header.Compatibility, ct);
        RequireRegistry(operation.Header.Desired);
        RequireCurrentQuiescence(operation, current);
        var progress = operation.Progress with { State = "rolling_back" };
        SaveProgress(id, progress); Boundary?.Invoke(progress.State);
        WriteRegistry(operation.Header.Desired, previous);
        Boundary?.Invoke("registry_rolled_back");
        progress = progress with { State = "rolled_back" };
        SaveProgress(id, progress);
        return Status(operation.Header, progress);
    }
    /// <summary>
    /// Shared body for transitions that need no checks beyond the starting state.
    /// </summary>
    PackageActivationStatus Advance(string id, string[] from, string state)
    {
        using var lease = _paths.Lock();
        var operation = RequireOperation(id, from);
        var progress = operation.Progress with { State = state };
        SaveProgress(id, progress); Boundary?.Invoke(state);
        return Status(operation.Header, progress);
    }
    /// <summary>
    /// The previous registry is republished with a newer revision and this operation's id, so
    /// revisions keep rising. Example: previous 4, desired 5, rollback 6 carrying the previous
    /// selection.
    /// </summary>
    static PackageActiveRegistry RollbackRegistry(PackageActivationHeader header) =>
        (header.Previous ?? throw new PackageException("package_previous_selection_missing")) with
        {
            Revision = checked(header.Desired.Revision + 1),
            OperationId = header.Id
        };
    void RequireCurrentQuiescence(
        (PackageActivationHeader Header, PackageActivationProgress Progress) operation,
        PackageQuiescence current)
    {
        ValidateQuiescence(current, operation.Header.Desired.DataSchema, fresh: true);
        var recorded = operation.Progress.Quiescence;
        // Only the data hash and the job list are compared, not ObservedUtc. Jobs are sorted
        // ordinally by Kind then Id and then serialized, so a reordered but otherwise equal list
        // matches.
        if (recorded is null || recorded.DataSha256 != current.DataSha256 ||
            !PackageJson.Write(recorded.Jobs.OrderBy(j => j.Kind, StringComparer.Ordinal)
                .ThenBy(j => j.Id, StringComparer.Ordinal).ToArray()).AsSpan().SequenceEqual(
                PackageJson.Write(current.Jobs.OrderBy(j => j.Kind, StringComparer.Ordinal)
                    .ThenBy(j => j.Id, StringComparer.Ordinal).ToArray())))
            throw new PackageException("package_quiescence_changed");
    }
    void ValidateQuiescence(PackageQuiescence witness, int dataSchema, bool fresh)
    {
        // ObservedUtc must carry a zero offset. Duration() makes the age absolute, so a timestamp
        // more than 30 seconds in the future fails just as an old one does. fresh is false only
        // when a stored witness is reloaded.
        if (witness is null || !witness.WritersStopped || witness.DataSchema != dataSchema ||
            witness.Jobs is null || witness.Jobs.Count > 5000 ||
            witness.ObservedUtc.Offset != TimeSpan.Zero ||
            fresh && (_time.GetUtcNow() - witness.ObservedUtc).Duration() > TimeSpan.FromSeconds(30))
            throw Review();
        PackageRules.Hash(witness.DataSha256);
        // allowRunning: false means a stopped witness may not contain running jobs, unlike the
        // inventory taken before quiescence.
        ValidateJobs(witness.Jobs, allowRunning: false);
    }
    static void ValidateJobs(IReadOnlyList<PackageJobCheckpoint>? jobs, bool allowRunning)
    {
        // Limits: at most 5000 jobs, four kinds and a fixed set of states, with running allowed
        // only when allowRunning is true.
        if (jobs is null || jobs.Count > 5000) throw Review();
        var identities = new HashSet<(string Kind, string Id)>();
        foreach (var job in jobs)
        {
            // A manually paused job must be in the paused state. (Kind, Id) pairs must be unique,
            // which the dictionary in RequireJobTransition relies on.
            if (job is null || job.Kind is not ("download" or "backup" or "sync" or "session") ||
                job.State is not ("queued" or "paused" or "waiting" or "review" or "completed") &&
                    !(allowRunning && job.State == "running") ||
                job.ManuallyPaused && job.State != "paused" ||
                !identities.Add((job.Kind, job.Id))) throw Review();
            PackageRules.Name(job.Id); PackageRules.Hash(job.ContentSha256);
        }
    }
    static void RequireJobTransition(
        IReadOnlyList<PackageJobCheckpoint> original, IReadOnlyList<PackageJobCheckpoint> stopped)
    {
        // Equal counts plus a successful lookup for each stopped job, with identities unique from
        // ValidateJobs, mean both lists hold exactly the same jobs.
        if (original.Count != stopped.Count)
            throw new PackageException("package_job_inventory_changed");
        var previous = original.ToDictionary(j => (j.Kind, j.Id));
        foreach (var job in stopped)
        {
            // ManuallyPaused may never change. Jobs that were manually paused, completed or in
            // review must keep their state and content hash; other jobs may change, for example a
            // running download may become paused with new content.
            if (!previous.TryGetValue((job.Kind, job.Id), out var before) ||
                before.ManuallyPaused != job.ManuallyPaused ||
                (before.ManuallyPaused || before.State is "completed" or "review") &&
                (before.State != job.State || before.ContentSha256 != job.ContentSha256))
                throw new PackageException("package_job_inventory_changed");
        }
    }
    static void ValidateReadiness(
        PackagePlan plan, IReadOnlyList<PackageRuntimeReadiness>? readiness)
    {
        // Only base and module packages report readiness.
        var expected = plan.Packages.Where(p => p.Manifest.Kind is PackageKind.Base or
            PackageKind.Module)
            .Select(p => p.Manifest).ToArray();
        // There must be one entry per expected package: each matches some expected id and version,
        // ids are distinct, and cartridge.base is ready; other entries may be setup or
        // unavailable. A base plus two modules needs exactly three entries.
        if (readiness is null || readiness.Count != expected.Length ||
            readiness.Any(r => r is null || r.State is not ("ready" or "setup" or "unavailable") ||
                !expected.Any(p => p.Id == r.Id && p.Version == r.Version)) ||
            readiness.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != readiness.Count ||
            !readiness.Any(r => r.Id == "cartridge.base" && r.State == "ready"))
            throw new PackageException("package_readiness_invalid");
    }
    async Task<IReadOnlyList<InstalledPackage>> RequireInstalledAsync(
        PackagePlan plan, CancellationToken ct)
    {
        // Packages are inspected in plan order, and the first one missing fails the whole call.
        var result = new List<InstalledPackage>();
        foreach (var package in plan.Packages)
            result.Add(await _store.InspectAsync(package, ct) ??
                throw new PackageException("package_not_installed"));
        return Array.AsReadOnly(result.ToArray());
    }
    string PersistSelection(PackagePlan plan)
    {
        // Selections are content-addressed: the directory name is the hash of selection.json,
        // which embeds the hash of the signed catalog bytes.
        var catalogSha = Hash(plan.Catalog.SignedBytes.Span);
        var bytes = PackageJson.Write(new PackageSelection(1, plan.Combination.Id, catalogSha));
        var selectionSha = Hash(bytes);
        var directory = _paths.Under("selections", selectionSha);
        if (!Directory.Exists(directory))
            _paths.Create(directory);
        var catalogPath = _paths.Under("selections", selectionSha, "catalog.signed.json");
        var selectionPath = _paths.Under("selections", selectionSha, "selection.json");
        // Files missing after a crash are written again; existing ones are checked below.
        if (!File.Exists(catalogPath)) PackagePaths.WriteNew(catalogPath, plan.Catalog.SignedBytes.Span);
        if (!File.Exists(selectionPath)) PackagePaths.WriteNew(selectionPath, bytes);
        // Files already present from an earlier run are compared, the selection byte for byte and
        // the catalog by hash. Any mismatch stops with the review error and nothing is
        // overwritten.
        var storedSelection = PackagePaths.ReadMetadata(selectionPath);
        var storedCatalog = PackagePaths.ReadMetadata(catalogPath);
        if (!storedSelection.AsSpan().SequenceEqual(bytes) || Hash(storedCatalog) != catalogSha)
            throw Review();
        return selectionSha;
    }
    async Task<PackageActiveSelection> ResolveAsync(
        PackageActiveRegistry registry, PackageCompatibility compatibility,
        CancellationToken ct)
    {
        // Order of checks: registry fields, schema, selection.json hash against the directory
        // name, selection format, catalog hash from the selection, catalog verification through
        // the verifier, then plan selection and installed packages.
        ValidateRegistry(registry);
        if (registry.DataSchema != compatibility.DataSchema)
            throw new PackageException("package_data_schema_changed");
        var selectionBytes = PackagePaths.ReadMetadata(
            _paths.Under("selections", registry.SelectionSha256, "selection.json"));
        if (Hash(selectionBytes) != registry.SelectionSha256) throw Review();
        var selection = PackageJson.Read<PackageSelection>(selectionBytes);
        if (selection.FormatVersion != 1) throw Review();
        PackageRules.Hash(selection.CatalogSha256);
        var catalogBytes = PackagePaths.ReadMetadata(
            _paths.Under("selections", registry.SelectionSha256, "catalog.signed.json"));
        if (Hash(catalogBytes) != selection.CatalogSha256) throw Review();
        var plan = PackagePlan.Select(_verifier.VerifyInstalled(catalogBytes),
            selection.CombinationId, compatibility);
        // Readiness is empty and the state is "unverified"; callers that report state fill these
        // in.
        return new PackageActiveSelection(registry, plan,
            await RequireInstalledAsync(plan, ct), [], "unverified");
    }
    PackageActiveRegistry? ReadRegistry()
    {
        var path = _paths.Under("active.json");
        // No active.json means no combination has been published.
        if (!File.Exists(path)) return null;
        var registry = PackageJson.Read<PackageActiveRegistry>(
            PackagePaths.ReadMetadata(path, 16 * 1024));
        ValidateRegistry(registry);
        return registry;
    }
    static void ValidateRegistry(PackageActiveRegistry registry)
    {
        // Revision stays at or below long.MaxValue - 4, leaving room for the checked +1 increments
        // used for desired and rollback revisions. OperationId must be "N" format and lowercase,
        // because TryParseExact also accepts uppercase and ids are compared as plain strings.
        if (registry.FormatVersion != 1 || registry.Revision is < 1 or > long.MaxValue - 4 ||
            registry.DataSchema < 1 || !Guid.TryParseExact(registry.OperationId, "N", out _) ||
            registry.OperationId != registry.OperationId.ToLowerInvariant())
            throw Review();
        PackageRules.Hash(registry.SelectionSha256);
    }
    void RequireRegistry(PackageActiveRegistry? expected)
    {
        // Registries are compared by value, and null matches only a missing active.json.
        if (ReadRegistry() != expected) throw new PackageException("package_registry_changed");
    }
    void WriteRegistry(PackageActiveRegistry? before, PackageActiveRegistry after)
    {
        // Compare, then replace, under the caller's lock, so active.json moves only from the
        // expected registry.
        RequireRegistry(before);
        PackagePaths.Replace(_paths.Under("active.json"), PackageJson.Write(after));
    }
    (PackageActivationHeader Header, PackageActivationProgress Progress)RequireRegistryOwner(
        PackageActiveRegistry registry)
    {
        var owner = ReadOperation(registry.OperationId);
        // The registry must be the desired registry of the operation it names, or that operation's
        // rollback registry; otherwise the review error is raised.
        if (owner.Header.Desired != registry &&
            (owner.Header.Previous is null || RollbackRegistry(owner.Header) != registry)) throw Review();
        return owner;
    }
    /// Accepts only crash points inside the recorded activation state machine.
    static void RequireLineage(
        PackageActiveRegistry? registry,
        (PackageActivationHeader Header, PackageActivationProgress Progress)? current)
    {
        if (current is null)
        {
            // No operation is valid only together with no registry.
            if (registry is not null) throw Review();
            return;
        }
        var operation = current.Value;
        var header = operation.Header;
        var state = operation.Progress.State;
        // Registry allowed in each state: the previous one before publishing, either one while
        // publishing, the desired one after publishing, desired or rollback while rolling_back,
        // and the rollback registry afterwards. Unknown states fail.
        var owned = state switch
        {
            "prepared" or "quiesced" or "quiescing" or "cancelled" =>
                registry == header.Previous,
            "publishing" => registry == header.Previous || registry == header.Desired,
            "published" or "restarting" or "ready"
                or "rollback_quiescing" or "rollback_quiesced" => registry == header.Desired,
            "rolling_back" => registry == header.Desired || registry == RollbackRegistry(header),
            "rolled_back" or "rollback_restarting" or "rollback_ready" =>
                registry == RollbackRegistry(header),
            _ => false
        };
        // publishing with no registry at all is rejected even when Previous is null, so readers of
        // a first activation cut off mid-publish get the review error until
        // ReconcilePublicationAsync runs.
        if (!owned || registry is null && state == "publishing") throw Review();
    }
    (PackageActivationHeader Header, PackageActivationProgress Progress)?
        ReadOperation()
    {
        var path = _paths.Under("current-activation.json");
        if (!File.Exists(path)) return null;
        var pointer = PackageJson.Read<PackageActivationPointer>(
            PackagePaths.ReadMetadata(path, 16 * 1024));
        if (pointer.FormatVersion != 1) throw Review();
        PackageRules.Hash(pointer.HeaderSha256);
        var operation = ReadOperation(pointer.Id);
        // The pointer's header hash must equal the one saved in that operation's progress, which
        // ReadOperation(id) has already tied to the intent bytes.
        if (operation.Progress.HeaderSha256 != pointer.HeaderSha256) throw Review();
        return operation;
    }
    (PackageActivationHeader Header, PackageActivationProgress Progress)
        ReadOperation(string id)
    {
        // Same id spelling rule as ValidateRegistry, checked before the id is used as a directory
        // name.
        if (!Guid.TryParseExact(id, "N", out _) || id != id.ToLowerInvariant()) throw Review();
        var headerBytes = PackagePaths.ReadMetadata(
            _paths.Under("activations", id, "intent.json"), 16 * 1024);
        var header = PackageJson.Read<PackageActivationHeader>(headerBytes);
        var progress = PackageJson.Read<PackageActivationProgress>(
            PackagePaths.ReadMetadata(_paths.Under("activations", id, "progress.json")));
        ValidateRegistry(header.Desired); if (header.Previous is not null) ValidateRegistry(header.Previous);
        // Cross-checks header and progress: ids agree, the progress hash matches the intent bytes,
        // the desired revision is previous + 1 (or 1), the schema matches compatibility, the state
        // is known, and readiness holds at most five entries, only in ready states.
        if (header.FormatVersion != 1 || header.Id != id || header.Desired.OperationId != id ||
            progress.FormatVersion != 1 || progress.HeaderSha256 != Hash(headerBytes) ||
            header.Desired.Revision != checked((header.Previous?.Revision ?? 0) + 1) ||
            header.Compatibility is null || header.Desired.DataSchema != header.Compatibility.DataSchema ||
            progress.State is not ("prepared" or "quiesced" or "quiescing" or "published" or
                "cancelled" or "publishing" or "restarting" or "ready" or "rollback_quiescing" or
                "rollback_quiesced" or "rolling_back" or "rolled_back" or "rollback_restarting" or
                "rollback_ready") || progress.Readiness is null || progress.Readiness.Count > 5 ||
            progress.State is not ("ready" or "rollback_ready") && progress.Readiness.Count != 0 ||
            progress.Readiness.Any(r => r is null || r.State is not ("ready" or "setup" or "unavailable")))
            throw Review();
        foreach (var r in progress.Readiness)
        {
            PackageIds.Kind(r.Id); PackageRules.Version(r.Version);
        }
        ValidateJobs(progress.OriginalJobs, allowRunning: true);
        // Parsed as (state is one of four) != (Quiescence is null), so a witness must be absent
        // exactly in prepared, quiescing, cancelled and rollback_quiescing, and present in every
        // other state.
        if (progress.State is "prepared" or "quiescing" or "cancelled" or "rollback_quiescing" !=
            (progress.Quiescence is null)) throw Review();
        if (progress.Quiescence is not null)
        {
            // fresh: false because a stored witness is older than 30 seconds by the time it is
            // read again. The job transition is checked again against the original inventory.
            ValidateQuiescence(progress.Quiescence, header.Desired.DataSchema, fresh: false);
            RequireJobTransition(progress.OriginalJobs, progress.Quiescence.Jobs);
        }
        return (header, progress);
    }
    (PackageActivationHeader Header, PackageActivationProgress Progress)
        RequireOperation(string id, string[] states)
    {
        // Every step requires the operation to be the one the pointer names and to be in one of
        // the listed states.
        var current = ReadOperation() ?? throw Review();
        if (current.Header.Id != id || !states.Contains(current.Progress.State, StringComparer.Ordinal))
            throw Review();
        return current;
    }
    /// <summary>
    /// Under activations/&lt;id&gt;, progress.json is the only file replaced after preparation.
    /// </summary>
    void SaveProgress(string id, PackageActivationProgress progress) =>
        PackagePaths.Replace(_paths.Under("activations", id, "progress.json"), PackageJson.Write(progress));
    /// <summary>
    /// The returned lists are fresh read-only copies of the stored progress.
    /// </summary>
    static PackageActivationStatus Status(
        PackageActivationHeader header, PackageActivationProgress progress) => new(
        header.Id, progress.State, header.Previous, header.Desired,
        Freeze(progress.OriginalJobs), progress.Quiescence is null ? null :
            Freeze(progress.Quiescence), Freeze(progress.Readiness));
    static IReadOnlyList<T> Freeze<T>(IReadOnlyList<T> values) => Array.AsReadOnly(values.ToArray());
    static PackageQuiescence Freeze(PackageQuiescence value) => value with
    {
        Jobs = Freeze(value.Jobs)
    };
    /// <summary>
    /// Order-insensitive: equal counts, and each left package has a right package with the same id
    /// and a byte-identical serialized manifest.
    /// </summary>
    static bool SamePackages(PackagePlan left, PackagePlan right) =>
        left.Packages.Count == right.Packages.Count &&
        left.Packages.All(p => right.Packages.Any(other =>
            p.Manifest.Id == other.Manifest.Id && PackageJson.Write(p.Manifest).SequenceEqual(
                PackageJson.Write(other.Manifest))));
    /// <summary>
    /// Lowercase hex, so hashes compare equal to stored hashes and directory names by plain string
    /// comparison.
    /// </summary>
    static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// One shared error code for every state or input the activation flow does not accept.
    /// </summary>
    static PackageException Review() => new("package_activation_review");
}
