using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QualeZo.Windows;

/// <summary>
/// The visible, unowned top-level windows of processes, and the moves, focus and close requests the
/// platform and the update launcher make on them. Everything is Windows-only; elsewhere no window is
/// ever found.
/// </summary>
internal static class TopLevelWindows
{
    private const uint OwnerWindow = 4;
    private const uint CloseMessage = 0x0010;
    private const int Restore = 9;
    private const uint NoZOrder = 0x0004;
    private const uint NoActivate = 0x0010;

    /// <summary>The visible top-level windows owned by any of <paramref name="processIds"/>, in z-order.</summary>
    public static IReadOnlyList<nint> Of(IReadOnlySet<int> processIds)
    {
        if (!OperatingSystem.IsWindows() || processIds.Count == 0) return [];
        var windows = new List<nint>();
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var owner);
            if (processIds.Contains((int)owner) && IsWindowVisible(window) && GetWindow(window, OwnerWindow) == 0)
                windows.Add(window);
            return true;
        }, 0);
        return windows;
    }

    public static IReadOnlyList<nint> Of(int processId) => Of(new HashSet<int> { processId });

    /// <summary>
    /// The ids of running processes whose program file is <paramref name="executablePath"/>,
    /// compared without regard to case.
    /// </summary>
    public static IReadOnlySet<int> ProcessesOf(string executablePath)
    {
        var ids = new HashSet<int>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
        {
            using (process)
            {
                try
                {
                    if (!process.HasExited && string.Equals(WindowsGameWindow.ExecutablePath(process.Id), executablePath, StringComparison.OrdinalIgnoreCase))
                        ids.Add(process.Id);
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        return ids;
    }

    /// <summary>Restores a minimized window and brings it to the front.</summary>
    public static bool Focus(nint window)
    {
        if (!OperatingSystem.IsWindows() || window == 0) return false;
        if (IsIconic(window)) ShowWindow(window, Restore);
        return SetForegroundWindow(window);
    }

    /// <summary>Asks a window to close, as its close button would.</summary>
    public static bool RequestClose(nint window) =>
        OperatingSystem.IsWindows() && window != 0 && PostMessage(window, CloseMessage, 0, 0);

    /// <summary>
    /// Moves a window onto a display. With <paramref name="fill"/> it covers the whole display;
    /// otherwise it keeps its size (shrunk to fit) and is centred on it.
    /// </summary>
    public static void MoveTo(nint window, int x, int y, int width, int height, bool fill)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
        // A maximized or minimized window ignores a new position, so it is restored first.
        if (IsIconic(window) || IsZoomed(window)) ShowWindow(window, Restore);
        int left = x, top = y, windowWidth = width, windowHeight = height;
        if (!fill)
        {
            if (!GetWindowRect(window, out var rectangle))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "window_position_unavailable");
            windowWidth = Math.Min(rectangle.Right - rectangle.Left, width);
            windowHeight = Math.Min(rectangle.Bottom - rectangle.Top, height);
            left = x + (width - windowWidth) / 2;
            top = y + (height - windowHeight) / 2;
        }
        if (!SetWindowPos(window, 0, left, top, windowWidth, windowHeight, NoZOrder | NoActivate))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "window_move_failed");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rectangle { public int Left, Top, Right, Bottom; }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetWindowRect(nint window, out Rectangle rectangle);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
}
