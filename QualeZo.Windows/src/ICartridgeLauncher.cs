using LorroVel;

namespace QualeZo.Windows;

public interface ICartridgeLauncher
{
    /// <summary>
    /// Sets the Agent launch preference and returns the product data state.
    /// </summary>
    string OpenDataStatus() => Open(null);
    /// <summary>
    /// A null display id leaves display choice to the launcher.
    /// </summary>
    string Open(string? displayId = null);
    /// <summary>
    /// Stops Cartridge when an agent owns it and reports whether detached Cartridge support is
    /// installed for the desktop default. It never invokes a portable-store maintenance
    /// command: that library's uninstaller may remove installed games during normal fallback.
    /// </summary>
    Task<string> CloseAsync(CancellationToken cancellationToken = default);
}
