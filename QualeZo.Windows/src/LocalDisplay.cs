namespace QualeZo.Windows;

/// <summary>
/// Width and Height are in pixels; Primary marks the desktop's main output.
/// </summary>
public sealed record LocalDisplay(string Id, string Name, string DeviceName, bool Primary, int Width, int Height,
    // Whether the driver currently has the output driven: a connected but deactivated panel is
    // offered in the Launchpad to put back in the desktop, not to route games to.
    bool IsConnected = true,
    bool IsTelevision = false);
