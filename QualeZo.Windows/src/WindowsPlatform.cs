using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using LorroVel;
using Microsoft.Extensions.Configuration;
using QualeZo.Contracts;

namespace QualeZo.Windows;

/// <summary>
/// The Windows side of the agent and the Kit: the displays (live ones, plugged-in but switched-off
/// ones, and remembered ones), starting and moving programs, and sleep.
/// </summary>
public sealed class WindowsPlatform(
    DisplayCatalogStore knownDisplays,
    InstalledApplicationDiscovery applications,
    IConfiguration configuration) : IWindowsPlatform
{
    private const uint SwitchDesktop = 0x0100;
    private static readonly TimeSpan WindowWait = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);
    private readonly object _gate = new();
    private IReadOnlyList<LocalDisplay> _lastLive = [];

    private string TelevisionHardwareId => configuration["Agent:MonitorHardwareId"] ?? "GSMC0A0";

    /// <summary>
    /// True in a user session whose input desktop this process can reach: not a service session,
    /// not locked, and not on the secure desktop (UAC, sign-in screen).
    /// </summary>
    public bool IsInteractiveSession
    {
        get
        {
            if (!Environment.UserInteractive) return false;
            if (!OperatingSystem.IsWindows()) return true;
            using (var current = Process.GetCurrentProcess())
                if (current.SessionId == 0) return false;
            var desktop = OpenInputDesktop(0, false, SwitchDesktop);
            if (desktop == 0) return false;
            CloseDesktop(desktop);
            return true;
        }
    }

    public IReadOnlyList<LocalDisplay> GetDisplays()
    {
        var live = LiveDisplays();
        // Live displays are remembered, so a TV that is switched off (and so gone from Windows)
        // stays listed as not connected and can still be chosen as a destination.
        var listed = knownDisplays.RememberAndList(live.Where(display => display.IsConnected).ToArray(), null);
        // Plugged-in outputs that are not driven are listed as not connected; one seen before keeps
        // its remembered size from the list above.
        return listed
            .Concat(live.Where(display => !display.IsConnected && listed.All(item => item.Id != display.Id)))
            .ToArray();
    }

    private IReadOnlyList<LocalDisplay> LiveDisplays()
    {
        try
        {
            var hardwareId = TelevisionHardwareId;
            var live = CartridgeDisplayProbe.Connected(hardwareId)
                .Select(display => new LocalDisplay(display.Id, display.Name, display.DeviceName, display.IsPrimary,
                    display.Width, display.Height, true, display.IsTelevision))
                .Concat(CartridgeDisplayProbe.Inactive(hardwareId)
                    .Select(display => new LocalDisplay(display.Id, display.Name, string.Empty, false, 0, 0, false, display.IsTelevision)))
                .ToArray();
            lock (_gate) _lastLive = live;
            return live;
        }
        catch (Win32Exception)
        {
            // The display configuration can refuse a query while Windows is switching topology;
            // the last good reading stands in until the next call.
            lock (_gate) return _lastLive;
        }
    }

    public Task<string> StartOrFocusPlayniteAsync(CancellationToken ct) =>
        StartOrFocusAsync("playnite", ProgramFor("Agent:PlayniteExecutable", "Playnite",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Playnite", "Playnite.FullscreenApp.exe")), ct);

    public Task<string> StartOrFocusCodexAsync(CancellationToken ct) =>
        StartOrFocusAsync("codex", ProgramFor("Agent:CodexExecutable", "Codex", null), ct);

    /// <summary>
    /// A configured path wins; then the usual install location; then an installed application whose
    /// name starts with <paramref name="name"/>.
    /// </summary>
    private string? ProgramFor(string key, string name, string? usualPath)
    {
        if (configuration[key] is { Length: > 0 } configured) return configured;
        if (usualPath is not null && File.Exists(usualPath)) return usualPath;
        return applications.GetInstalledApplications()
            .FirstOrDefault(application => application.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            ?.ExecutablePath;
    }

    private static async Task<string> StartOrFocusAsync(string code, string? executable, CancellationToken ct)
    {
        RequireWindows();
        if (executable is null || !Path.IsPathFullyQualified(executable) || !File.Exists(executable))
            throw new InvalidOperationException(code + "_not_installed");
        var running = TopLevelWindows.ProcessesOf(executable).Count > 0;
        if (!running) Start(executable, null);
        TopLevelWindows.Focus(await WaitForWindowAsync(executable, ct));
        return running ? code + "_focused" : code + "_started";
    }

    public async Task<string> ExecuteApplicationActionAsync(ApplicationProfileAction action, string buttonName, CancellationToken ct)
    {
        RequireWindows();
        if (action.TargetType != ApplicationTargetType.Application || action.ExecutablePath is not { } executable)
            throw new InvalidOperationException("unsupported_application_target");
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
            throw new InvalidOperationException("application_executable_missing");
        return action.Action switch
        {
            ApplicationTargetAction.Open => await OpenApplicationAsync(executable, action.LocalDisplayId, action.ApplicationUserModelId, ct),
            ApplicationTargetAction.Close => await CloseApplicationAsync(executable, ct),
            _ => throw new InvalidOperationException("invalid_local_application_action")
        };
    }

    private async Task<string> OpenApplicationAsync(string executable, string? displayId, string? userModelId, CancellationToken ct)
    {
        // The destination is checked before anything starts, so a missing display fails the step
        // without leaving a program open on the wrong screen.
        var display = displayId is null ? null
            : CartridgeDisplayProbe.Connected(TelevisionHardwareId).FirstOrDefault(item => item.Id == displayId)
                ?? throw new InvalidOperationException("display_not_found");
        var alreadyRunning = TopLevelWindows.ProcessesOf(executable).Count > 0;
        if (!alreadyRunning) Start(executable, userModelId);
        var window = await WaitForWindowAsync(executable, ct);
        if (display is not null) TopLevelWindows.MoveTo(window, display.X, display.Y, display.Width, display.Height, false);
        TopLevelWindows.Focus(window);
        return alreadyRunning ? "application_focused" : "application_opened";
    }

    private static async Task<string> CloseApplicationAsync(string executable, CancellationToken ct)
    {
        var processes = TopLevelWindows.ProcessesOf(executable);
        if (processes.Count == 0) return "application_not_running";
        foreach (var window in TopLevelWindows.Of(processes)) TopLevelWindows.RequestClose(window);
        // The program decides itself whether to close (it may ask to save first); a program still
        // running after the wait has been asked, not forced.
        var waited = Stopwatch.StartNew();
        while (waited.Elapsed < CloseWait)
        {
            if (TopLevelWindows.ProcessesOf(executable).Count == 0) return "application_closed";
            await Task.Delay(Poll, ct);
        }
        return "application_close_requested";
    }

    private static void Start(string executable, string? userModelId)
    {
        // A packaged app starts through its application user model id, as the Start menu does.
        var start = userModelId is not null
            ? new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            : new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable)!, UseShellExecute = true };
        if (userModelId is not null) start.ArgumentList.Add(@"shell:AppsFolder\" + userModelId);
        using var _ = Process.Start(start);
    }

    private static async Task<nint> WaitForWindowAsync(string executable, CancellationToken ct)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            if (TopLevelWindows.Of(TopLevelWindows.ProcessesOf(executable)).FirstOrDefault() is var window and not 0)
                return window;
            if (waited.Elapsed >= WindowWait) throw new TimeoutException("application_window_not_found");
            await Task.Delay(Poll, ct);
        }
    }

    public Task RequestS3Async(CancellationToken ct)
    {
        RequireWindows();
        ct.ThrowIfCancellationRequested();
        // SetSuspendState returns only after the machine has woken again, so it runs off the
        // caller's thread. Hibernate false asks for sleep (S3), not hibernation.
        return Task.Run(() =>
        {
            if (!SetSuspendState(false, false, false))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "sleep_failed");
        }, CancellationToken.None);
    }

    public async Task MoveCartridgeWindowAsync(int processId, string displayId, bool isTelevision, CancellationToken ct)
    {
        RequireWindows();
        // A television may still be waking when the move is asked for, so it is given longer to
        // appear in the desktop than a monitor.
        var limit = isTelevision ? TimeSpan.FromSeconds(30) : WindowWait;
        var waited = Stopwatch.StartNew();
        while (true)
        {
            var display = CartridgeDisplayProbe.Connected(TelevisionHardwareId).FirstOrDefault(item => item.Id == displayId);
            var window = TopLevelWindows.Of(processId).FirstOrDefault();
            if (display is not null && window != 0)
            {
                TopLevelWindows.MoveTo(window, display.X, display.Y, display.Width, display.Height, isTelevision);
                return;
            }
            if (waited.Elapsed >= limit)
                throw new InvalidOperationException(display is null ? "display_not_found" : "cartridge_window_not_found");
            await Task.Delay(Poll, ct);
        }
    }

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint desktop);

    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);
}
