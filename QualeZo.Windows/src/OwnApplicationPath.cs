using LorroVel;

namespace QualeZo.Windows;

/// <summary>
/// The program files of this installation: the Kit (this host) and the Cartridge front end,
/// both in the application root.
/// </summary>
public static class OwnApplicationPath
{
    private static string Executable(string name) =>
        Path.Combine(CartridgePaths.ApplicationRoot, OperatingSystem.IsWindows() ? name + ".exe" : name);

    public static string Kit => Executable("QualeZo.Windows");

    public static string Cartridge => Executable(CartridgeProcess.Name);

    public static bool IsKit(string? path) => Same(path, Kit);

    public static bool IsCartridge(string? path) => Same(path, Cartridge);

    public static bool IsOwn(string? path) => IsKit(path) || IsCartridge(path);

    private static bool Same(string? path, string own) =>
        !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && RalnodorInstallation.Same(path, own);
}
