/*
 * Decides whether to apply the "internal" OnCloseDisplay setting. This holds only outside a
 * television session, and only while both a television and a non-television display are connected.
 * A connected-display topology must be seen on two consecutive calls before it fires, and it fires
 * once per topology.
 */
using System.Collections.Generic;
using System.Linq;
using LorroVel;

namespace QualeZo.Windows;

internal sealed class CartridgePcDisplayGuard
{
    private string? _observed;
    private string? _attempted;

    public bool ShouldApply(
        CartridgeLifecycleSettings settings,
        bool televisionSession,
        IReadOnlyList<LocalDisplay> displays)
    {
        var connected = displays.Where(display => display.IsConnected).ToArray();
        if (televisionSession ||
            settings.OnCloseDisplay != "internal" ||
            !connected.Any(display => !display.IsTelevision) ||
            !connected.Any(display => display.IsTelevision))
        {
            // Resetting both fields means a later return to the same topology must be observed
            // again.
            _observed = _attempted = null;
            return false;
        }

        // Sorting by Id makes the key independent of enumeration order, e.g. "A:…|B:…".
        var topology = string.Join("|", connected.OrderBy(display => display.Id)
            .Select(display => $"{display.Id}:{display.DeviceName}:{display.Primary}:{display.Width}:{display.Height}"));
        if (_observed != topology)
        {
            _observed = topology;
            return false;
        }

        if (_attempted == topology) return false;
        _attempted = topology;
        return true;
    }
}
