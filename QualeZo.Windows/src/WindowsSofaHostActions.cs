/*
 * Sofa host actions: opening the library through the Cartridge launcher with a null argument, and
 * showing settings from a controller.
 */
using QualeZo.Desktop;

namespace QualeZo.Windows;

internal sealed class WindowsSofaHostActions(ICartridgeLauncher launcher) : ISofaHostActions
{
    private readonly ICartridgeLauncher launcher = launcher;
    public string OpenLibrary() => launcher.Open(null);
    public void ShowSettingsFromController() => App.ShowFromController();
}
