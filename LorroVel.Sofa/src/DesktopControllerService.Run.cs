using LorroVel.ModuleContracts;
using Microsoft.Extensions.Logging;

namespace LorroVel.Sofa;

public sealed partial class DesktopControllerService
{
    /// <summary>
    /// About 60 frames a second; the pointer, wheel and repeat steps of the mapper are per frame.
    /// </summary>
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(16);
    /// <summary>
    /// While SDL cannot start, or after a failed frame, the loop waits longer before it tries again.
    /// </summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Polls the gamepad, hands each frame to the input session while desktop control is on, and
    /// turns a short guide press that began outside the Cartridge into opening the library. The
    /// readiness the module reports follows what the loop sees.
    /// </summary>
    private void Run(CancellationToken stoppingToken)
    {
        if (environment.Preview)
        {
            RuntimeState?.Observe(CartridgeModuleReadiness.Ready, "preview");
            return;
        }
        // SDL3.dll and the user32 input calls exist only on Windows.
        if (!OperatingSystem.IsWindows())
        {
            RuntimeState?.Observe(CartridgeModuleReadiness.Unavailable, "sofa_windows_required");
            return;
        }
        ReadGuideWarning(new WindowsGameBarGuideSetting());
        using var reader = new DesktopGamepadReader();
        string? reported = null;
        bool connected = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            var wait = FrameInterval;
            try
            {
                if (!reader.Available)
                {
                    Report(CartridgeModuleReadiness.Unavailable, "sofa_sdl_init_failed", ref reported);
                    stoppingToken.WaitHandle.WaitOne(RetryInterval);
                    continue;
                }

                var frame = reader.Poll();
                actions.PlayStation = reader.IsPlayStation;
                var foreground = actions.ReadForeground();
                var now = DateTimeOffset.UtcNow;
                Report(CartridgeModuleReadiness.Ready, frame is null ? "sofa_controller_missing" : null, ref reported);
                if (frame is { } current)
                {
                    if (_guide.Update(current.Guide, foreground.Cartridge, now)) OpenLibrary();
                    if (ControllerInputName(current) is { } name)
                        lock (_gate) { _lastInput = $"{name} · {now.ToLocalTime():HH:mm:ss}"; _lastInputAt = now; }
                }
                else
                {
                    _guide.Reset();
                    // Once a controller goes away the test line waits for the next one again.
                    if (connected) lock (_gate) _lastInput = "Venter på controller…";
                }
                connected = frame is not null;

                lock (_gate)
                {
                    if (_enabled) _input.Update(frame, foreground, now);
                    // The switcher flag only helps recognise the switcher that this loop opened, so
                    // it ends when the mapper no longer holds the switcher open.
                    if (!_input.SwitcherOpen) actions.TaskSwitcherActive = false;
                }
            }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // Without a usable SDL3.dll beside the program no frame can ever be read.
                logger.LogError(exception, "SDL3 could not be loaded; desktop control by controller is unavailable.");
                RuntimeState?.Observe(CartridgeModuleReadiness.Unavailable, "sofa_sdl_missing");
                break;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // One failed frame must not end desktop control, nor stop the host that runs this
                // service; held buttons are let go and the loop tries again shortly.
                logger.LogError(exception, "Desktop controller frame failed.");
                Report(CartridgeModuleReadiness.Unavailable, "sofa_frame_failed", ref reported);
                lock (_gate) { _input.Reset(); actions.TaskSwitcherActive = false; }
                wait = RetryInterval;
            }
            stoppingToken.WaitHandle.WaitOne(wait);
        }
        lock (_gate) { _input.Reset(); actions.TaskSwitcherActive = false; }
    }

    /// <summary>
    /// Observes only changes, so the readiness record is not replaced on every frame.
    /// </summary>
    private void Report(CartridgeModuleReadiness state, string? detail, ref string? reported)
    {
        var key = state + ":" + detail;
        if (key == reported) return;
        reported = key;
        RuntimeState?.Observe(state, detail);
    }

    /// <summary>
    /// Opening the library can wait up to a minute for the Cartridge to start, so it runs beside
    /// the loop and desktop input keeps flowing meanwhile.
    /// </summary>
    private void OpenLibrary() => _ = Task.Run(() =>
    {
        try { logger.LogInformation("Guide button opened the library: {Reply}", cartridge.OpenLibrary()); }
        catch (Exception exception) { logger.LogWarning(exception, "Guide button could not open the library."); }
    });

    /// <summary>
    /// Windows' own Game Bar shortcut reacts to the same guide press; while it is on (also when the
    /// value is unset, as that is the Windows default) the state message warns about it.
    /// </summary>
    private void ReadGuideWarning(IControllerGuideSetting setting)
    {
        int? value;
        try { value = setting.Read(); }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            logger.LogWarning(exception, "The Game Bar guide setting could not be read.");
            return;
        }
        lock (_gate) _guideWarning = value is 0 ? "" : " Xbox-knappen åbner også Xbox Game Bar. Slå genvejen fra under Spil › Game Bar i Windows-indstillinger.";
    }
}
