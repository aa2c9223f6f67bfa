using QualeZo.Windows;
using LorroVel.ModuleContracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LorroVel.Store;

public sealed class StoreModuleEntryPoint : ICartridgeModuleEntryPoint
{
    public int ApiVersion => CartridgeModuleApi.Version;

    public string PackageId => "cartridge.store";

    public string Version => typeof(StoreModuleEntryPoint).Assembly.GetName().Version!.ToString(3);

    public void RegisterServices(IServiceCollection services, CartridgeModuleEnvironment environment)
    {
        if (environment.Process is not (CartridgeModuleProcess.Host or CartridgeModuleProcess.Shell))
            throw new InvalidOperationException("module_process_invalid");
        // ModuleMode is registered before the Shell early return, so ReadinessAsync can resolve it
        // in both processes.
        services.AddSingleton(new ModuleMode(environment));
        // The shell process gets only ModuleMode. None of the store services below are registered
        // there.
        if (environment.Process == CartridgeModuleProcess.Shell) return;
        var root = Path.GetFullPath(environment.DataRoot);
        var preview = environment.Preview;
        services.AddSingleton(provider => new StoreHttpClients(StoreEndpointHandler.Read(provider.GetService<IConfiguration>())));
        services.AddSingleton(provider => new FitGirlCatalogProvider(provider.GetRequiredService<StoreHttpClients>().Catalog, provider.GetRequiredService<StoreCatalog>()));
        services.AddSingleton(provider => new TorBoxClient(provider.GetRequiredService<StoreHttpClients>().TorBox, root));
        // The interface forwards to the concrete TorBoxClient singleton, so both resolve to one
        // instance.
        services.AddSingleton<ITorBoxClient>(provider => provider.GetRequiredService<TorBoxClient>());
        services.AddSingleton<IDirectDownloadClient>(provider => new DirectDownloadClient(provider.GetRequiredService<StoreHttpClients>().Direct));
        services.AddSingleton(provider => new FilecryptResolverClient(provider.GetRequiredService<StoreHttpClients>().Catalog));
        // Store:Aria2 names another aria2c executable (a system install outside Windows); the
        // source connections go through the same endpoint settings as the other clients.
        services.AddSingleton<ITransferEngine>(provider => new Aria2TransferEngine(
            provider.GetService<IConfiguration>()?["Store:Aria2"] is { Length: > 0 } aria2 ? aria2 : CartridgePaths.ProgramFile("cartridge.aria2", "aria2c.exe", Path.Combine(CartridgePaths.ApplicationRoot, "Transfer", "aria2c.exe")), root,
            sourceHandler: provider.GetRequiredService<StoreHttpClients>().Route));
        services.AddSingleton(provider => new DownloadManager(root, provider.GetRequiredService<ITorBoxClient>(), provider.GetRequiredService<ITransferEngine>(), provider.GetRequiredService<GameCatalog>(), provider.GetRequiredService<ArchiveLibrary>(), provider.GetRequiredService<StoreCatalog>(), provider.GetRequiredService<IDirectDownloadClient>()));
        // This forwards to the DownloadManager singleton, so the lifecycle view and the manager
        // share state.
        services.AddSingleton<IDownloadLifecycle>(provider => provider.GetRequiredService<DownloadManager>());
        services.AddSingleton<CartridgeStoreService>();
        services.AddSingleton<StoreReleaseMetadataService>();
        if (!preview)
        {
            // The hosted service resolves the registered singleton instead of creating a second
            // instance. Preview mode registers the services but never starts them.
            services.AddHostedService(provider => provider.GetRequiredService<CartridgeStoreService>());
            services.AddHostedService(provider => provider.GetRequiredService<StoreReleaseMetadataService>());
        }
        services.AddSingleton<ICartridgeStoreService>(provider => provider.GetRequiredService<CartridgeStoreService>());
    }

    public ValueTask<CartridgeModuleStatus> ReadinessAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var environment = services.GetRequiredService<ModuleMode>().Environment;
        if (environment.Process == CartridgeModuleProcess.Shell)
            return ValueTask.FromResult(new CartridgeModuleStatus(CartridgeModuleReadiness.Ready));
        // In preview the services exist but no background work runs, so the module reports the
        // common preview status: Ready with detail "preview".
        if (environment.Preview) return ValueTask.FromResult(new CartridgeModuleStatus(CartridgeModuleReadiness.Ready, "preview"));
        // Resolving the store service builds its dependency graph, so a missing registration or a
        // throwing constructor fails readiness here.
        _ = services.GetRequiredService<ICartridgeStoreService>();
        return ValueTask.FromResult(new CartridgeModuleStatus(CartridgeModuleReadiness.Ready));
    }

    private sealed record ModuleMode(CartridgeModuleEnvironment Environment);

    /// <summary>
    /// The endpoint settings (Store:Endpoints) are applied to all three clients, so a configured
    /// loopback stand-in answers for its host wherever the module would contact it.
    /// </summary>
    internal sealed class StoreHttpClients(IReadOnlyDictionary<string, Uri> endpoints) : IDisposable
    {
        public HttpClient Catalog { get; } = new(Route(endpoints, new HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(30) };
        public HttpClient TorBox { get; } = new(Route(endpoints, new HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Redirects are not followed automatically, so the caller sees each redirect response
        /// itself.
        /// </summary>
        public HttpClient Direct { get; } = new(Route(endpoints, new HttpClientHandler { AllowAutoRedirect = false })) { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>Wraps a handler of another client (the transfer engine's) in the same endpoint settings.</summary>
        public HttpMessageHandler Route(HttpMessageHandler inner) => Route(endpoints, inner);
        private static HttpMessageHandler Route(IReadOnlyDictionary<string, Uri> endpoints, HttpMessageHandler inner) =>
            endpoints.Count == 0 ? inner : new StoreEndpointHandler(endpoints, inner);
        /// <summary>
        /// The container disposes this singleton, which releases all three clients together.
        /// </summary>
        public void Dispose()
        {
            Direct.Dispose();
            TorBox.Dispose();
            Catalog.Dispose();
        }
    }
}
