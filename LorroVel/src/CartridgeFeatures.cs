namespace LorroVel;

/// <summary>
/// The optional Cartridge modules a device has chosen. The bit values are part of the package
/// plan names ("features-N") and of the installed module mask, so they must never change. Basis
/// is no flag: it is always loaded.
/// </summary>
[Flags]
public enum CartridgeFeatures
{
    None = 0,
    Sofa = 1,
    Store = 2,
    Sharing = 4,
    HomeAssistant = 8,
    /// <summary>The sharing module is shown to users as "Cartridge Hub"; it is the same bit.</summary>
    Hub = Sharing
}
