/*
 * Holds the constructed module entry points for one process and drives their two lifecycle calls.
 * RegisterServices runs once, and ReadinessAsync may follow any number of times, but only after
 * registration has succeeded. _registered records 0 before registration, 1 while it runs, 2 after
 * success and 3 after a failure.
 */
using Microsoft.Extensions.DependencyInjection;
using LorroVel.ModuleContracts;
using LorroVel.Packaging;

namespace LorroVel.ModuleRuntime;

public sealed record LoadedCartridgeModule(
    string PackageId,
    string Version,
    ICartridgeModuleEntryPoint EntryPoint
);

public sealed class LoadedCartridgeModules
{
    /// <summary>
    /// Readiness checks this value and proceeds only when it is 2.
    /// </summary>
    int _registered;

    internal LoadedCartridgeModules(PackageActiveRegistry registry, CartridgeModuleProcess process, IReadOnlyList<LoadedCartridgeModule> modules)
    {
        Registry=registry; Process=process; Modules=modules;
    }

    public PackageActiveRegistry Registry { get; }
    public CartridgeModuleProcess Process { get; }
    public IReadOnlyList<LoadedCartridgeModule> Modules { get; }

    public void RegisterServices(IServiceCollection services, string dataRoot, bool preview)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)||!Path.IsPathFullyQualified(dataRoot)) throw new PackageException("module_data_root_invalid");
        // Claimed only after the data root passes, so a bad root leaves registration possible.
        if (Interlocked.Exchange(ref _registered,1)!=0) throw new PackageException("module_restart_required");
        var env=new CartridgeModuleEnvironment(Process, Path.GetFullPath(dataRoot), preview);
        // Modules register in list order. If any throws, the state becomes 3, and both a retry and
        // any later readiness call fail.
        try { foreach(var module in Modules) module.EntryPoint.RegisterServices(services, env); Volatile.Write(ref _registered,2);}
        catch {Volatile.Write(ref _registered,3);throw;}
    }

    public async Task<IReadOnlyList<PackageRuntimeReadiness>> ReadinessAsync(IServiceProvider services, CancellationToken ct = default)
    {
        if (Volatile.Read(ref _registered)!=2) throw new PackageException("module_not_registered");
        var result = new List<PackageRuntimeReadiness>();
        foreach(var module in Modules)
        {
            var status = await module.EntryPoint.ReadinessAsync(services, ct);
            // A null status, or a state outside the three known values, throws
            // module_readiness_invalid.
            var state = status?.State switch
            {
                CartridgeModuleReadiness.Ready=>"ready",
                CartridgeModuleReadiness.SetupRequired=>"setup",
                CartridgeModuleReadiness.Unavailable=>"unavailable",
                _=>throw new PackageException("module_readiness_invalid")
            };
            // Results keep module order, one entry per module.
            result.Add(new(module.PackageId,module.Version,state));
        }
        return Array.AsReadOnly(result.ToArray());
    }
}
