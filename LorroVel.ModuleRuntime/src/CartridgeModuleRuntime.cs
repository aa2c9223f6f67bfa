/*
 * Turns the active selection's module packages into entry point instances for one process, in two
 * phases. PrepareCore checks the activation state and verifies the shared assemblies. It then
 * creates one verified load context per module, in ordinal package-id order, and preflights all of
 * their references. PreparedCartridgeModules.Construct later loads each entry assembly and checks
 * and creates its entry type. LoadAsync runs both phases under a registry lease, while Prepare
 * lets the application runtime run the first phase against its program context; each runtime
 * allows one attempt and each prepared set one construction.
 */
using System.Reflection;
using LorroVel.ModuleContracts;
using LorroVel.Packaging;

namespace LorroVel.ModuleRuntime;
public sealed class CartridgeModuleRuntime
{
    private readonly PackageRegistry _registry;
    private readonly PackageCompatibility _compatibility;
    private readonly IReadOnlyDictionary<string, Assembly> _shared;
    private int _attempted;
    /// <summary>
    /// Keeps a reference to each load context PrepareCore creates, for the lifetime of this
    /// runtime.
    /// </summary>
    private readonly List<VerifiedModuleLoadContext> _contexts = [];
    public CartridgeModuleRuntime(PackageRegistry registry, PackageCompatibility compatibility, IReadOnlyList<Assembly> sharedAssemblies)
    {
        _registry = registry; _compatibility = compatibility;
        var d = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in new[] { typeof(ICartridgeModuleEntryPoint).Assembly, typeof(Microsoft.Extensions.DependencyInjection.IServiceCollection).Assembly }.Concat(sharedAssemblies))
        {
            // Every shared assembly must be non-dynamic and loaded in the default load context.
            if (!ReferenceEquals(System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(a), System.Runtime.Loader.AssemblyLoadContext.Default) || a.IsDynamic) throw new PackageException("module_shared_identity_invalid");
            var n = a.GetName().Name ?? throw new PackageException("module_shared_identity_invalid");
            // A name may repeat, ignoring case, only when it is the same assembly object. Passing
            // the contracts assembly again is fine; a different assembly with that name throws.
            if (d.TryGetValue(n, out var e) && e != a) throw new PackageException("module_shared_identity_invalid");
            d[n] = a;
        }
        _shared = d;
    }

    public async Task<LoadedCartridgeModules> LoadAsync(CartridgeModuleProcess process, CancellationToken ct = default)
    {
        ReserveAttempt(process);
        using var active = await _registry.AcquireActiveAsync(_compatibility, ct) ?? throw new PackageException("module_active_selection_missing");
        // Construct runs while the lease is still held and returns the modules built from that
        // selection.
        return PrepareCore(active.Selection, process, null, ct).Construct(ct);
    }
    private void ReserveAttempt(CartridgeModuleProcess process)
    {
        // Enum.IsDefined rejects numeric values outside the declared members, and it runs before
        // the attempt is claimed.
        if (!Enum.IsDefined(process)) throw new PackageException("module_process_invalid");
        if (Interlocked.Exchange(ref _attempted, 1) != 0) throw new PackageException("module_restart_required");
    }
    internal PreparedCartridgeModules Prepare(PackageActiveSelection active, CartridgeModuleProcess process, VerifiedModuleLoadContext program, CancellationToken ct)
    { ReserveAttempt(process); return PrepareCore(active, process, program, ct); }
    private PreparedCartridgeModules PrepareCore(PackageActiveSelection active, CartridgeModuleProcess process, VerifiedModuleLoadContext? program, CancellationToken ct)
    { 
        // Accepted activation representations.
        var readySet = new HashSet<string>(StringComparer.Ordinal) { "ready", "rollback_ready", "restarting", "rollback_restarting" };
        // Any other activation state throws module_activation_review.
        if (!readySet.Contains(active.ActivationState)) throw new PackageException("module_activation_review");
        // Verify the shared assemblies against the installed selection.
        VerifiedModuleLoadContext.VerifySharedAssemblies(active.Installed, _shared.Values);
        // Create a private load context for every module with an entry for this process.
        var modules = new List<(InstalledPackage Package, PackageEntryPoint Entry, VerifiedModuleLoadContext Context)>();
        // The ordinal sort by id fixes module order for construction, service registration and
        // readiness.
        foreach (var p in active.Installed.Where(p => p.Manifest.Kind == PackageKind.Module).OrderBy(p => p.Manifest.Id, StringComparer.Ordinal))
        {
            // SingleOrDefault throws if a module declares two entries for the same process.
            var entry = p.Manifest.EntryPoints.SingleOrDefault(e => (int)e.Process == (int)process);
            if (entry is null)
            {
                // Only the Worker process may skip a module that has no entry for it. For any other
                // process, a missing entry fails the whole load.
                if (process != CartridgeModuleProcess.Worker) throw new PackageException("module_entry_missing");
                continue;
            }
            ct.ThrowIfCancellationRequested();
            // Only a module that declares the exact program package as a dependency sees the
            // program's assemblies.
            var context = new VerifiedModuleLoadContext(p, active.Installed, _shared,
                program is not null && p.Manifest.Dependencies.Any(d => d.Id == program.Package.Manifest.Id
                    && d.Version == program.Package.Manifest.Version) ? program : null);
            _contexts.Add(context);
            modules.Add((p, entry, context));
        }
        // Preflight references before any entry assembly is loaded.
        foreach (var m in modules) m.Context.PreflightReferences();
        // The selection's registry is carried along, so the constructed modules expose the
        // registry they were loaded from.
        return new PreparedCartridgeModules(active.Registry, process, modules);
    }
}

/// <summary>
/// Holds modules that have been prepared and preflighted but not yet instantiated; it can be
/// constructed only once.
/// </summary>
internal sealed class PreparedCartridgeModules
{
    private PackageActiveRegistry _registry; private CartridgeModuleProcess _process;
    private IReadOnlyList<(InstalledPackage Package, PackageEntryPoint Entry, VerifiedModuleLoadContext Context)> _entries;
    private int _constructed;
    public PreparedCartridgeModules(PackageActiveRegistry registry, CartridgeModuleProcess process, IReadOnlyList<(InstalledPackage, PackageEntryPoint, VerifiedModuleLoadContext)> entries)
    {
        _registry = registry; _process = process; _entries = entries;
        }
    public LoadedCartridgeModules Construct(CancellationToken ct)
    {
        // Claimed before any assembly loads, so a failed construction cannot be retried.
        if (Interlocked.Exchange(ref _constructed, 1) != 0) throw new PackageException("module_restart_required");
        var loaded = new List<LoadedCartridgeModule>();
        foreach (var m in _entries)
        {
            ct.ThrowIfCancellationRequested();
            // Entry assemblies load one module at a time, and if one fails, the modules after it
            // are never loaded.
            var asm = m.Context.LoadEntry(m.Entry.Assembly);
            var t = asm.GetType(m.Entry.Type, false, false);
            // Applies the same type rules as the program entry, checked against the module entry
            // point interface.
            if (t is null || t.Assembly != asm || !t.IsPublic || t.IsAbstract || t.ContainsGenericParameters || !typeof(ICartridgeModuleEntryPoint).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) is null) throw new PackageException("module_entry_type_invalid");
            var instance = (ICartridgeModuleEntryPoint)Activator.CreateInstance(t)!;
            // The API version must equal CartridgeModuleApi.Version, and the id and version must
            // match the module's manifest.
            if (instance.ApiVersion != CartridgeModuleApi.Version || instance.PackageId != m.Package.Manifest.Id || instance.Version != m.Package.Manifest.Version) throw new PackageException("module_entry_identity_invalid");
            loaded.Add(new LoadedCartridgeModule(m.Package.Manifest.Id, m.Package.Manifest.Version, instance));
        }
        return new LoadedCartridgeModules(_registry, _process, Array.AsReadOnly(loaded.ToArray()));
        }
}
