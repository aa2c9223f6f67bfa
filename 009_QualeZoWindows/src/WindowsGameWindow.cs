using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using LorroVel;

namespace QualeZo.Windows;

/// <summary>
/// Finds, focuses and closes a game's top-level window. Window calls are Windows-only; elsewhere
/// there is no window to find and the executable path comes from the process itself.
/// </summary>
public static class WindowsGameWindow
{
    private const int RestoreCommand = 9;
    private const uint CloseMessage = 0x0010;
    private const uint QueryLimitedInformation = 0x1000;

    public static string? ExecutablePath(int processId)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                return process.MainModule?.FileName;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return null;
            }
        }
        var handle = OpenProcess(QueryLimitedInformation, false, processId);
        if (handle == 0) return null;
        try
        {
            var buffer = new StringBuilder(32768);
            var size = buffer.Capacity;
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>The first visible top-level window of one of the game's processes, or 0.</summary>
    public static nint Find(Game game)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        var processIds = new HashSet<uint>();
        foreach (var process in CartridgeGameRuntime.Candidates(game))
        {
            using (process)
            {
                var path = ExecutablePath(process.Id);
                if (path is null || path.Equals(game.LaunchReference, StringComparison.OrdinalIgnoreCase))
                    processIds.Add((uint)process.Id);
            }
        }
        if (processIds.Count == 0) return 0;
        nint found = 0;
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var owner);
            if (!processIds.Contains(owner) || !IsWindowVisible(window) || GetWindow(window, 4) != 0) return true;
            found = window;
            return false;
        }, 0);
        return found;
    }

    public static bool TryFocus(Game game)
    {
        var window = Find(game);
        if (window == 0) return false;
        if (IsIconic(window)) ShowWindow(window, RestoreCommand);
        return SetForegroundWindow(window);
    }

    public static bool RequestClose(Game game)
    {
        var window = Find(game);
        return window != 0 && PostMessage(window, CloseMessage, 0, 0);
    }

    public static void AllowActivation(int processId)
    {
        if (OperatingSystem.IsWindows()) AllowSetForegroundWindow((uint)processId);
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);
}
