namespace LorroVel;

/// <summary>The displays the Cartridge window can be opened on, connected or remembered.</summary>
public interface ICartridgeDisplayCatalog
{
    IReadOnlyList<DisplayChoice> List();
}
