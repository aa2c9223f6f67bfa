using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QualeZo.Windows;

/// <summary>
/// Locks, shuts down or restarts this Windows session. Shutdown and restart go through the system's
/// own shutdown.exe, which holds the shutdown privilege itself.
/// </summary>
public sealed class LocalPowerActions : ILocalPowerActions
{
    public Task LockAsync(CancellationToken ct)
    {
        RequireWindows();
        ct.ThrowIfCancellationRequested();
        // LockWorkStation only asks for the lock; false means the request itself was refused.
        if (!LockWorkStation()) throw new Win32Exception(Marshal.GetLastWin32Error(), "windows_lock_failed");
        return Task.CompletedTask;
    }

    public Task ShutdownAsync(CancellationToken ct) => RunShutdownAsync("/s", ct);

    public Task RestartAsync(CancellationToken ct) => RunShutdownAsync("/r", ct);

    private static async Task RunShutdownAsync(string mode, CancellationToken ct)
    {
        RequireWindows();
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        start.ArgumentList.Add(mode);
        start.ArgumentList.Add("/t");
        start.ArgumentList.Add("0");
        using var process = Process.Start(start) ?? throw new InvalidOperationException("windows_shutdown_failed");
        await process.WaitForExitAsync(ct);
        // shutdown.exe returns as soon as Windows has accepted the request; a non-zero code is a
        // refusal, for example another shutdown already in progress.
        if (process.ExitCode != 0)
            throw new Win32Exception(process.ExitCode, mode == "/r" ? "windows_restart_failed" : "windows_shutdown_failed");
    }

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();
}
