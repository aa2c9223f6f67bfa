/*
 * Starts, shows, moves or closes one cartridge process and talks to it through named events scoped
 * to the installation. Open calls run one at a time under a shared lock. If a process is already
 * running, Open waits for its Ready event and then either files a display-move request or sets the
 * Show or DataStatus event. Otherwise Open starts the executable and waits for Ready. CloseAsync
 * sets the Close event and then polls until the process is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorroVel;
using QualeZo.Windows;

namespace QualeZo.Windows;

public sealed class CartridgeLauncher(IWindowsPlatform platform) : ICartridgeLauncher
{
    public string Open(string? displayId = null) => Open(displayId, dataStatus: false);
    public string OpenDataStatus() => Open(displayId: null, dataStatus: true);
    /// <summary>
    /// The lock object is static, so Open calls from every launcher instance in the process are
    /// serialized, not just calls on one instance.
    /// </summary>
    private static readonly object LaunchSync = new();
    private string Open(string? displayId, bool dataStatus)
    {
        lock (LaunchSync) return OpenOnce(displayId, dataStatus);
    }
    private string OpenOnce(string? displayId, bool dataStatus)
    {
        var executable = OwnApplicationPath.Cartridge;
        if (!File.Exists(executable)) throw new FileNotFoundException("cartridge_missing");
        if (displayId is not null)
        {
            if (!platform.GetDisplays().Any(display => display.Id == displayId)) throw new InvalidOperationException("display_not_found");
            // The display is saved before the running check, so both a fresh start and an already
            // running process get the chosen display.
            CartridgePresentationSettings.SaveDisplay(displayId);
        }
        if (OperatingSystem.IsWindows() && CartridgeProcess.RunningProcessId() is int running)
        {
            using var process = Process.GetProcessById(running);
            // A running process may still be starting up, so it must signal Ready before it is
            // shown or moved.
            WaitReady(process);
            if (displayId is not null)
            {
                // The display list is read again to get its television flag. Single throws if the
                // id now matches no display or more than one.
                var display = platform.GetDisplays().Single(display => display.Id == displayId);
                var identity = CartridgeProcessIdentity.Read(running);
                // The request is keyed by the process identity, so it targets this exact running
                // instance.
                new CartridgeDisplayMoveStore(CartridgePaths.DataRoot).Request(identity, displayId, display.IsTelevision);
                WindowsGameWindow.AllowActivation(running);
                return "cartridge_move_requested";
            }
            try
            {
                WindowsGameWindow.AllowActivation(running);
                using var show = EventWaitHandle.OpenExisting(dataStatus ? RalnodorInstallation.Current.Scope("QualeZo.Cartridge.DataStatus") : RalnodorInstallation.Current.Scope("QualeZo.Cartridge.Show"));
                // If the event is missing or Set returns false, control falls through to the throw
                // below.
                if (show.Set()) return "cartridge_shown";
            }
            catch (WaitHandleCannotBeOpenedException) { }
            throw new InvalidOperationException("cartridge_activation_unavailable");
        }
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = true };
        // With no process running, the data-status request becomes a command-line flag instead of
        // an event.
        if (dataStatus) startInfo.ArgumentList.Add("--data-status");
        using var startedProcess = Process.Start(startInfo) ?? throw new InvalidOperationException("cartridge_start_failed");
        WaitReady(startedProcess);
        return "cartridge_opened";
    }
    private static void WaitReady(Process process)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
        var waited = Stopwatch.StartNew();
        // This polls every 25 ms for up to 60 s. WaitOne(0) checks the event without blocking.
        while (waited.Elapsed < TimeSpan.FromSeconds(60))
        {
            try
            {
                using var ready = EventWaitHandle.OpenExisting(RalnodorInstallation.Current.Scope("QualeZo.Cartridge.Ready"));
                if (ready.WaitOne(0)) return;
            }
            catch (WaitHandleCannotBeOpenedException) { }
            // A process that exits before setting Ready counts as a failed start rather than a
            // timeout.
            if (process.HasExited) throw new InvalidOperationException("cartridge_start_failed");
            Thread.Sleep(25);
        }
        throw new TimeoutException("cartridge_startup_timeout");
    }
    public async Task<string> CloseAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
        if (!CartridgeProcess.IsRunning()) return "cartridge_already_closed";
        var signalled = false;
        // A missing Close event is retried every 100 ms, up to 50 attempts (about 5 s). If Set
        // returns false, the loop retries without a delay.
        for (var attempt = 0; attempt < 50 && !signalled; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!CartridgeProcess.IsRunning()) return "cartridge_already_closed";
            try
            {
                using var close = EventWaitHandle.OpenExisting(RalnodorInstallation.Current.Scope("QualeZo.Cartridge.Close"));
                signalled = close.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { await Task.Delay(100, cancellationToken); }
        }
        if (!signalled) throw new InvalidOperationException("cartridge_close_unavailable");
        // The second phase allows another 50 × 100 ms for the process to exit.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!CartridgeProcess.IsRunning()) return "cartridge_closed";
            await Task.Delay(100, cancellationToken);
        }
        throw new TimeoutException("cartridge_close_timeout");
    }
}
