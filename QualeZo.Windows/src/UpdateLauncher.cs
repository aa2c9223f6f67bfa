namespace QualeZo.Windows;
using Avalonia.Controls;
using System.Security.Cryptography;
using System.Text.Json;
public interface IUpdateLauncher{void Launch(string installerPath,Version targetVersion,string kitPage);}
/// <summary>
/// Close and Terminate report success, so a caller can escalate when a polite close fails.
/// </summary>
internal interface IUpdateWindow:IDisposable{bool Close();bool Terminate();bool WaitForExit(int milliseconds);}

/// <summary>
/// Starts a downloaded installer. Cartridge is closed first (its program file is replaced too), the
/// restart snapshot is saved so the Kit returns to the same page and reopens Cartridge afterwards,
/// and the Kit then exits so the installer can replace it.
/// </summary>
public sealed class WindowsUpdateLauncher : IUpdateLauncher
{
    private static readonly int PoliteCloseMilliseconds = 15_000;
    private static readonly int TerminateMilliseconds = 5_000;
    private readonly Func<IUpdateWindow?> _openCartridge;
    private readonly Action _exitKit;

    public WindowsUpdateLauncher() : this(NativeUpdateWindow.OpenCartridge, QualeZo.Desktop.App.RequestExitForUpdate) { }

    internal WindowsUpdateLauncher(Func<IUpdateWindow?> openCartridge, Action exitKit)
    {
        _openCartridge = openCartridge;
        _exitKit = exitKit;
    }

    public void Launch(string installerPath, Version targetVersion, string kitPage)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
        var installer = Path.GetFullPath(installerPath);
        if (!File.Exists(installer)) throw new FileNotFoundException("update_installer_missing", installer);
        var cartridgeWasOpen = false;
        using (var cartridge = _openCartridge())
        {
            if (cartridge is not null)
            {
                cartridgeWasOpen = true;
                Close(cartridge);
            }
        }
        var root = UpdateRestartState.DefaultRoot;
        UpdateRestartState.Save(root, new UpdateRestartSnapshot(
            targetVersion.ToString(), DateTimeOffset.UtcNow, cartridgeWasOpen, string.IsNullOrWhiteSpace(kitPage) ? "settings" : kitPage));
        try
        {
            // The installer shows its progress but asks nothing, closes what still holds its files,
            // never restarts Windows, and logs next to itself (the start-up cleanup removes the log
            // with the installer once the version is installed).
            var start = new System.Diagnostics.ProcessStartInfo(installer)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(installer)!
            };
            start.ArgumentList.Add("/SILENT");
            start.ArgumentList.Add("/SUPPRESSMSGBOXES");
            start.ArgumentList.Add("/NORESTART");
            start.ArgumentList.Add("/CLOSEAPPLICATIONS");
            start.ArgumentList.Add("/LOG=" + Path.ChangeExtension(installer, ".install.log"));
            using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("update_installer_start_failed");
        }
        catch
        {
            // Without a running installer there is no update restart to come back from.
            UpdateRestartState.Cancel(root);
            throw;
        }
        _exitKit();
    }

    /// <summary>Asks Cartridge to close, and ends it only when it does not close in time.</summary>
    internal static void Close(IUpdateWindow cartridge)
    {
        if (cartridge.Close() && cartridge.WaitForExit(PoliteCloseMilliseconds)) return;
        if (cartridge.Terminate() && cartridge.WaitForExit(TerminateMilliseconds)) return;
        throw new InvalidOperationException("cartridge_close_failed");
    }
}
