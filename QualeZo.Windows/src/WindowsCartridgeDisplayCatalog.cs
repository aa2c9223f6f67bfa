using LorroVel;

namespace QualeZo.Windows;

/// <summary>
/// The displays offered to Cartridge and its settings: every display the platform lists, including
/// remembered and switched-off ones, which are marked as not connected.
/// </summary>
public sealed class WindowsCartridgeDisplayCatalog(IWindowsPlatform platform) : ICartridgeDisplayCatalog
{
    public IReadOnlyList<DisplayChoice> List() => platform.GetDisplays()
        .Select(display => new DisplayChoice(display.Id, display.Name, display.Width, display.Height,
            display.IsConnected, display.IsTelevision, display.Primary))
        .ToArray();
}
