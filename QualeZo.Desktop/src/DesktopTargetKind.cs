namespace QualeZo.Desktop;

/// <summary>
/// What a workflow step or a target choice acts on. The first five names match
/// QualeZo.Contracts.ApplicationTargetType value for value: Computer is a wake target, MediaPlayer a
/// TV, Cartridge the game front end and Kit the Cartridge settings window (target id "kit").
/// VideoApp and CameraApp are application kinds that need no executable path.
/// </summary>
public enum DesktopTargetKind
{
    Computer,
    MediaPlayer,
    Application,
    Cartridge,
    Kit,
    VideoApp,
    CameraApp
}
