/*
 * Declares what a loaded program gets at start: the running package's identity and folders, its
 * module list and an optional package lifecycle. It also carries calls to resolve program files,
 * register modules into a service collection, query module readiness and report startup. Two
 * records carry module identity and readiness.
 */
using Microsoft.Extensions.DependencyInjection;

namespace LorroVel.ModuleContracts;

/// <summary>
/// The verified start that the package runtime hands to the program entry point.
/// </summary>
public interface ICartridgeApplicationContext
{
    CartridgeModuleProcess Process { get; }

    string PackageId { get; }

    string Version { get; }

    long RegistryRevision { get; }

    string DataRoot { get; }

    string ApplicationRoot { get; }

    bool Preview { get; }

    IReadOnlyList<CartridgeModuleIdentity> Modules { get; }

    /// <summary>
    /// Nullable, so callers must handle a context without a package lifecycle.
    /// </summary>
    ICartridgePackageLifecycle? Packages { get; }

    string ResolveProgramFile(string packageId, string relativePath);

    void RegisterModules(IServiceCollection services);

    ValueTask<IReadOnlyList<CartridgeLoadedModuleStatus>> ModuleReadinessAsync(
        IServiceProvider services,
        CancellationToken cancellationToken = default);

    ValueTask ReportStartedAsync(IServiceProvider services, CancellationToken cancellationToken = default);
}

public sealed record CartridgeModuleIdentity(string PackageId, string Version);

public sealed record CartridgeLoadedModuleStatus(string PackageId, string Version, CartridgeModuleReadiness State);
