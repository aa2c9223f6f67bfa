/*
 * Registers this sharing module's services according to the kind of process it is loaded into, and
 * reports the module's readiness. The Shell process gets only a private record holding the
 * environment. The Host process also gets one SharedCatalogService singleton, exposed through
 * ISharedCatalogService and, outside preview, started as a hosted service. ReadinessAsync reads
 * that record first, so it never resolves the catalog service in Shell.
 */
using System.Net;
using QualeZo;
using QualeZo.Windows;
using LorroVel.ModuleContracts;
using Microsoft.Extensions.DependencyInjection;

namespace LorroVel.Sharing;

public sealed class SharingModuleEntryPoint : ICartridgeModuleEntryPoint
{
    /// <summary>
    /// Private record that lets ReadinessAsync recover the registration environment from the
    /// container.
    /// </summary>
    private sealed record ModuleMode(CartridgeModuleEnvironment Environment);

    public int ApiVersion => CartridgeModuleApi.Version;
    public string PackageId => "cartridge.sharing";
    public string Version => typeof(SharingModuleEntryPoint).Assembly.GetName().Version!.ToString(3);

    public void RegisterServices(IServiceCollection services, CartridgeModuleEnvironment environment)
    {
        // Any process other than Shell or Host throws before anything is registered.
        if (environment.Process is not CartridgeModuleProcess.Shell and not CartridgeModuleProcess.Host)
            throw new InvalidOperationException("module_process_invalid");
        services.AddSingleton(new ModuleMode(environment));
        // The Shell process gets only ModuleMode, so ReadinessAsync must return before resolving the
        // catalog service there.
        if (environment.Process == CartridgeModuleProcess.Shell) return;
        // A relative DataRoot is resolved against the current directory at registration time.
        var dataRoot = Path.GetFullPath(environment.DataRoot);
        var preview = environment.Preview;
        services.AddSingleton(provider => {
            // GetRequiredService throws if either catalog is not registered.
            var store = provider.GetRequiredService<StoreCatalog>();
            var games = provider.GetRequiredService<GameCatalog>();
            // With AllowAutoRedirect off, redirect responses come back to the service instead of
            // being followed.
            var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip }) { Timeout = TimeSpan.FromSeconds(30) };
            return new SharedCatalogService(store, games, http, null, dataRoot);
        });
        // Both the hosted service and the interface resolve the same singleton, so the started
        // instance is the one consumers use; in preview it is never started.
        if (!preview) services.AddHostedService(provider => provider.GetRequiredService<SharedCatalogService>());
        services.AddSingleton<ISharedCatalogService>(provider => provider.GetRequiredService<SharedCatalogService>());
    }

    public ValueTask<CartridgeModuleStatus> ReadinessAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var environment = services.GetRequiredService<ModuleMode>().Environment;
        if (environment.Process == CartridgeModuleProcess.Shell)
            return ValueTask.FromResult(new CartridgeModuleStatus(CartridgeModuleReadiness.Ready));
        if (environment.Preview) return ValueTask.FromResult(new CartridgeModuleStatus(CartridgeModuleReadiness.Ready, "preview"));
        // A service that is not Enabled yields SetupRequired.
        return ValueTask.FromResult(new CartridgeModuleStatus(services.GetRequiredService<ISharedCatalogService>().Enabled ? CartridgeModuleReadiness.Ready : CartridgeModuleReadiness.SetupRequired));
    }
}
