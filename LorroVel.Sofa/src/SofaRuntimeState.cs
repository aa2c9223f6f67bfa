using LorroVel.ModuleContracts;

namespace LorroVel.Sofa;

internal sealed class SofaRuntimeState
{
    private CartridgeModuleStatus _status;
    /// <summary>
    /// The shell process gets a default status, preview is ready at once, and the host process starts
    /// as unavailable and pending until the controller loop reports.
    /// </summary>
    public SofaRuntimeState(CartridgeModuleEnvironment environment) => _status = environment.Process == CartridgeModuleProcess.Shell
        ? new(default, null) : environment.Preview ? new(CartridgeModuleReadiness.Ready, "preview")
        : new(CartridgeModuleReadiness.Unavailable, "sofa_start_pending");
    /// <summary>
    /// Volatile access lets readiness polls on other threads see the latest status object.
    /// </summary>
    public CartridgeModuleStatus Status => Volatile.Read(ref _status);
    public void Observe(CartridgeModuleReadiness state, string? detail = null) => Volatile.Write(ref _status, new(state, detail));
}
