/*
 * Finds a game's top-level window and focuses it or asks it to close, all through TopLevelWindows.
 * Find keeps the candidate processes whose executable path equals the game's start file, and also
 * any process whose path cannot be read. ExecutablePath reads that path with OpenProcess and
 * QueryFullProcessImageName on Windows, and from the process's main module elsewhere. Off Windows,
 * Find returns 0, which TryFocus and RequestClose then pass on.
 */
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
    /// <summary>
    /// Query-limited-information access right, the access QueryFullProcessImageName needs.
    /// </summary>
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
                // A process that has exited, or whose main module cannot be read, gives null
                // instead of an exception.
                return null;
            }
        }
        var handle = OpenProcess(QueryLimitedInformation, false, processId);
        if (handle == 0) return null;
        try
        {
            // 32768 characters holds the longest extended-length path. size goes in as the buffer
            // capacity and comes back as the number of characters written, which bounds ToString.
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
        var processIds = new HashSet<int>();
        foreach (var process in CartridgeGameRuntime.Candidates(game))
        {
            using (process)
            {
                var path = ExecutablePath(process.Id);
                // An unreadable path keeps the process rather than dropping it. A readable path
                // must equal the game's launch reference, ignoring case.
                if (path is null || MatchesGame(path, game)) processIds.Add(process.Id);
            }
        }
        // The first window found for any kept process is returned; none gives 0.
        return TopLevelWindows.Of(processIds).FirstOrDefault();
    }

    /// <summary>True when a process's program file is the game's start file.</summary>
    public static bool MatchesGame(string processPath, Game game) =>
        processPath.Equals(game.LaunchReference, StringComparison.OrdinalIgnoreCase);

    public static bool TryFocus(Game game) => TopLevelWindows.Focus(Find(game));

    public static bool RequestClose(Game game) => TopLevelWindows.RequestClose(Find(game));

    public static void AllowActivation(int processId)
    {
        // Lets that process take the foreground later, which Windows could otherwise refuse it.
        if (OperatingSystem.IsWindows()) AllowSetForegroundWindow((uint)processId);
    }

    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);
}
