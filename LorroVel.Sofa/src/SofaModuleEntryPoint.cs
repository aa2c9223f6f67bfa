/*
 * Registers the sofa module's services and reports its readiness. Every process gets one
 * SofaRuntimeState, but only the host process gets the input actions and the controller service.
 * That service is built once and exposed both as IDesktopControllerService and, outside preview,
 * as a hosted service, so all three resolve to the same instance. Readiness reads its status from
 * the runtime state.
 */
using Microsoft.Extensions.DependencyInjection;
using QualeZo.Desktop;
using LorroVel.ModuleContracts;

namespace LorroVel.Sofa;

public sealed class SofaModuleEntryPoint : ICartridgeModuleEntryPoint
{
    public int ApiVersion => CartridgeModuleApi.Version;
    public string PackageId => "cartridge.sofa";
    public string Version { get { var v = typeof(SofaModuleEntryPoint).Assembly.GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; } }

    public void RegisterServices(IServiceCollection services, CartridgeModuleEnvironment environment)
    {
        // Only process values 0 and 1 are accepted; any other value stops registration.
        if ((int)environment.Process is < 0 or > 1) throw new InvalidOperationException("sofa_process_invalid");
        services.AddSingleton(new SofaRuntimeState(environment));
        if (environment.Process != CartridgeModuleProcess.Host) return;

        services.AddSingleton<WindowsDesktopInputActions>();
        // A factory is used so RuntimeState is set to the same singleton state that ReadinessAsync
        // reads.
        services.AddSingleton<DesktopControllerService>(p => new DesktopControllerService(
            p.GetRequiredService<WindowsDesktopInputActions>(),
            p.GetRequiredService<ISofaHostActions>(),
            environment,
            p.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DesktopControllerService>>())
        { RuntimeState = p.GetRequiredService<SofaRuntimeState>() });
        services.AddSingleton<IDesktopControllerService>(p => p.GetRequiredService<DesktopControllerService>());
        if (!environment.Preview) services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(p => p.GetRequiredService<DesktopControllerService>());
    }

    public ValueTask<CartridgeModuleStatus> ReadinessAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked once, before the status is read synchronously.
        return ValueTask.FromResult(services.GetRequiredService<SofaRuntimeState>().Status);
    }
}
