namespace QualeZo.Windows;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using QualeZo.Controls;
using System.Runtime.InteropServices;

/// <summary>
/// The running Cartridge front end as the update launcher sees it: a native process with windows
/// that can be asked to close, and ended when it does not.
/// </summary>
internal sealed class NativeUpdateWindow : IUpdateWindow
{
    private readonly System.Diagnostics.Process _process;

    private NativeUpdateWindow(System.Diagnostics.Process process) => _process = process;

    /// <summary>The running Cartridge of this installation, or null when none runs.</summary>
    public static IUpdateWindow? OpenCartridge()
    {
        if (CartridgeProcess.RunningProcessId() is not int id) return null;
        try { return new NativeUpdateWindow(System.Diagnostics.Process.GetProcessById(id)); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Uses Cartridge's own close signal, so it saves and shuts down as from its menu; when that
    /// signal is missing, its windows are sent a close message instead.
    /// </summary>
    public bool Close()
    {
        if (_process.HasExited) return true;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var close = EventWaitHandle.OpenExisting(LorroVel.RalnodorInstallation.Current.Scope("QualeZo.Cartridge.Close"));
                if (close.Set()) return true;
            }
            catch (Exception exception) when (exception is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException) { }
        }
        var requested = false;
        foreach (var window in TopLevelWindows.Of(_process.Id)) requested |= TopLevelWindows.RequestClose(window);
        return requested;
    }

    public bool Terminate()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // An exited process throws here too; it needs no ending.
            return _process.HasExited;
        }
    }

    public bool WaitForExit(int milliseconds) => _process.WaitForExit(milliseconds);

    public void Dispose() => _process.Dispose();
}
