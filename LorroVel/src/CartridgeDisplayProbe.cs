using System.Security.Cryptography;
using System.Text;

namespace LorroVel;

/// <summary>Lists the displays Windows currently drives, with their desktop placement.</summary>
public static class CartridgeDisplayProbe
{
    /// <summary>
    /// The active displays, primary first and then left to right. A display whose monitor path
    /// contains <paramref name="televisionHardwareId"/> (its EDID/PnP id) is the television. Other
    /// operating systems have no such inventory and get an empty list.
    /// </summary>
    public static IReadOnlyList<ConnectedDisplay> Connected(string televisionHardwareId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(televisionHardwareId);
        return CartridgeDisplayTopology.Connected(televisionHardwareId)
            .OrderByDescending(display => display.IsPrimary).ThenBy(display => display.X).ThenBy(display => display.Y)
            .ToArray();
    }

    /// <summary>
    /// Monitors that are connected but switched out of the desktop, so they can be offered for
    /// putting back. Their position and size are zero and they have no device name.
    /// </summary>
    public static IReadOnlyList<ConnectedDisplay> Inactive(string televisionHardwareId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(televisionHardwareId);
        return CartridgeDisplayTopology.Inactive(televisionHardwareId);
    }

    /// <summary>
    /// A display's stable id: "monitor_" and the first 16 hex digits of the SHA-256 of its
    /// monitor device path, which stays the same across ports and reboots for one monitor.
    /// </summary>
    public static string IdFor(string monitorPath) =>
        "monitor_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(monitorPath.ToUpperInvariant())))[..16];
}
