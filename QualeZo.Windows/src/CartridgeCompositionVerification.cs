/*
 * Builds a preview-mode dependency-injection container with build and scope validation, resolves
 * the coordinator, and prints JSON naming the assemblies that supply key services, then returns 0.
 * RunBundled takes its data root from an environment variable and loads the bundled module plan.
 * Run takes the root from the supplied context and the plan from the current binding, then runs
 * readiness and started reporting. Both methods dispose the provider synchronously in finally,
 * even when resolution throws.
 */
using System.Text.Json;
using LorroVel;
using LorroVel.ModuleContracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace QualeZo.Windows;

internal static class CartridgeCompositionVerification
{
    public static int RunBundled()
    {
        var root=Environment.GetEnvironmentVariable("QUALEZO_CARTRIDGE_PREVIEW_ROOT");
        // A missing, blank or relative root throws before any service is registered.
        if(string.IsNullOrWhiteSpace(root)||!Path.IsPathFullyQualified(root))throw new InvalidOperationException("An explicit isolated preview root is required.");
        var services=new ServiceCollection();
        services.AddLogging();
        // Points Agent:Database at agent.sqlite under the root, so root C:\p gives
        // C:\p\agent.sqlite.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string,string?>{["Agent:Database"]=Path.Combine(root,"agent.sqlite")}).Build());
        var plan=CartridgeModuleSelection.LoadBundled(root);
        CartridgeWindowsBootstrap.Add(services,plan,preview:true,root);
        // With validation on, a missing registration or a scoped service taken from the root fails
        // here, not on first use.
        var provider=services.BuildServiceProvider(new ServiceProviderOptions{ValidateOnBuild=true,ValidateScopes=true});
        try
        {
            // Resolving the coordinator builds its whole dependency graph; the instance itself is
            // discarded.
            provider.GetRequiredService<CartridgeCoordinator>();
            // GetService gives null for an unregistered interface, so entries can be null and are
            // written as JSON null.
            string?[] assemblies=[provider.GetService<ICartridgeStoreService>()?.GetType().Assembly.GetName().Name,
                provider.GetService<ISharedCatalogService>()?.GetType().Assembly.GetName().Name,
                provider.GetService<IAgentRuntimeStatus>()?.GetType().Assembly.GetName().Name,
                provider.GetService<QualeZo.Desktop.IDesktopControllerService>()?.GetType().Assembly.GetName().Name];
            Console.WriteLine(JsonSerializer.Serialize(new{modules=plan.Active.Select(m=>new{m.Id,m.Version}),assemblies}));
            return 0;
        }
        finally
        {
            provider.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    public static int Run(ICartridgeApplicationContext context)
    {
        // Only a preview context is accepted, which matches the preview flag passed to bootstrap.
        if(!context.Preview)throw new InvalidOperationException("Preview required.");
        var services=new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string,string?>{["Agent:Database"]=Path.Combine(context.DataRoot,"agent.sqlite")}).Build());
        CartridgeWindowsBootstrap.Add(services,CartridgeApplicationBinding.Current.Plan,preview:true,context.DataRoot,context);
        var provider=services.BuildServiceProvider(new ServiceProviderOptions{ValidateOnBuild=true,ValidateScopes=true});
        try
        {
            provider.GetRequiredService<CartridgeCoordinator>();
            // Readiness is read before the started report, and both async calls are blocked on
            // synchronously.
            var readiness=context.ModuleReadinessAsync(provider).AsTask().GetAwaiter().GetResult();
            context.ReportStartedAsync(provider).AsTask().GetAwaiter().GetResult();
            // CartridgePipeHost is the only hosted service allowed; any other registered one makes
            // the run throw.
            if(provider.GetServices<IHostedService>().Any(s=>s is not CartridgePipeHost))throw new InvalidOperationException("Preview started an optional worker.");
            Console.WriteLine(JsonSerializer.Serialize(new{host=typeof(CartridgeWindowsEntryPoint).Assembly.GetName().Name,
                loadContext=System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(CartridgeWindowsEntryPoint).Assembly)!.Name,
                modules=readiness.Select(s=>new{s.PackageId,s.Version,State=s.State.ToString()}),
                store=provider.GetService<ICartridgeStoreService>()?.GetType().Assembly.GetName().Name,
                catalog=provider.GetService<ISharedCatalogService>()?.GetType().Assembly.GetName().Name,
                status=provider.GetService<IAgentRuntimeStatus>()?.GetType().Assembly.GetName().Name}));
            return 0;
        }
        finally
        {
            provider.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
