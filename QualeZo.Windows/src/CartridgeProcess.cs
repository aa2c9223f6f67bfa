using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QualeZo.Windows;

/// <summary>
/// Finds the running Cartridge front end of this installation: a process with the front end's
/// name whose program file is <see cref="OwnApplicationPath.Cartridge"/>.
/// </summary>
public static class CartridgeProcess
{
    public const string Name = "LorroVel";

    public static bool IsRunning() => RunningProcessId() is not null;

    public static int? RunningProcessId()
    {
        var processes = Process.GetProcessesByName(Name);
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited && OwnApplicationPath.IsCartridge(WindowsGameWindow.ExecutablePath(process.Id)))
                        return process.Id;
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            return null;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>True when the front end runs but its window is minimized or behind another window.</summary>
    public static bool NeedsRestoring()
    {
        if (!OperatingSystem.IsWindows() || RunningProcessId() is not int id) return false;
        using var process = Process.GetProcessById(id);
        var window = process.MainWindowHandle;
        return window != 0 && (IsIconic(window) || GetForegroundWindow() != window);
    }

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
