using LorroVel.ModuleContracts;

namespace LorroVel.Sofa;

internal sealed class SofaRuntimeState
{
    private CartridgeModuleStatus _status;
    /// <summary>
    /// The admin process gets a default status, preview is ready at once, and the controller starts
    /// as running and pending.
    /// </summary>
    public SofaRuntimeState(CartridgeModuleEnvironment environment) => _status = environment.Process == CartridgeModuleProcess.Admin
        ? new(default, null) : environment.Preview ? new(CartridgeModuleReadiness.Ready, "preview")
        : new(CartridgeModuleReadiness.Running, "sofa_start_pending");
    /// <summary>
    /// Volatile access lets readiness polls on other threads see the latest status object.
    /// </summary>
    public CartridgeModuleStatus Status => Volatile.Read(ref _status);
    public void Observe(CartridgeModuleReadiness state, string? detail = null) => Volatile.Write(ref _status, new(state, detail));
}
