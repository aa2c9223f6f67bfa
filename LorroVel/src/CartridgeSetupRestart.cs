/*
 * Keeps a durable, lock-guarded record of one setup restart at a time under the device root: each
 * intent lives in its own id folder, and active.json points to the current id. Every public
 * operation takes the lease, reads the current intent through that pointer, checks it against the
 * setup status, and writes a new state, so the old and new worker processes see the same step. The
 * Prepare methods save the intent as "planned", then publish the pointer, then save it as
 * "prepared". Advance then walks the allowed state transitions, and CheckCandidate or
 * CheckActivation let a launched child confirm it matches the recorded program. Inconsistent or
 * malformed records throw the review IOException instead of changing state.
 */
namespace LorroVel;

/// <summary>Durable one-shot coordination between old/new setup worker processes.</summary>
public sealed partial class CartridgeSetupRestart
{
    /// <summary>
    /// Pointer stored in active.json; ReadLocked rejects it unless FormatVersion is 1 and Id is a
    /// 32-digit "N" Guid.
    /// </summary>
    private sealed record Active(int FormatVersion, string Id);
    private readonly CartridgeSetup _setup;
    public CartridgeSetupRestart(CartridgeSetup setup) => _setup = setup;

    private string Root => Path.Combine(_setup.DeviceRoot, "setup-restart");
    private string ActivePath => Path.Combine(Root, "active.json");
    private string IntentPath(string id) => Path.Combine(Root, id, "intent.json");
    /// <summary>Checks the durable current intent without changing state.</summary>
    public CartridgeSetupRestartIntent? Read()
    {
        // Returns null before taking the lease, which is opened on this folder.
        if (!Directory.Exists(Root)) return null;
        using var _ = Lock();
        return ReadLocked();
    }

    /// <summary>
    /// Callers must already hold Lock. It returns null only when no pointer exists, and the
    /// intent's own Id must equal the pointer's Id, so an intent stored under another id's folder
    /// is rejected.
    /// </summary>
    private CartridgeSetupRestartIntent? ReadLocked()
    {
        if (!File.Exists(ActivePath)) return null;
        var active = PlayerDataFormat.Deserialize<Active>(CartridgeSetup.Read(ActivePath, 65536));
        if (active.FormatVersion != 1 || !Guid.TryParseExact(active.Id, "N", out _)) throw Review();
        var intent = PlayerDataFormat.Deserialize<CartridgeSetupRestartIntent>(CartridgeSetup.Read(IntentPath(active.Id), 65536));
        Validate(intent);
        if (intent.Id != active.Id) throw Review();
        return intent;
    }
    private static IOException Review() => new("En tidligere opsætningsgenstart kræver gennemgang. Alle valg og filer er bevaret.");
    private static void Validate(CartridgeSetupRestartIntent intent)
    {
        // ChildId and ChildStartedUtcTicks must both be null or both be positive, so ChildId 42
        // with null ticks fails. SetupRevision must be at least 1 for a plain restart (no
        // DataTask, not ProgramOnly); otherwise 0 is allowed.
        bool invalid = intent.FormatVersion != 1 || !Guid.TryParseExact(intent.Id, "N", out _)
            || !Guid.TryParseExact(intent.DeviceId, "N", out _)
            || intent.SetupRevision < (intent.DataTask is null && !intent.ProgramOnly ? 1 : 0)
            || intent.ParentId < 1 || intent.ParentStartedUtcTicks < 1 || !Path.IsPathFullyQualified(intent.Executable)
            || intent.ExecutableSha256 is not { Length: 64 } || intent.ExecutableSha256.All(Uri.IsHexDigit) is not true
            || intent.State is not ("planned" or "started" or "prepared" or "stopping" or "ready" or "launching" or "activated" or "activating" or "review")
            || intent.ChildId is < 1 || intent.ChildStartedUtcTicks is < 1 || intent.ChildId.HasValue != intent.ChildStartedUtcTicks.HasValue;
        if (invalid) throw Review(); 
        CartridgeFolderValidation.Normalize(intent.Executable);
        intent.DataTask?.Validate();
        // A program-only intent needs an activation id and must carry no data task.
        if (intent.ProgramOnly && (intent.PackageActivationId is null || intent.DataTask is not null)) 
            throw Review();
        if (intent.PackageActivationId is not null && !Guid.TryParseExact(intent.PackageActivationId, "N", out _)) 
                throw Review();
    }
    /// <summary>
    /// Validates before writing, so an invalid intent never reaches disk.
    /// </summary>
    private void Save(CartridgeSetupRestartIntent intent)
    {
        Validate(intent);
        CartridgeSetup.Durable(IntentPath(intent.Id), intent, File.Exists(IntentPath(intent.Id)), 65536);
    }
    /// <summary>
    /// Requires the status to be at exactly this revision with no pending step and activation
    /// "none", and any earlier intent to have reached "activated".
    /// </summary>
    public CartridgeSetupRestartIntent Prepare(long revision, int parent, long startedTicks, string executable, string hash, string? packageActivationId = null)
    {
        using var _ = Lock();
        var state = _setup.Status();
        if (state.Revision != revision || state.NextStep is not null || state.Activation != "none") throw Review();
        if (ReadLocked() is { State: not "activated" }) throw Review();
        var intent = new CartridgeSetupRestartIntent(1, Guid.NewGuid().ToString("N"), state.DeviceId, checked(revision + 1), 
            "planned", parent, startedTicks, Path.GetFullPath(executable), hash, null, null, null, packageActivationId);
        // The intent is written before the pointer, so the pointer never names an intent file that
        // does not exist yet.
        Save(intent); CartridgeSetup.Durable(ActivePath, new Active(1, intent.Id), File.Exists(ActivePath), 65536);
        // If this throws, the pointer still names the "planned" intent. Later Prepare calls reject
        // that intent because it is not "activated".
        if (_setup.RequestActivation(revision).Revision != intent.SetupRevision) throw Review();
        intent = intent with { State = "prepared" }; Save(intent); return intent;
    }
    public CartridgeSetupRestartIntent Advance(string id, string from, string to, int? child = null, long? childTicks = null)
    {
        using var _ = Lock();
        var intent = ReadLocked() ?? throw Review();
        // Allowed moves are prepared→stopping→ready→launching, launching→started or activating,
        // started→activating→activated, and any of prepared through activating→review. No move
        // leaves "planned", "activated" or "review", and Advance(id, "ready", "started") throws.
        if (intent.Id != id || intent.State != from || !((from, to) is ("prepared", "stopping") or ("stopping", "ready") or ("ready", "launching") or ("launching", "started" or "activating") or ("started", "activating") or ("activating", "activated") or ("prepared" or "stopping" or "ready" or "launching" or "started" or "activating", "review"))) throw Review();
        // Null child arguments keep the values already recorded, so the child identity recorded at
        // an earlier step survives later transitions.
        var next = intent with { State = to, ChildId = child ?? intent.ChildId, ChildStartedUtcTicks = childTicks ?? intent.ChildStartedUtcTicks };
        Save(next); return next;
    }
    public void CheckActivation(string id, string executable, string hash, bool parentExited, bool writersStopped)
    {
        CheckCandidate(id, executable, hash);
        // The process checks run only after the locked candidate check has passed.
        if (!parentExited || !writersStopped) throw Review();
    }
    public void CheckCandidate(string id, string executable, string hash)
    {
        using var _ = Lock();
        var intent = ReadLocked() ?? throw Review(); var state = _setup.Status();
        // A plain restart needs activation "requested", which Prepare's RequestActivation call is
        // expected to set. Data and program-only restarts need "none" or "active". The executable
        // path is compared case-insensitively only on Windows, and the hash comparison ignores
        // case.
        if (intent.Id != id || intent.DeviceId != state.DeviceId || intent.SetupRevision != state.Revision 
            || intent.DataTask is null && !intent.ProgramOnly && state.Activation != "requested" 
            || (intent.DataTask is not null || intent.ProgramOnly) && state.Activation is not ("none" or "active") 
            || intent.State is not ("launching" or "started")
            || !intent.Executable.Equals(Path.GetFullPath(executable), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) 
            || !intent.ExecutableSha256.Equals(hash, StringComparison.OrdinalIgnoreCase)) throw Review();
    }
    private System.IDisposable Lock() => new RestartLease(Root);
    private sealed partial class RestartLease : System.IDisposable
    {
        private readonly PlayerDataDirectoryLease _directory;
        private readonly FileStream _file = default!;
        public RestartLease(string root)
        {
            _directory = new PlayerDataDirectoryLease(root, true);
            // If the lock file cannot be checked or opened, the directory lease is released before
            // rethrowing.
            try { var path = Path.Combine(root, ".lock"); PlaythroughLibrary.CheckPath(path); _file = OpenLock(path); } catch { _directory.Dispose(); throw; }
        }
        /// <summary>
        /// Releases the lock file before the directory lease, in the reverse order of acquisition.
        /// </summary>
        public void Dispose() { _file.Dispose(); _directory.Dispose(); }
    }

    /// <summary>Durably starts one child backup or validates the restore transfer that the new setup will activate.</summary>
    /// <param name="revision">Setup state the admin saw when requesting this operation.</param>
    /// <param name="command">Typed backup or reviewed restore command.</param>
    /// <param name="parent">Setup worker process id.</param>
    /// <param name="startedTicks">UTC ticks of the setup worker process.</param>
    /// <param name="executable">Program that grants the transfer lease.</param>
    /// <param name="hash">SHA-256 of <paramref name="executable"/>.</param>
    public CartridgeSetupRestartIntent PrepareData(long revision, CartridgeDataRestart command, int parent, 
        long startedTicks, string executable, string hash)
    {
        // A bad command throws ArgumentException before any lock is taken or state is read.
        command.Validate(); 
        using var _ = Lock(); 
        var state = _setup.Status(); 
        if (state.Revision != revision || state.Activation is not ("none" or "active"))
            throw Review();

        var previous = ReadLocked(); 
        // A previous intent blocks this call unless it reached "activated" or is a data restart
        // left in "review". Prepare and PrepareProgramUpdate do not accept any intent left in
        // "review".
        if (previous is not null && previous.State != "activated" && (previous.State != "review" || previous.DataTask is null)) 
            throw Review();

        // The revision is kept as is, not incremented, because no activation is requested here;
        // Validate allows 0 when a DataTask is present.
        var intent = new CartridgeSetupRestartIntent(1, Guid.NewGuid().ToString("N"), state.DeviceId, revision, "planned", parent, startedTicks, Path.GetFullPath(executable), hash, null, null, command);
        Save(intent); 
        
        // Publish a pointer only after the durable intent can be found after a crash.
        CartridgeSetup.Durable(ActivePath, new Active(1, intent.Id), File.Exists(ActivePath), 65536);
        intent = intent with { State = "prepared" };
        Save(intent); 
        return intent;
    }
    /// <summary>Durably starts a setup child that only swaps an already staged GameCartridge executable and worker assembly from reviewed replacement files.</summary>
    public CartridgeSetupRestartIntent PrepareProgramUpdate(long revision, string activationId, int parent, long startedTicks, string executable, string hash)
    {
        using var _ = Lock();
        var state = _setup.Status();
        if (state.Revision != revision || state.Activation is not ("none" or "active")) throw Review();
        if (ReadLocked() is { State: not "activated" }) throw Review();
        var intent = new CartridgeSetupRestartIntent(1, Guid.NewGuid().ToString("N"), state.DeviceId, revision, 
            "planned", parent, startedTicks, Path.GetFullPath(executable), hash, null, null, null, activationId, true);
        Save(intent); 
        CartridgeSetup.Durable(ActivePath, new Active(1, intent.Id), File.Exists(ActivePath), 65536);
        intent = intent with { State = "prepared" };
        Save(intent); 
        return intent;
    }
}

/// <summary>Selects whether a restart worker captures a backup or activates a restore.</summary>
public sealed record CartridgeDataRestart(string Kind, string OperationId, string Destination, 
    bool IncludeSharedPlayerData = false, bool Resume = false, bool ReturnToLibrary = false)
{
    /// <summary>Rejects executable manipulation and oversized client records before they can become a child command.</summary>
    public void Validate()
    {
        // Beyond the known kinds, OperationId must be lowercase, a backup cannot set Resume, and a
        // restore cannot set IncludeSharedPlayerData.
        if (Kind is not ("backup_capture" or "restore_activate") || !Guid.TryParseExact(OperationId, "N", out _)
            || OperationId != OperationId.ToLowerInvariant() || Destination is null || Destination.Length > 4096 || Kind is "backup_capture" && Resume || Kind is "restore_activate" && IncludeSharedPlayerData)
            throw new ArgumentException("Vælg en kendt backup- eller gendannelseshandling.");
        CartridgeFolderValidation.Normalize(Destination);
    }
}
