/*
 * Runs one catalog synchronization outside the normal application. It registers the store and game
 * catalogs and resolves the basis and sharing modules at version 0.2.0 with the sharing feature.
 * It then registers the bundled modules and blocks on the shared catalog service's sync. Run
 * returns 0 and prints the service message on success, or prints the exception type and returns 1
 * for the listed failures.
 */
using LorroVel;
using LorroVel.ModuleContracts;
using Microsoft.Extensions.DependencyInjection;

namespace QualeZo.Windows;

/// <summary>
/// Engangskørsel af samme tynde katalogsti som opdaterings- og vedligeholdelsesopgaven bruger.
/// </summary>
public static class CatalogMaintenanceCommand
{
    public static int Run()
    {
        var services = new ServiceCollection();
        services.AddSingleton(new StoreCatalog(CartridgePaths.DataRoot));
        services.AddSingleton(new GameCatalog(CartridgePaths.Catalog, CartridgePaths.DataRoot));
        var plan = CartridgeModules.Resolve(new[]
        {
            CartridgeModules.Definition("basis", "0.2.0"),
            CartridgeModules.Definition("sharing", "0.2.0")
        }, CartridgeFeatures.Sharing);
        BundledCartridgeModules.Register(services, plan, CartridgePaths.DataRoot, true);
        using var provider = services.BuildServiceProvider();
        var service = provider.GetRequiredService<ISharedCatalogService>();
        try
        {
            // Caps the sync at ten minutes; expiry surfaces as OperationCanceledException, which
            // the filter below turns into exit code 1.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            // GetAwaiter().GetResult rethrows the original exception rather than an
            // AggregateException, so the type filter below can match it.
            service.SyncAsync(timeout.Token, true).GetAwaiter().GetResult();
            Console.WriteLine(service.Message);
            return 0;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidDataException or
            OperationCanceledException or System.Text.Json.JsonException or InvalidOperationException or
            PlatformNotSupportedException)
        {
            Console.WriteLine("Synkronisering kunne ikke afsluttes (" + ex.GetType().Name + "). Gemte data er bevaret.");
            return 1;
        }
    }
}
