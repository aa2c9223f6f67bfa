/*
 * Contract for module packages: register services into a dependency-injection collection for a
 * given environment, and report readiness through a service provider; CartridgeModuleApi.Version
 * holds the API number.
 */
using Microsoft.Extensions.DependencyInjection;

namespace LorroVel.ModuleContracts;

public interface ICartridgeModuleEntryPoint
{
    int ApiVersion { get; }

    string PackageId { get; }

    string Version { get; }

    void RegisterServices(IServiceCollection services, CartridgeModuleEnvironment environment);

    ValueTask<CartridgeModuleStatus> ReadinessAsync(IServiceProvider services, CancellationToken cancellationToken);
}

public static class CartridgeModuleApi
{
    public const int Version = 1;
}
