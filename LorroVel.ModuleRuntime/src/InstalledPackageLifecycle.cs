/*
 * Checks a signed package feed for updates and prepares package changes for the installed
 * application, either a feed update or a new module selection. The check and prepare methods run
 * one at a time behind a single-slot semaphore. Each first confirms that the registry's active
 * selection still equals the loaded one and matches the installation's catalog channel.
 * Preparation puts every package in the local store, from a seed folder or the feed, before the
 * registry prepares a change tied to the loaded revision and the job checkpoints. The returned id
 * then drives cancel, stop, publish and restart, none of which take the semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorroVel.ModuleContracts;
using LorroVel.Packaging;

namespace LorroVel.ModuleRuntime;

internal sealed class InstalledPackageLifecycle : ICartridgePackageLifecycle, IDisposable
{
    /// <summary>
    /// Package store root, passed to every PackageStore and to the shell process lease.
    /// </summary>
    readonly string store;
    /// <summary>
    /// Application root; only used to locate the PackageSeed folder.
    /// </summary>
    readonly string root;
    readonly PackageRegistry registry;
    readonly PackageCatalogVerifier verifier;
    readonly PackageCompatibility compatibility;
    readonly PackageActiveRegistry loaded;
    /// <summary>
    /// Serializes the three async check and prepare methods so that two preparations cannot both be
    /// based on the same active state.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Shell process lease taken in PublishStoppedAsync and released only in Dispose; being
    /// non-null also blocks a second publish on this instance.
    /// </summary>
    PackageProcessLease? _shell;

    public InstalledPackageLifecycle(string storeRoot, string applicationRoot, PackageRegistry registry, PackageCatalogVerifier verifier,
        PackageCompatibility compatibility, PackageActiveRegistry loaded)
    {
        store = storeRoot;
        root = applicationRoot;
        this.registry = registry;
        this.verifier = verifier;
        this.compatibility = compatibility;
        this.loaded = loaded;
    }

    /// <summary>
    /// Picks the alpha or the regular signed catalog from the installation's flag, building a new
    /// Uri on each read.
    /// </summary>
    static Uri Feed => new(RalnodorInstallation.Current.IsAlpha
        ? "https://packages.example/console/channels/alpha.catalog.signed.json"
        : "https://packages.example/console/channels/catalog.signed.json");

    /// <summary>
    /// Compares the feed's plan with the active plan and turns the result into a user message and
    /// the base package version from the new plan.
    /// </summary>
    public async Task<CartridgePackageUpdate> CheckForUpdatesAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var active = await ActiveAsync(ct);
            using var transport = new AnonymousPackageTransport();
            var update = await new PackageFeed(Feed, verifier, compatibility).CheckAsync(active.Plan, transport, ct);
            // Single throws unless the new plan holds exactly one package with the base id.
            var appVersion = update.Plan.Packages
                .Single(p => p.Manifest.Id == "cartridge.base")
                .Manifest.Version;
            // The message picks one of three cases: nothing changed, an installer is needed, or a
            // count of changed packages followed by a restart.
            return new CartridgePackageUpdate(
                update.Changed.Count > 0,
                appVersion,
                update.Changed.Count == 0
                    ? "Alle valgte moduler er opdateret."
                    : update.RequiresInstaller
                        ? "En opdatering er klar. Cartridge henter og starter installeren, når du vælger at opdatere."
                        : $"{update.Changed.Count} programpakker er klar. Cartridge genstarter efter opdateringen.",
                update.RequiresInstaller);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null when nothing changed, otherwise the id of the prepared registry change.
    /// </summary>
    public async Task<string?> PrepareUpdateAsync(IReadOnlyList<CartridgeJobCheckpoint> jobs, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var active = await ActiveAsync(ct);
            using var transport = new AnonymousPackageTransport();
            var update = await new PackageFeed(Feed, verifier, compatibility).CheckAsync(active.Plan, transport, ct);
            // Updates that need the installer are refused with an exception here, never prepared.
            if (update.RequiresInstaller) throw new PackageException("package_protected_installer_required");
            if (update.Changed.Count == 0) return null;
            // Every package of the new plan must be in the local store before the registry
            // prepares the switch.
            await new PackageStore(store, verifier).EnsureAsync(update.Plan, transport, ct);
            // The loaded revision ties the preparation to the state currently running.
            return (await registry.PrepareAsync(update.Plan, compatibility, loaded.Revision, Convert(jobs), ct)).Id;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Throws when there is no active selection, when it differs from the loaded registry, or when
    /// its catalog channel differs from the installation's.
    /// </summary>
    async Task<PackageActiveSelection> ActiveAsync(CancellationToken ct)
    {
        var active = await registry.ActiveAsync(compatibility, ct)
            ?? throw new PackageException("module_active_selection_missing");
        // The active registry must equal the one that is loaded (record value comparison; every
        // read yields a new object), otherwise a prepared change could target a different state.
        if (active.Registry != loaded) throw new PackageException("package_registry_changed");
        if (active.Plan.Catalog.Catalog.Channel != RalnodorInstallation.Current.CatalogChannel)
            throw new PackageException("package_installation_channel_mismatch");
        return active;
    }

    /// <summary>
    /// features is a four-bit mask from 0 to 15; for example 5 selects the catalog selection named
    /// "features-5".
    /// </summary>
    public async Task<string?> PrepareSelectionAsync(int features, IReadOnlyList<CartridgeJobCheckpoint> jobs, CancellationToken ct)
    {
        if (features is < 0 or > 0b1111) throw new PackageException("package_module_choice_invalid");
        await _gate.WaitAsync(ct);
        try
        {
            var active = await registry.ActiveAsync(compatibility, ct)
                ?? throw new PackageException("module_active_selection_missing");
            if (active.Registry != loaded) throw new PackageException("package_registry_changed");
            if (active.Plan.Catalog.Catalog.Channel != RalnodorInstallation.Current.CatalogChannel)
                throw new PackageException("package_installation_channel_mismatch");
            var plan = PackagePlan.Select(active.Plan.Catalog, "features-" + features.ToString(System.Globalization.CultureInfo.InvariantCulture), compatibility);
            // Compares sorted (Id, Version) pairs, so the same packages in a different order still
            // count as unchanged and return null.
            if (plan.Packages.Select(p => (p.Manifest.Id, p.Manifest.Version)).Order().SequenceEqual(active.Plan.Packages.Select(p => (p.Manifest.Id, p.Manifest.Version)).Order()))
                return null;
            var packages = new PackageStore(store, verifier);
            var missing = false;
            // Every package is inspected, with no early exit; any null result marks the plan as
            // incomplete.
            foreach (var item in plan.Packages) missing |= await packages.InspectAsync(item, ct) is null;
            if (missing)
            {
                var seed = Path.Combine(root, "PackageSeed");
                // The seed is used only if each package has a file named Id-Version.zip, for
                // example id "a" with version 1.2 gives "a-1.2.zip"; one missing file sends the
                // whole plan to the feed.
                if (plan.Packages.All(p => File.Exists(Path.Combine(seed, p.Manifest.Id + "-" + p.Manifest.Version + ".zip"))))
                    await packages.ImportSeedAsync(plan, seed, ct);
                else
                {
                    using var transport = new AnonymousPackageTransport();
                    var update = await new PackageFeed(Feed, verifier, compatibility).CheckAsync(active.Plan, transport, ct);
                    if (update.RequiresInstaller) throw new PackageException("package_protected_installer_required");
                    // The selection is made again from the freshly fetched catalog, so its
                    // versions can differ from the plan compared above.
                    plan = PackagePlan.Select(update.Plan.Catalog, "features-" + features.ToString(System.Globalization.CultureInfo.InvariantCulture), compatibility);
                    await packages.EnsureAsync(plan, transport, ct);
                }
            }
            return (await registry.PrepareAsync(plan, compatibility, loaded.Revision, Convert(jobs), ct)).Id;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Does not take the semaphore; the registry acts on the given id.
    /// </summary>
    public void CancelPrepared(string id) => registry.CancelBeforeEffects(id);
    public void BeginStop(string id) => registry.BeginQuiesce(id);

    /// <summary>
    /// Callable once per instance; the shell lease is acquired before quiescence is confirmed and
    /// published.
    /// </summary>
    public async Task PublishStoppedAsync(string id, IReadOnlyList<CartridgeJobCheckpoint> jobs, string dataSha256, CancellationToken ct)
    {
        if (_shell is not null) throw new PackageException("package_stop_already_observed");
        _shell = PackageProcessLease.Acquire(store, PackageProcess.Shell);
        // Records the current data schema, the caller's data hash, the UTC time and the converted
        // job checkpoints.
        var quiescence = new PackageQuiescence(true, compatibility.DataSchema, dataSha256, DateTimeOffset.UtcNow, Convert(jobs));
        registry.ConfirmQuiescence(id, quiescence);
        await registry.PublishAsync(id, quiescence, ct);
    }

    public void BeginRestart(string id) => registry.BeginRestart(id);
    /// <summary>
    /// Copies each checkpoint field one-to-one into the packaging type.
    /// </summary>
    static PackageJobCheckpoint[] Convert(IReadOnlyList<CartridgeJobCheckpoint> jobs)
        => jobs.Select(j => new PackageJobCheckpoint(j.Kind, j.Id, j.State, j.ManuallyPaused, j.ContentSha256)).ToArray();
    /// <summary>
    /// Releases the shell lease if one was taken, then the semaphore.
    /// </summary>
    public void Dispose() { _shell?.Dispose(); _gate.Dispose(); }
}
