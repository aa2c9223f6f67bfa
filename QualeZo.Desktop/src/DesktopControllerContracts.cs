namespace QualeZo.Desktop;

/// <summary>
/// What the Sofa module may ask of the host: open the Cartridge library (the launcher's reply
/// text) and bring the Kit window forward.
/// </summary>
public interface ISofaHostActions
{
    string OpenLibrary();
    void ShowSettingsFromController();
}

/// <summary>
/// Desktop control through a game controller ("Windows-styring"), implemented by the Sofa module.
/// </summary>
public interface IDesktopControllerService
{
    DesktopControlState State();
    DesktopControlState SetEnabled(bool enabled);
}
