/*
 * Starts an installed cartridge program from a package store once per process and hands it the
 * run. Run takes a process lease, then calls InitializeAsync, which in the host may verify a newer
 * signed catalog from the application's PackageSeed folder, import it and publish a new
 * activation. On a setup restart, Run adopts the parent's pending activation through
 * ReadResumeIntent and AcceptReplacement. It then loads the shared assemblies and the program from
 * the active selection and runs it with a callback that acknowledges readiness. The lease in
 * _owner stays held until Dispose, and every JSON file read here goes through ReadBounded's size
 * and link checks.
 */
using LorroVel.ModuleContracts;
using LorroVel.Packaging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace LorroVel.ModuleRuntime;
/// <summary>
/// Run may be called only once per instance, and Dispose releases the host's package lifecycle and
/// then the process lease taken by Run.
/// </summary>
public sealed class InstalledCartridgeBootstrap : IDisposable
{
    /// <summary>
    /// Normalized with Path.GetFullPath in the constructor; the data and application roots must
    /// already be fully qualified.
    /// </summary>
    private readonly string _storeRoot, _dataRoot, _applicationRoot;
    private readonly PackageCatalogVerifier _verifier;
    private readonly PackageCompatibility _compatibility;
    private readonly PackageRegistry _registry;
    /// <summary>
    /// Null disables every channel check; otherwise it is "stable" or "preview".
    /// </summary>
    private readonly string _expectedChannel;
    /// <summary>
    /// Acquired in Run and kept for the whole run; AcceptReplacement compares its identity with the
    /// restart intent, and Dispose releases it.
    /// </summary>
    private PackageProcessLease? _owner;
    /// <summary>
    /// Created only for the host process; it stays null in the shell.
    /// </summary>
    private InstalledPackageLifecycle? _packages;
    /// <summary>
    /// Zero until the first Run; Interlocked.Exchange sets it to 1, so any later or concurrent call
    /// throws, even after a failed first attempt.
    /// </summary>
    private int _attempted;
   public InstalledCartridgeBootstrap(
       string storeRoot,
       string dataRoot,
       string applicationRoot,
       PackageCatalogVerifier verifier,
       PackageCompatibility compatibility,
       string? expectedChannel = null)
    {
        // A relative root would resolve against the current directory in GetFullPath, so it is
        // rejected before normalizing.
        if (!Path.IsPathFullyQualified(dataRoot) || !Path.IsPathFullyQualified(applicationRoot))
            throw new PackageException("application_root_invalid");
        _storeRoot = Path.GetFullPath(storeRoot);
        _dataRoot = Path.GetFullPath(dataRoot);
        _applicationRoot = Path.GetFullPath(applicationRoot);
        _verifier = verifier;
        _compatibility = compatibility;
        _registry = new(storeRoot, verifier);
        // Any non-null value other than the two known channels is refused.
        if (expectedChannel is not null and not ("stable" or "preview"))
            throw new PackageException("installation_channel_invalid");
        // The null-forgiving operator only silences the compiler: a null argument stays null and
        // turns off the channel comparisons.
        _expectedChannel = expectedChannel!;
    }
    /// <summary>
    /// Starts the installed program once per process: takes the process lock, brings the store up
    /// to date from the seed, adopts a setup restart, loads the shared libraries and the program
    /// package and runs it. Synchronous on purpose: the program's Main needs the caller's (STA)
    /// thread, so the asynchronous steps are waited for here instead of awaited across the run.
    /// </summary>
    public int Run(CartridgeModuleProcess process, string[] arguments, bool preview)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        if (Interlocked.Exchange(ref _attempted, 1) != 0)
            throw new PackageException("application_restart_required");
        if (process is not (CartridgeModuleProcess.Host or CartridgeModuleProcess.Shell))
            throw new PackageException("application_process_invalid");
        // Null arguments are skipped and the prefix match is ordinal and case-sensitive; two
        // resume arguments are refused instead of picking one.
        var resumes = arguments.Where(a => a is not null && a.StartsWith("--resume-setup=", StringComparison.Ordinal)).ToArray();
        if (resumes.Length > 1) throw new PackageException("package_startup_review");
        var resume = resumes.SingleOrDefault();
        // One 30-second deadline covers both the lease retry and the parent-exit wait below.
        var deadline = DateTime.UtcNow + ParentExitWait;
        // After a setup restart the old parent still holds its lock until it exits, and Acquire
        // fails at once on a held lock, so a resumed start retries a sharing conflict until the
        // deadline; any other start fails at once while another process holds the lock.
        while (_owner is null)
        {
            try
            {
                _owner = PackageProcessLease.Acquire(_storeRoot,
                    process == CartridgeModuleProcess.Host ? PackageProcess.Host : PackageProcess.Shell);
            }
            catch (IOException error) when (resume is not null && error is not (PackageException
                or FileNotFoundException or DirectoryNotFoundException) && DateTime.UtcNow < deadline)
            {
                // Polls every 250 ms; a PackageException, a missing file or directory, or any
                // failure after the deadline is not retried and propagates.
                Thread.Sleep(250);
            }
        }
        // Returns the id of an activation this start published, or null when the store was left as
        // it was.
        var activationId = InitializeAsync(process).GetAwaiter().GetResult();
        if (resume is not null && activationId is null)
        {
            // A restart that changed no packages carries no activation: nothing to acknowledge.
            var intent = ReadResumeIntent(resume["--resume-setup=".Length..]);
            // An intent whose packageActivationId is absent or null needs no adoption.
            if (intent.TryGetProperty("packageActivationId", out var activation) &&
                activation.ValueKind != JsonValueKind.Null)
            {
                // AcceptReplacement refuses while the parent lives; it may release its lock a
                // moment before it has exited.
                var parent = ParentOf(intent);
                while (DateTime.UtcNow < deadline && PackageProcessLease.IsAlive(parent))
                    Thread.Sleep(100);
                var active = _registry.ActiveAsync(_compatibility).GetAwaiter().GetResult()
                    ?? throw new PackageException("module_active_selection_missing");
                // The adopted operation id becomes the activation acknowledged once the program
                // reports readiness.
                activationId = AcceptReplacement(resume, active.Registry);
            }
        }
        IReadOnlyList<System.Reflection.Assembly> shared;
        PackageActiveRegistry expected;
        // The active-selection lease is held only while the shared assemblies load and the
        // registry is captured; it is released before the program is loaded.
        using (var lease = _registry.AcquireActiveAsync(_compatibility).GetAwaiter().GetResult()
                   ?? throw new PackageException("module_active_selection_missing"))
        {
            shared = VerifiedSharedAssemblyLoader.Load(lease.Selection);
            expected = lease.Selection.Registry;
        }
        var application = new CartridgeApplicationRuntime(_registry, _compatibility, shared)
            .LoadFromSelectionAsync(process, expected).GetAwaiter().GetResult();
        // Only the host changes packages; the shell holds shell.lock itself, which the stop
        // publication of the lifecycle has to take.
        if (process == CartridgeModuleProcess.Host)
            _packages = new InstalledPackageLifecycle(_storeRoot, _applicationRoot, _registry, _verifier,
                _compatibility, application.Registry);
        // A preview run never acknowledges an activation: its readiness is not the real start.
        Func<IReadOnlyList<PackageRuntimeReadiness>, CancellationToken, Task>? reportStarted =
            activationId is null || preview ? null
                : (readiness, ct) => _registry.AcknowledgeReadyAsync(activationId, true, true,
                    application.Registry.Revision, readiness, ct);
        // Run's result is whatever the application's own Run returns; the lifecycle is passed only
        // when this is the host.
        return application.Run(arguments, _dataRoot, _applicationRoot, preview, reportStarted, _packages);
    }
    private static readonly TimeSpan ParentExitWait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Reads setup-restart/&lt;id&gt;/intent.json, but only for the id that setup-restart/active.json
    /// names, so the argument cannot point at any other file.
    /// </summary>
    private JsonElement ReadResumeIntent(string id)
    {
        var scope = Path.Combine(_dataRoot, "setup-restart");
        var pointer = PackageJson.Read<JsonElement>(
            ReadBounded(Path.Combine(scope, "active.json"), 16384), 16384);
        // Both files must have formatVersion 1 and the same id: with "--resume-setup=abc",
        // setup-restart/abc/intent.json is read only if active.json names "abc". The pointer is
        // capped at 16 KiB, the intent at 64 KiB.
        if (pointer.GetProperty("formatVersion").GetInt32() != 1 ||
            pointer.GetProperty("id").GetString() != id)
            throw new PackageException("package_startup_review");
        var root = PackageJson.Read<JsonElement>(
            ReadBounded(Path.Combine(scope, id, "intent.json"), 65536), 65536);
        if (root.GetProperty("formatVersion").GetInt32() != 1 || root.GetProperty("id").GetString() != id)
            throw new PackageException("package_startup_review");
        return root;
    }
    /// <summary>The identity of the process that asked for the setup restart, as its intent records it.</summary>
    private static PackageProcessIdentity ParentOf(JsonElement intent) => new(
        intent.GetProperty("parentId").GetInt32(),
        intent.GetProperty("parentStartedUtcTicks").GetInt64(),
        intent.GetProperty("executable").GetString()!,
        intent.GetProperty("executableSha256").GetString()!.ToLowerInvariant());
    /// <summary>
    /// Rereads the intent, requires that it names the active operation and is in state "launching"
    /// or "started", and checks that this process is the parent's replacement; returns the
    /// operation id to acknowledge.
    /// </summary>
    private string AcceptReplacement(string argument, PackageActiveRegistry active)
    {
        const string setup = "--resume-setup=";
        if (argument is null || _owner is null)
            throw new PackageException("package_startup_review");
        var root = ReadResumeIntent(argument[setup.Length..]);
        if (root.GetProperty("packageActivationId").GetString() != active.OperationId)
            throw new PackageException("package_startup_review");
        var state = root.GetProperty("state").GetString();
        if (state is not ("launching" or "started"))
            throw new PackageException("package_startup_review");
        var owner = _owner.Identity;
        var parent = ParentOf(root);
        // The operating system can reuse PIDs after the old parent has exited.
        // The restart manifest binds the old parent's process-start identity and
        // executable digest; a matching PID from another process, executable, or
        // the current host is never authority to adopt an incomplete operation.
        if (parent.ProcessId == owner.ProcessId
            || !string.Equals(parent.Executable, owner.Executable,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal)
            || parent.ExecutableSha256 != owner.ExecutableSha256
            || PackageProcessLease.IsAlive(parent))
            throw new PackageException("package_startup_review");
        // childId is optional, but when present both it and childStartedUtcTicks must match this
        // process exactly.
        if (root.TryGetProperty("childId", out var replacementChild) &&
            replacementChild.ValueKind != JsonValueKind.Null &&
            (replacementChild.GetInt32() != owner.ProcessId ||
             root.GetProperty("childStartedUtcTicks").GetInt64() != owner.StartedUtcTicks))
            throw new PackageException("package_startup_review");
        return active.OperationId;
    }
    /// <summary>
    /// Returns null when nothing changes; otherwise it prepares, quiesces and publishes a plan
    /// built from the seed catalog and returns the new status id.
    /// </summary>
    private async Task<string?> InitializeAsync(CartridgeModuleProcess process)
    {
        if (process == CartridgeModuleProcess.Host)
            new PackageStore(_storeRoot, _verifier).DiscardAbandonedDownloads();
        var active = await _registry.ActiveAsync(_compatibility);
        var seed = Path.Combine(_applicationRoot, "PackageSeed");
        // True only when a stable-expecting installation finds a preview catalog active while both
        // roots equal the stable profile's installation and device roots; it then lets the host
        // replace the selection from the seed even without a newer sequence or changed packages.
        var explicitChannelUnblock = active is not null &&
                                     _expectedChannel == "stable" &&
                                     active.Plan.Catalog.Catalog.Channel == "preview" &&
                                     RalnodorInstallation.Same(_applicationRoot, RalnodorInstallation.Profile("stable").InstallationRoot) &&
                                     RalnodorInstallation.Same(_dataRoot, RalnodorInstallation.Profile("stable").DeviceRoot);
        // A channel mismatch is tolerated only under that unblock, in the host, with a seed
        // catalog present.
        if (active is not null && _expectedChannel is not null && active.Plan.Catalog.Catalog.Channel != _expectedChannel)
        {
            if (!explicitChannelUnblock ||
                process != CartridgeModuleProcess.Host ||
                !File.Exists(Path.Combine(seed, "catalog.signed.json")))
                throw new PackageException("installation_catalog_channel_mismatch");
        }
        // With an active selection, a shell or a host without a seed catalog starts as is.
        if (active is not null &&
            (process != CartridgeModuleProcess.Host ||
             !File.Exists(Path.Combine(seed, "catalog.signed.json"))))
            return null;
        // No active selection but an existing registry status means an interrupted operation,
        // which is refused.
        if (active is null && _registry.Status() is not null)
            throw new PackageException("package_startup_review");
        // A first install can be made only by the host.
        if (process != CartridgeModuleProcess.Host)
            throw new PackageException("package_host_initialization_required");
        var signed = ReadBounded(Path.Combine(seed, "catalog.signed.json"), PackageJson.DefaultMaximumBytes);
        var newer = _verifier.VerifyInstalled(signed);
        if (_expectedChannel is not null && newer.Catalog.Channel != _expectedChannel)
            throw new PackageException("installation_catalog_channel_mismatch");
        // An active sequence of 7 and a seed sequence of 7 ends here with null; a seed sequence of
        // 8 continues.
        if (active is not null && !explicitChannelUnblock &&
            newer.Catalog.Sequence <= active.Plan.Catalog.Catalog.Sequence)
            return null;
        // A first install derives the combination from the module choice, so mask 5 gives
        // "features-5"; an update keeps the active combination id and uses mask 0.
        var mask = active is null ? ReadModuleMask(_dataRoot) : 0;
        var fresh = PackagePlan.Select(newer,
            active?.Plan.Combination.Id ?? $"features-{mask}", _compatibility);
        if (active is not null)
        {
            // Updates start only when both the active selection and the registry status are
            // "ready" or "rollback_ready".
            if (active.ActivationState is not ("ready" or "rollback_ready") ||
                _registry.Status()?.State is not ("ready" or "rollback_ready"))
                throw new PackageException("package_startup_review");
            // Identical sets of id and version pairs mean there is nothing to install, unless the
            // channel unblock forces it.
            if (!explicitChannelUnblock &&
                fresh.Packages.Select(p => (p.Manifest.Id, p.Manifest.Version))
                    .Order()
                    .SequenceEqual(active.Plan.Packages.Select(p => (p.Manifest.Id, p.Manifest.Version))
                    .Order()))
                return null;
            // Every active package must stay in the new plan at an equal or higher version: 2.1.0
            // to 2.0.5 throws, as does a dropped package.
            foreach (var previous in active.Plan.Packages)
            {
                var current = fresh.Packages.SingleOrDefault(p => p.Manifest.Id == previous.Manifest.Id);
                if (current is null || Version.Parse(current.Manifest.Version) <
                    Version.Parse(previous.Manifest.Version))
                    throw new PackageException("package_update_downgrade");
            }
        }

        // Holds the shell lease during import and publication; Acquire fails if a shell process
        // already holds it.
        using var lease = PackageProcessLease.Acquire(_storeRoot, PackageProcess.Shell);
        var stoppedDownloads = ReadStoppedDownloads();
        await new PackageStore(_storeRoot, _verifier).ImportSeedAsync(fresh, seed);
        var status = await _registry.PrepareAsync(fresh, _compatibility, active?.Registry.Revision ?? 0, stoppedDownloads);
        // The digest input is the signed catalog bytes followed by one mask byte; the mask never
        // exceeds 15, so the cast loses nothing.
        var input = new byte[signed.Length + 1];
        signed.CopyTo(input, 0); input[signed.Length] = (byte)mask;
        var quiescence = new PackageQuiescence(
            WritersStopped: true,
            _compatibility.DataSchema,
            Convert.ToHexStringLower(SHA256.HashData(input)),
            DateTimeOffset.UtcNow,
            stoppedDownloads);
        // These four calls run in this order on the same status id, and the publication carries
        // the same quiescence record that was confirmed.
        _registry.BeginQuiesce(status.Id);
        _registry.ConfirmQuiescence(status.Id, quiescence);
        await _registry.PublishAsync(status.Id, quiescence);
        _registry.BeginRestart(status.Id);
        return status.Id;
    }
    /// <summary>
    /// Without a choice file, existing catalog.sqlite or profiles.sqlite data yields 15 (all four
    /// modules) and a fresh data root yields 0. Otherwise sofa=1, store=2, sharing=4 and
    /// home-assistant=8 are ORed, so ["sofa","sharing"] gives 5 and an empty list gives 0;
    /// duplicates, more than four ids, unknown ids or another format version throw.
    /// </summary>
    public static int ReadModuleMask(string dataRoot)
    {
        var path = Path.Combine(dataRoot, "cartridge-modules.json");
        if (!File.Exists(path))
            return File.Exists(Path.Combine(dataRoot, "catalog.sqlite")) ||
                   File.Exists(Path.Combine(dataRoot, "profiles.sqlite"))
                ? 15 : 0;
        var choice = PackageJson.Read<ModuleChoice>(ReadBounded(path, 16384), 16384);
        if (choice.FormatVersion != 1 || choice.Enabled is null ||
            choice.Enabled.Length > 4 ||
            choice.Enabled.Distinct(StringComparer.Ordinal).Count() != choice.Enabled.Length)
            throw new PackageException("package_module_choice_invalid");
        return choice.Enabled.Aggregate(0, (value, id) => value | id switch
            {
                "sofa" => 1,
                "store" => 2,
                "sharing" => 4,
                "home-assistant" => 8,
                _ => throw new PackageException("package_module_choice_invalid")
            });
    }
    /// <summary>
    /// Checks the file and every ancestor up to the root, and any existing reparse point throws. An
    /// empty file or one above the maximum throws, and a byte left after the exact read means the
    /// file grew meanwhile.
    /// </summary>
    private static byte[] ReadBounded(string path, int maximum)
    {
        // Never follow an injected symlink or junction while reading.
        for (var current = Path.GetFullPath(path); current is not null;
             current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) &&
                File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new PackageException("package_path_reparse");
        using var input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length <= 0 || input.Length > maximum)
            throw new PackageException("package_json_size");
        var result = new byte[(int)input.Length];
        input.ReadExactly(result);
        if (input.ReadByte() != -1) throw new PackageException("package_json_size");
        return result;
    }
    /// <summary>
    /// A missing downloads.json yields no checkpoints; anything but an array, a job in another
    /// state, or a paused job whose creation started is refused. Complete and cancelled both map to
    /// "completed", the flag is true only for a paused job whose Intent is "paused", and each
    /// record carries a SHA-256 of the job's raw JSON.
    /// </summary>
    private IReadOnlyList<PackageJobCheckpoint> ReadStoppedDownloads()
    {
        // Parse the single bounded JSON file directly; never enumerate user contents.
        var path = Path.Combine(_dataRoot, "downloads.json");
        if (!File.Exists(path)) return [];
        var jobs = PackageJson.Read<JsonElement>(
            ReadBounded(path, 4 * 1024 * 1024), 4 * 1024 * 1024);
        if (jobs.ValueKind != JsonValueKind.Array)
            throw new PackageException("package_jobs_review");
        var result = new List<PackageJobCheckpoint>();
        foreach (var job in jobs.EnumerateArray())
        {
            var state = job.GetProperty("State").GetString();
            if (state is not ("paused" or "complete" or "cancelled"))
                throw new PackageException("package_jobs_review");
            if (state == "paused" && job.GetProperty("CreationStarted").GetBoolean())
                throw new PackageException("package_jobs_review");
            result.Add(new PackageJobCheckpoint(
                "download", job.GetProperty("Id").GetString()!,
                state == "paused" ? "paused" : "completed",
                state == "paused" && job.GetProperty("Intent").GetString() == "paused",
                Convert.ToHexStringLower(SHA256.HashData(
                    Encoding.UTF8.GetBytes(job.GetRawText())))));
        }
        return result;
    }
    /// <summary>
    /// Exchange clears _owner, so the process lease is disposed at most once.
    /// </summary>
    public void Dispose()
    {
        _packages?.Dispose();
        Interlocked.Exchange(ref _owner, null)?.Dispose();
    }
    private sealed record ModuleChoice(int FormatVersion, string[]? Enabled);
}
