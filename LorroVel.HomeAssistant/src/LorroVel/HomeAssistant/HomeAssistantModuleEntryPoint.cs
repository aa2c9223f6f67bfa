/*
 * Registers the Home Assistant cartridge module's services and reports its readiness.
 * RegisterServices accepts only the Shell and Host processes. The Shell process gets just the mode
 * record. The Host process gets the runtime state, journal, environment store and command handler.
 * Outside preview it also gets the worker and the connection, which serves as both the hosted
 * service and the television interface. ReadinessAsync reads the mode record back to pick a
 * status, and it consults the runtime state only for a live host.
 */
using LorroVel.ModuleContracts;
using QualeZo.Windows;
using Microsoft.Extensions.DependencyInjection;
using System.IO;

namespace LorroVel.HomeAssistant;

public sealed class HomeAssistantModuleEntryPoint : ICartridgeModuleEntryPoint
{
    public int ApiVersion => CartridgeModuleApi.Version;
    public string PackageId => "cartridge.home-assistant";
    public string Version => typeof(HomeAssistantModuleEntryPoint).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// Only Host and Shell processes are accepted; Shell registers just the mode record and nothing
    /// else.
    /// </summary>
    public void RegisterServices(IServiceCollection services, CartridgeModuleEnvironment environment)
    {
        if (environment.Process is not CartridgeModuleProcess.Shell and not CartridgeModuleProcess.Host)
            throw new InvalidOperationException("module_process_invalid");
        // The mode record is registered in both processes because ReadinessAsync resolves it in
        // every case.
        services.AddSingleton(new ModuleMode(environment));
        if (environment.Process == CartridgeModuleProcess.Shell) return;
        // The result is discarded; GetFullPath throws for a null or invalid DataRoot, so
        // registration fails early.
        _ = Path.GetFullPath(environment.DataRoot);
        var preview = environment.Preview;
        services.AddSingleton<AgentRuntimeState>();
        services.AddSingleton<CommandJournal>();
        services.AddSingleton<HomeAssistantEnvironmentStore>();
        services.AddSingleton<AgentCommandHandler>();
        // Preview leaves out the worker and the connection, so no hosted service starts and
        // IHomeAssistantTelevision is not registered.
        if (!preview)
        {
            services.AddSingleton<AgentWorker>();
            services.AddSingleton<HomeAssistantConnection>();
            // The hosted service is resolved from the same singleton as IHomeAssistantTelevision
            // below, so both names reach one connection instance.
            services.AddHostedService(provider => provider.GetRequiredService<HomeAssistantConnection>());
        }
        // These interface registrations forward to the concrete singletons, so each interface
        // shares state with its class.
        services.AddSingleton<IAgentRuntimeStatus>(provider => provider.GetRequiredService<AgentRuntimeState>());
        services.AddSingleton<ICommandHistory>(provider => provider.GetRequiredService<CommandJournal>());
        services.AddSingleton<IHomeAssistantEnvironment>(provider => provider.GetRequiredService<HomeAssistantEnvironmentStore>());
        if (!preview)
            services.AddSingleton<IHomeAssistantTelevision>(provider => provider.GetRequiredService<HomeAssistantConnection>());
    }

    /// <summary>
    /// Shell is always Ready, preview is Ready with detail "preview", and the host is Ready only
    /// while the runtime state reports a connection.
    /// </summary>
    public ValueTask<CartridgeModuleStatus> ReadinessAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var mode = services.GetRequiredService<ModuleMode>().Environment;
        if (mode.Process == CartridgeModuleProcess.Shell)
            return ValueTask.FromResult(new CartridgeModuleStatus(CartridgeModuleReadiness.Ready));
        if (mode.Preview)
            return ValueTask.FromResult(new CartridgeModuleStatus(CartridgeModuleReadiness.Ready, "preview"));
        var status = services.GetRequiredService<IAgentRuntimeStatus>();
        // A host that is not in preview is Ready only while the snapshot reports a connection, for
        // example after a heartbeat and before a disconnect.
        return ValueTask.FromResult(new CartridgeModuleStatus(status.Snapshot().Connected
            ? CartridgeModuleReadiness.Ready : CartridgeModuleReadiness.Unavailable));
    }

    private sealed record ModuleMode(CartridgeModuleEnvironment Environment);
}
