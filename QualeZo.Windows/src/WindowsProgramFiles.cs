/*
 * Resolves the ludusavi and aria2c executables through CartridgePaths.ProgramFile, passing a key,
 * a relative path and a path under the app's base directory.
 */
using LorroVel;
using System.IO;
namespace QualeZo.Windows;
internal static class WindowsProgramFiles
{
    public static string Ludusavi => CartridgePaths.ProgramFile("cartridge.archives", "ludusavi/ludusavi.exe", Path.Combine(AppContext.BaseDirectory, "Cartridge", "ludusavi", "ludusavi.exe"));
    public static string Aria2 => CartridgePaths.ProgramFile("cartridge.aria2", "aria2c.exe", Path.Combine(AppContext.BaseDirectory, "Transfer", "aria2c.exe"));
}
