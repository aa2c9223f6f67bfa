/*
 * Versioned application snapshot with an optional dashboard layout and two nullable television
 * flags that combine below.
 */
using System.Text.Json.Serialization;

namespace QualeZo.Contracts;

public sealed record ApplicationCatalog(
    int ProtocolVersion,
    string Revision,
    DateTimeOffset ObservedAtUtc,
    IReadOnlyList<ApplicationCatalogEntry> Applications,
    IReadOnlyList<DashboardLayoutEntry>? Layout = null,
    bool? CartridgeOpensOnTelevision = null,
    bool? CartridgeAutomaticTelevisionPowerOn = null)
{
    /// <summary>
    /// True unless either flag is explicitly false, so null counts as yes (null, true gives true).
    /// JsonIgnore keeps this derived value out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool PrepareCartridgeTelevision =>
        CartridgeOpensOnTelevision != false && CartridgeAutomaticTelevisionPowerOn != false;
}
