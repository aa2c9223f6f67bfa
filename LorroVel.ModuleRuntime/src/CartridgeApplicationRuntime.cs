/*
 * Loads the selection's single Base program package into its own verified load context, builds the
 * module entry points against it, and wraps both in an application object that runs once.
 * CartridgeApplicationRuntime holds a registry lease while it checks the process and picks the
 * program's entry for that process. It then preflights references, prepares the modules, and loads
 * and checks the entry type. LoadedCartridgeApplication.Run checks its inputs and hands an
 * ApplicationContext to the entry point. Through that context the program resolves declared files,
 * registers module services once and reports startup once; a repeated call throws.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using LorroVel.ModuleContracts;
using LorroVel.Packaging;

namespace LorroVel.ModuleRuntime;

/// <summary>
/// Pairs a checked program entry point with its constructed modules and a map of every file the
/// installed packages declare.
/// </summary>
public sealed class LoadedCartridgeApplication
{
    readonly ICartridgeApplicationEntryPoint _entry;
    readonly LoadedCartridgeModules _modules;
    readonly string _packageId;
    readonly IReadOnlyDictionary<string, string> _files;
    /// <summary>
    /// Starts at 0 and becomes 1 on the first Run that passes validation.
    /// </summary>
    int _ran;

    internal LoadedCartridgeApplication(ICartridgeApplicationEntryPoint entry, LoadedCartridgeModules modules, string packageId, string version, string assemblyIdentity, string contextName, IReadOnlyList<InstalledPackage> installed)
    {
        _entry = entry; _modules = modules; _packageId = packageId; Version = version; AssemblyIdentity = assemblyIdentity; ContextName = contextName;
        // Keys are "packageId/relativePath" with forward slashes, and values are absolute paths
        // under that package's content root. For example, package "a" with file "bin/x.dll" under
        // root R gives key "a/bin/x.dll" mapped to Path.Combine(R, "bin" + separator + "x.dll").
        // Keys compare ordinally, so case matters, and ToDictionary throws if two entries produce
        // the same key.
        _files = new ReadOnlyDictionary<string,string>(installed.SelectMany(p => p.Manifest.Files.Select(f => new KeyValuePair<string,string>(p.Manifest.Id+"/"+f.Path, Path.Combine(p.ContentRoot,f.Path.Replace('/',Path.DirectorySeparatorChar))))).ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal));
    }

    public string AssemblyIdentity { get; }
    public string ContextName { get; }
    public string Version { get; }
    public PackageActiveRegistry Registry => _modules.Registry;

    public int Run(string[] arguments, string dataRoot, string applicationRoot, bool preview, Func<IReadOnlyList<PackageRuntimeReadiness>, CancellationToken, Task>? reportStarted = null, ICartridgePackageLifecycle? packages = null)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Copies the array so the values checked below are the ones the entry point receives, even
        // if the caller later changes its own array.
        var args = arguments.ToArray();
        // Allows at most 32 arguments. Each must be non-null and at most 4096 characters, and all
        // together at most 32768 characters; the total is summed as long.
        if (args.Length > 32 || args.Any(a => a == null || a.Length > 4096) || args.Sum(a => (long)a.Length) > 32768) throw new PackageException("application_arguments_invalid");
        if (string.IsNullOrWhiteSpace(dataRoot) || !Path.IsPathFullyQualified(dataRoot) || string.IsNullOrWhiteSpace(applicationRoot) || !Path.IsPathFullyQualified(applicationRoot)) throw new PackageException("application_root_invalid");
        // Runs after validation, so a rejected call leaves the application runnable. Any call that
        // gets here uses up the only run, even if the entry point then throws.
        if (Interlocked.Exchange(ref _ran,1)!=0) throw new PackageException("application_restart_required");
        var ctx = new ApplicationContext(_packageId, Version, _modules, _files, Path.GetFullPath(dataRoot), Path.GetFullPath(applicationRoot), preview, reportStarted, packages);
        return _entry.Run(ctx, args);
    }

    /// <summary>
    /// The view of the loaded program and its modules that the entry point receives in Run.
    /// </summary>
    sealed class ApplicationContext : ICartridgeApplicationContext
    {
        readonly LoadedCartridgeModules _modules;
        readonly IReadOnlyDictionary<string, string> _files;
        readonly Func<IReadOnlyList<PackageRuntimeReadiness>, CancellationToken, Task>? _reportStarted;
        /// <summary>
        /// Becomes 1 on the first ReportStartedAsync; it is never reset.
        /// </summary>
        int _reported;

        public ApplicationContext(string packageId, string version, LoadedCartridgeModules modules, IReadOnlyDictionary<string,string> files, string dataRoot, string applicationRoot, bool preview, Func<IReadOnlyList<PackageRuntimeReadiness>, CancellationToken, Task>? reportStarted, ICartridgePackageLifecycle? packages)
        {
            _modules=modules;
            _files=files;
            // RegistryRevision is read once here and stored with the context.
            Process=modules.Process; PackageId=packageId; Version=version; RegistryRevision=modules.Registry.Revision;
            DataRoot=dataRoot; ApplicationRoot=applicationRoot; Preview=preview; _reportStarted=reportStarted; Packages=packages;
            // Lists module identities in the order the modules were constructed, which is ordinal
            // package-id order.
            Modules=Array.AsReadOnly(modules.Modules.Select(m=>new CartridgeModuleIdentity(m.PackageId,m.Version)).ToArray());
        }

        public CartridgeModuleProcess Process {get;}
        public string PackageId {get;}
        public string Version {get;}
        public long RegistryRevision {get;}
        public string DataRoot {get;}
        public string ApplicationRoot {get;}
        public bool Preview {get;}
        public IReadOnlyList<CartridgeModuleIdentity> Modules {get;}
        public ICartridgePackageLifecycle? Packages { get; }
        public string ResolveProgramFile(string packageId, string relativePath)
        {
            // A file resolves only if an installed manifest declares it. Slashes are rejected in
            // the package id and backslashes in the path so that a key cannot be formed two ways:
            // package "a/b" with file "c" would otherwise match package "a" with file "b/c".
            if (string.IsNullOrEmpty(packageId) || string.IsNullOrEmpty(relativePath) || packageId.Contains('/') || packageId.Contains('\\') || relativePath.Contains('\\') || !_files.TryGetValue(packageId+"/"+relativePath, out var resolved)) throw new PackageException("application_program_file_not_declared");
            // A path with a .exe extension, in any case, goes through
            // NativePackagePath.ForExecutable; any other path is returned unchanged.
            return Path.GetExtension(resolved).Equals(".exe",StringComparison.OrdinalIgnoreCase) ? NativePackagePath.ForExecutable(resolved) : resolved;
        }
        public void RegisterModules(IServiceCollection services)
        {
            ArgumentNullException.ThrowIfNull(services);
            // Forwards to the modules' one-time registration, using this context's normalised data
            // root and preview flag.
            _modules.RegisterServices(services,DataRoot,Preview);
        }
        public async ValueTask<IReadOnlyList<CartridgeLoadedModuleStatus>> ModuleReadinessAsync(IServiceProvider services, CancellationToken cancellationToken)
            => Array.AsReadOnly((await _modules.ReadinessAsync(services,cancellationToken)).Select(v => new CartridgeLoadedModuleStatus(v.Id,v.Version,v.State switch{"ready"=>CartridgeModuleReadiness.Ready,"setup"=>CartridgeModuleReadiness.SetupRequired,"unavailable"=>CartridgeModuleReadiness.Unavailable,_=>throw new PackageException("module_readiness_invalid")})).ToArray());
        public async ValueTask ReportStartedAsync(IServiceProvider services, CancellationToken cancellationToken)
        {
            // A second call throws even if the first one failed part way.
            if (Interlocked.Exchange(ref _reported,1)!=0) throw new PackageException("application_startup_already_reported");
            // Readiness is queried even when there is no callback, so this throws if module
            // services were never registered successfully.
            var modules = await _modules.ReadinessAsync(services, cancellationToken);
            // The program itself is reported first as "ready", followed by each module's state in
            // module order.
            if (_reportStarted != null) await _reportStarted(new[]{new PackageRuntimeReadiness(PackageId,Version,"ready")}.Concat(modules).ToArray(), cancellationToken);
        }
    }
}

public sealed class CartridgeApplicationRuntime
{
    readonly PackageRegistry _registry;
    readonly PackageCompatibility _compatibility;
    readonly IReadOnlyDictionary<string, Assembly> _shared;
    readonly CartridgeModuleRuntime _modules;
    /// <summary>
    /// Set on the first load attempt; a second attempt on the same runtime throws.
    /// </summary>
    int _attempted;

    public CartridgeApplicationRuntime(PackageRegistry registry, PackageCompatibility compatibility, IReadOnlyList<Assembly> sharedAssemblies)
    {
        _registry = registry; _compatibility = compatibility;
        // Shares the contract, dependency-injection, runtime and packaging assemblies plus the
        // caller's, with repeats removed by reference. The module runtime's constructor rejects
        // any of them that is dynamic, outside the default load context, or a second assembly with
        // the same name.
        var shared = new[] { typeof(ICartridgeApplicationEntryPoint).Assembly, typeof(IServiceCollection).Assembly, typeof(CartridgeApplicationRuntime).Assembly, typeof(PackageRegistry).Assembly }.Concat(sharedAssemblies).Distinct().ToArray();
        _modules = new CartridgeModuleRuntime(registry, compatibility, shared);
        // Keyed by simple name, ignoring case; this is the table the program's load context uses
        // for shared assemblies.
        _shared = shared.ToDictionary(a=>a.GetName().Name!,StringComparer.OrdinalIgnoreCase);
    }

    public Task<LoadedCartridgeApplication> LoadAsync(CartridgeModuleProcess process, CancellationToken ct = default) => LoadCoreAsync(process,null,ct);
    /// <summary>
    /// Same as LoadAsync, but fails with package_registry_changed when the active registry no
    /// longer equals the expected one.
    /// </summary>
    public Task<LoadedCartridgeApplication> LoadFromSelectionAsync(CartridgeModuleProcess process, PackageActiveRegistry expected, CancellationToken ct = default) => LoadCoreAsync(process,expected,ct);

    async Task<LoadedCartridgeApplication> LoadCoreAsync(CartridgeModuleProcess process, PackageActiveRegistry? expected, CancellationToken ct)
    {
        // Only the host and shell processes may host the main program.
        if (process is not (CartridgeModuleProcess.Host or CartridgeModuleProcess.Shell)) throw new PackageException("application_process_invalid");
        // Claimed before the lease is taken, so a load that fails later still uses up the only
        // attempt.
        if (Interlocked.Exchange(ref _attempted,1)!=0) throw new PackageException("application_restart_required");
        // The lease is disposed when this method returns, while the loaded application lives on
        // after it.
        using var lease = await _registry.AcquireActiveAsync(_compatibility, ct) ?? throw new PackageException("module_active_selection_missing");
        // Value comparison: a selection from the lease whose registry differs from the caller's
        // counts as changed.
        var selection = lease.Selection; if (expected != null && selection.Registry != expected) throw new PackageException("package_registry_changed");
        // Single throws InvalidOperationException, not PackageException, when the selection has no
        // Base package or more than one.
        var program = selection.Installed.Single(p=>p.Manifest.Kind==PackageKind.Base);
        // The two process enum types are matched by numeric value. SingleOrDefault throws if the
        // program declares two entries for the same process.
        var entry = program.Manifest.EntryPoints.SingleOrDefault(e=>(int)e.Process==(int)process) ?? throw new PackageException("application_entry_missing");
        // References are preflighted before any entry assembly loads, and cancellation is checked
        // only after that.
        var loader = new VerifiedModuleLoadContext(program, selection.Installed, _shared); loader.PreflightReferences(); ct.ThrowIfCancellationRequested();
        // The modules are prepared against the program's context: the types a module takes from
        // the program (the host's contracts) are then the program's own.
        var prepared = _modules.Prepare(selection, process, loader, ct);
        var assembly = loader.LoadEntry(entry.Assembly); var type = assembly.GetType(entry.Type,false,false);
        // The type must be declared in the entry assembly itself and be public, concrete and
        // non-generic. It must also implement the entry point interface and have a parameterless
        // constructor.
        if (type==null || type.Assembly!=assembly || !type.IsPublic || type.IsAbstract || type.ContainsGenericParameters || !typeof(ICartridgeApplicationEntryPoint).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes)==null) throw new PackageException("application_entry_type_invalid");
        // The instance must report API version 1 together with exactly the manifest's id and
        // version.
        var instance=(ICartridgeApplicationEntryPoint)Activator.CreateInstance(type)!; if (instance.ApiVersion!=1 || instance.PackageId!=program.Manifest.Id || instance.Version!=program.Manifest.Version) throw new PackageException("application_entry_identity_invalid");
        // Module constructors run only now, after the program entry has been created and checked;
        // if any of them throws, the program instance is dropped.
        return new LoadedCartridgeApplication(instance, prepared.Construct(ct), program.Manifest.Id, program.Manifest.Version, assembly.FullName!, loader.Name, selection.Installed);
    }
}
