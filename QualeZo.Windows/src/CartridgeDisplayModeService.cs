/*
 * A hosted loop watches the running Cartridge process id and reacts each time it changes. When a
 * process exits, the loop ends the display session and may restore the display mode, power the TV
 * off and request sleep. When a process starts, it records where Cartridge opens and may power the
 * TV on and switch the Windows display topology. Public methods power the TV on or off, or arm a
 * close intent that the loop consumes once the armed process exits. The loop and these callers
 * share `_displaySession` and `_televisionSession`, which decide whether this service may power
 * the TV off. Each pass also applies pending window moves, the PC-only display preference and
 * audio routing.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using LorroVel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace QualeZo.Windows;

public sealed class CartridgeDisplayModeService : BackgroundService, ICartridgePowerDisplay
{
    private readonly IHomeAssistantTelevision? _television;
    private readonly IHomeAssistantEnvironment? _environment;
    private readonly IWindowsPlatform _platform;
    private readonly IConfiguration _configuration;
    private readonly ILogger<CartridgeDisplayModeService> _logger;
    private readonly CartridgeActionJournal? _actionJournal;
    private readonly CartridgeAudioRouter? _audioRouter;
    /// <summary>
    /// Armed by ScheduleCloseAsync and taken by the polling loop through TakeOnExit when the
    /// process id changes, which carries the sleep flag, journal id and TV-off state into the exit
    /// transition.
    /// </summary>
    private readonly CartridgeCloseIntent _closeIntent = new();
    private readonly CartridgeDisplaySession _displaySession = new();
    /// <summary>
    /// True when the destination recorded for the current process opens on the TV, according to
    /// CartridgeTelevisionPolicy. It is cleared when that process exits. Together with
    /// `_displaySession.IsActive`, it limits TV power-off to sessions this service started on the
    /// TV.
    /// </summary>
    private bool _televisionSession;
    private readonly CartridgePcDisplayGuard _pcDisplayGuard = new();

    public CartridgeDisplayModeService(
        IHomeAssistantTelevision television,
        IHomeAssistantEnvironment environment,
        IWindowsPlatform platform,
        IConfiguration configuration,
        ILogger<CartridgeDisplayModeService> logger,
        CartridgeActionJournal? actionJournal = null,
        CartridgeAudioRouter? audioRouter = null)
    {
        _television = television;
        _environment = environment;
        _platform = platform;
        _configuration = configuration;
        _logger = logger;
        _actionJournal = actionJournal;
        _audioRouter = audioRouter;
    }

    public async Task ActivateTelevisionAsync(CancellationToken ct)
    {
        // Returns silently without a session or without the TV modules, so callers get no error
        // for these cases. Later failures do throw.
        if (!_displaySession.IsActive
            || _television is null
            || _environment is null)
        {
            return;
        }

        var settings = CartridgeLifecycleSettings.Load();
        if (!settings.TurnOnTelevision || settings.TelevisionEntityId is not { } target)
        {
            return;
        }

        // Uses the destination recorded by StartDisplaySession, passing the current presentation
        // setting as the alternative.
        var destination = _displaySession.DestinationOr(CartridgePresentationSettings.LoadDisplay());
        if (!CartridgeTelevisionPolicy.OpensOnTelevision(destination, _platform.GetDisplays()))
        {
            return;
        }

        // SingleOrDefault also throws InvalidOperationException if two media targets share the
        // entity id. A missing target becomes "television_not_available".
        var media = _environment.Snapshot().MediaTargets.SingleOrDefault(item => item.EntityId == target)
            ?? throw new InvalidOperationException("television_not_available");
        // A null source publishes the power-on without a source. A non-null source must appear in
        // the TV's list with an exact, case-sensitive match.
        var source = settings.SourceFor(media.Sources);
        if (source is not null && !media.Sources.Contains(source, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("television_source_not_available");
        }

        await PublishTelevisionAsync(target, true, source, ct);
    }

    public async Task<CartridgeReply> PowerOffTelevisionAsync(CancellationToken ct)
    {
        if (_television is null || _environment is null)
        {
            return new CartridgeReply(false, "module_disabled");
        }
        var settings = CartridgeLifecycleSettings.Load();
        // Fails both when no TV is configured and when the configured entity is absent from the
        // current snapshot.
        if (settings.TelevisionEntityId is not { } target || _environment.Snapshot().MediaTargets.All(item => item.EntityId != target))
        {
            return new CartridgeReply(
                false,
                "television_not_available",
                "Vælg et tilgængeligt TV i Indstillinger → Strøm og TV.");
        }
        try
        {
            await PublishTelevisionAsync(target, false, null, ct);
            return new CartridgeReply(true, "television_power_sent", "TV-sluk blev sendt.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Explicit Cartridge TV power-off failed");
            return new CartridgeReply(false, "television_power_failed");
        }
    }

    /// <summary>
    /// Checks run in this order: process running, TV availability, sleep permission. Only then is a
    /// journal entry begun, the TV powered off and the intent armed. An early reply therefore
    /// leaves no journal entry and nothing armed. Closing happens later, when the loop sees the
    /// process exit.
    /// </summary>
    public async Task<CartridgeReply> ScheduleCloseAsync(
        bool sleep,
        CancellationToken ct,
        bool requireTelevision = true)
    {
        var processId = CartridgeProcess.RunningProcessId();
        if (processId is null)
        {
            return new CartridgeReply(false, "cartridge_not_running");
        }

        var settings = CartridgeLifecycleSettings.Load();
        var target = settings.TelevisionEntityId;
        var sentByDisplayService = _displaySession.IsActive && _televisionSession;
        // With requireTelevision false, the user's TurnOffTelevision setting decides. For example,
        // PrepareShutdownAsync with TurnOffTelevision false gives canTurnOff false, and the close
        // is armed without touching the TV.
        var canTurnOff = _television is not null
            && _environment is not null
            && sentByDisplayService
            && (requireTelevision || settings.TurnOffTelevision);
        // The "== true" comparison turns a null `_environment` into false instead of null.
        var tvIsAvailable = target is not null
            && _environment?.Snapshot().MediaTargets.Any(item => item.EntityId == target) == true;
        if (canTurnOff && !tvIsAvailable)
        {
            return new CartridgeReply(
                false,
                "television_not_available",
                "Vælg et TV i Cartridges indstillinger først.");
        }
        // Sleep requires Agent:Mode to be exactly "live" and Agent:PowerActionsEnabled to be true.
        // A missing key fails either test.
        if (sleep
            && (_configuration["Agent:Mode"] != "live"
                || !_configuration.GetValue<bool>("Agent:PowerActionsEnabled")))
        {
            return new CartridgeReply(false, "sleep_disabled", "Slumring er ikke aktiveret i Kit.");
        }

        // The result is null when no journal is injected. The later Complete calls are guarded by
        // this null check.
        var actionId = _actionJournal?.Begin(sleep ? "system.sleep" : "cartridge.close");
        var televisionOffSent = false;
        if (canTurnOff)
        {
            try
            {
                // Here target is non-null, because canTurnOff passed the availability check above,
                // which requires a target.
                await PublishTelevisionAsync(target!, false, null, ct);
                televisionOffSent = true;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Closes the journal entry as failed, so a refused close does not leave it open.
                if (actionId is not null)
                {
                    _actionJournal!.Complete(actionId, false);
                }
                _logger.LogWarning(ex, "Cartridge TV power-off was not sent");
                return new CartridgeReply(
                    false,
                    "television_power_failed",
                    "TV-sluk kunne ikke sendes. Cartridge forbliver åben.");
            }
        }
        // televisionOffSent reaches ApplyTransitionAsync as tvOffAlreadySent. This keeps the exit
        // transition from sending a second power-off.
        _closeIntent.Arm(sleep, processId.Value, DateTimeOffset.UtcNow, actionId, televisionOffSent);
        return new CartridgeReply(true, "close_scheduled");
    }

    /// <summary>
    /// With no process running, this reports success without arming anything. Otherwise TV
    /// power-off depends only on the TurnOffTelevision setting.
    /// </summary>
    public Task<CartridgeReply> PrepareShutdownAsync(CancellationToken ct) =>
        CartridgeProcess.RunningProcessId() is null
            ? Task.FromResult(new CartridgeReply(true, "cartridge_already_closed"))
            : ScheduleCloseAsync(false, ct, false);

    /// <summary>
    /// On any other operating system the service returns at once and does nothing.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The Agent may start after Cartridge is already visible.
        var previousProcessId = CartridgeProcess.RunningProcessId();
        // A process found at startup only gets its session recorded. No open transition runs, so
        // the TV is not powered on and the mode is not switched for it.
        if (previousProcessId is not null)
        {
            StartDisplaySession();
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            var processId = CartridgeProcess.RunningProcessId();
            // Called on every pass, before the comparison, so an armed intent can match the exit
            // of the process it was armed for.
            var close = _closeIntent.TakeOnExit(previousProcessId, processId, DateTimeOffset.UtcNow);
            // A restart between polls, for example from id 100 to id 200, runs the close for 100
            // and then the open for 200 in the same pass.
            if (processId != previousProcessId)
            {
                if (previousProcessId is not null)
                {
                    // Runs before End so ApplyTransitionAsync still sees the ending session's
                    // destination and TV flag.
                    await ApplyObservedTransitionAsync(false, close, stoppingToken);
                    _displaySession.End();
                    _televisionSession = false;
                }
                if (processId is not null)
                {
                    // The session must be started before the open transition, because that
                    // transition reads its destination.
                    StartDisplaySession();
                    await ApplyObservedTransitionAsync(true, null, stoppingToken);
                }
            }

            previousProcessId = processId;
            if (processId is { } running)
            {
                await ApplyDisplayMoveAsync(running, stoppingToken);
            }
            ApplyPcDisplayPreference();
            ApplyAudioPreference();

            // Polls every 100 ms while a close intent is waiting and every 2 seconds otherwise.
            await Task.Delay(
                _closeIntent.IsWaiting(DateTimeOffset.UtcNow)
                    ? TimeSpan.FromMilliseconds(100)
                    : TimeSpan.FromSeconds(2),
                stoppingToken);
        }
    }

    private void ApplyPcDisplayPreference()
    {
        try
        {
            // The hardware id falls back to a fixed default when Agent:MonitorHardwareId is unset.
            // The same fallback is used in ApplyTransitionAsync.
            var hardwareId = _configuration["Agent:MonitorHardwareId"] ?? "GSMC0A0";
            // Every probed display is mapped with its connected flag set to true.
            var displays = CartridgeDisplayProbe.Connected(hardwareId).Select(display =>
                new LocalDisplay(
                    display.Id,
                    display.Name,
                    display.DeviceName,
                    display.IsPrimary,
                    display.Width,
                    display.Height,
                    true,
                    display.IsTelevision))
                .ToArray();
            if (_pcDisplayGuard.ShouldApply(
                    CartridgeLifecycleSettings.Load(),
                    _televisionSession,
                    displays))
            {
                CartridgeDisplayMode.Apply("internal");
            }
        }
        catch (Exception ex) when (ex is
            System.ComponentModel.Win32Exception or InvalidOperationException or
            System.IO.IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not maintain the PC-only display preference");
        }
    }

    private void ApplyAudioPreference()
    {
        try
        {
            // Audio routing is applied only when Agent:Mode is "live".
            if (_configuration["Agent:Mode"] != "live")
            {
                return;
            }
            // The TV counts as up only during a TV session with a connected TV display. Otherwise
            // Reconcile receives false.
            var televisionIsUp = _televisionSession && _platform.GetDisplays().Any(display =>
                display.IsTelevision && display.IsConnected);
            _audioRouter?.Reconcile(televisionIsUp);
        }
        catch (Exception ex) when (ex is
            System.Runtime.InteropServices.COMException or
            System.IO.IOException or
            UnauthorizedAccessException or
            System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "Could not apply Cartridge audio output");
        }
    }

    private async Task ApplyDisplayMoveAsync(int processId, CancellationToken ct)
    {
        // A pending move request is taken for this process id and applied once; its outcome is
        // published so the requester sees whether the window moved.
        CartridgeDisplayMove? move;
        try
        {
            // TakeOnOpen claims the request, so a move is attempted at most once per request.
            move = CartridgeDisplayMoveStore.TakeOnOpen(processId);
        }
        catch (ArgumentException)
        {
            // The process ended between the poll and the claim.
            return;
        }
        if (move is null)
        {
            return;
        }
        var moved = false;
        try
        {
            await _platform.MoveCartridgeWindowAsync(processId, move.DisplayId, move.IsTelevision, ct);
            moved = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _logger.LogWarning(ex, "Could not move Cartridge to display {Display}", move.DisplayId);
        }
        finally
        {
            // Runs even on cancellation or on an exception type that is not caught above. In those
            // cases moved stays false and the request is still completed.
            new CartridgeDisplayMoveStore(CartridgePaths.DataRoot).Complete(move, moved);
        }
    }

    /// <summary>
    /// The destination and TV flag are fixed once per process at session start and do not follow
    /// later setting changes.
    /// </summary>
    private void StartDisplaySession()
    {
        var destination = OpeningDestination();
        _displaySession.Start(destination);
        _televisionSession = CartridgeTelevisionPolicy.OpensOnTelevision(
            destination,
            _platform.GetDisplays());
    }

    /// <summary>
    /// Returns the configured display, or else the id of the first connected primary display, or
    /// else null.
    /// </summary>
    private string? OpeningDestination()
    {
        var destination = CartridgePresentationSettings.LoadDisplay();
        if (destination is null)
        {
            var primary = _platform.GetDisplays().FirstOrDefault(display =>
                display.Primary && display.IsConnected);
            if (primary is null)
            {
                return null;
            }
            destination = primary.Id;
        }
        return destination;
    }

    private async Task ApplyObservedTransitionAsync(
        bool opening,
        CartridgeCloseRequest? close,
        CancellationToken ct)
    {
        try
        {
            var transitionSucceeded = await ApplyTransitionAsync(
                opening,
                close?.TelevisionOffSent == true,
                ct);
            // A sleep close requests S3 only after a successful transition, then marks the entry
            // done. A failed sleep close skips S3 and marks it failed. A plain close records the
            // transition result.
            if (close?.Sleep == true && transitionSucceeded)
            {
                await _platform.RequestS3Async(ct);
                if (close.ActionId is not null)
                {
                    _actionJournal!.Complete(close.ActionId, true);
                }
            }
            else if (close?.Sleep == true && close.ActionId is not null)
            {
                _actionJournal!.Complete(close.ActionId, false);
            }
            else if (close?.ActionId is not null)
            {
                _actionJournal!.Complete(close.ActionId, transitionSucceeded);
            }
        }
        catch (Exception ex) when (ex is
            System.ComponentModel.Win32Exception or
            InvalidOperationException or
            OperationCanceledException)
        {
            // When cancelled, the journal entry is left open and the exception is rethrown. Other
            // listed failures, including a failed S3 request, complete the entry as failed and are
            // logged.
            if (close?.ActionId is not null && !ct.IsCancellationRequested)
            {
                _actionJournal!.Complete(close.ActionId, false);
            }
            if (ct.IsCancellationRequested)
            {
                throw;
            }
            _logger.LogWarning(ex, "Could not apply Cartridge state {Running}", opening);
        }
    }

    private async Task<bool> ApplyTransitionAsync(
        bool opening,
        bool tvOffAlreadySent,
        CancellationToken ct)
    {
        var settings = CartridgeLifecycleSettings.Load();
        // Without the TV modules, both TV power flags are forced off, so the policy never asks for
        // power changes.
        if (_television is null || _environment is null)
        {
            settings = settings with
            {
                TurnOnTelevision = false,
                TurnOffTelevision = false
            };
        }
        var target = settings.TelevisionEntityId;
        var displayTarget = _displaySession.DestinationOr(CartridgePresentationSettings.LoadDisplay());
        var displays = _platform.GetDisplays();
        // On open, the policy decides power-on. On close, power-off needs a TV session started by
        // this service and the policy's consent, and it is skipped when ScheduleCloseAsync already
        // sent it.
        var power = opening
            ? CartridgeTelevisionPolicy.ShouldTurnOn(settings, displayTarget, displays)
            : CartridgeTelevisionPolicy.ShouldEndTelevisionSession(
                      settings,
                      _displaySession.IsActive && _televisionSession)
                  && !tvOffAlreadySent;
        var televisionHardwareId = _configuration["Agent:MonitorHardwareId"] ?? "GSMC0A0";

        // Activation failures are logged, not thrown. The three-second wait gives the TV time to
        // appear before the display is read again.
        async Task ActivateTelevisionAndWaitAsync()
        {
            try
            {
                await ActivateTelevisionAsync(ct);
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Cartridge TV power-on was not sent");
            }
        }

        // "television" selects a topology with only the TV, identified by hardware id. Every other
        // mode string goes to CartridgeDisplayMode.Apply.
        void ApplyRequestedMode(string requested)
        {
            if (requested == "television")
            {
                CartridgeDisplayTopology.SetTelevisionOnly(televisionHardwareId);
                return;
            }
            CartridgeDisplayMode.Apply(requested);
        }

        string mode;
        if (opening)
        {
            // The PC display check gets up to 22 reads, 2 seconds apart, when Windows rejects the
            // query.
            mode = await PrepareOpeningModeAsync(
                settings,
                displayTarget,
                displays,
                () => CartridgeDisplayTopology.PcDisplayAvailable(televisionHardwareId),
                ActivateTelevisionAndWaitAsync,
                TimeSpan.FromSeconds(2),
                22,
                ct);
        }
        else
        {
            mode = CartridgeTelevisionPolicy.DisplayModeFor(
                settings,
                false,
                displayTarget,
                displays);
        }

        // A switch can fail while its target is unavailable or mid-disconnect. Retry until the
        // selected television is actually part of Windows' active desktop.
        if (opening && power && target is not null
            && mode is "extend" or "duplicate" or "television")
        {
            // Allows up to 22 apply attempts with 21 two-second waits between them, so the loop
            // waits about 42 seconds plus the time each apply takes.
            if (!await ApplyUntilTelevisionVisibleAsync(
                    mode,
                    () => _platform.GetDisplays().Any(display => display.IsTelevision && display.IsConnected),
                    ApplyRequestedMode,
                    TimeSpan.FromSeconds(2),
                    22,
                    ct))
            {
                _logger.LogWarning(
                    "Cartridge display mode {Mode} did not activate the TV within 45 seconds", mode);
            }
        }
        else
        {
            // Only a single attempt is made here. Only a Win32Exception is caught and logged.
            try
            {
                ApplyRequestedMode(mode);
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                _logger.LogWarning(exception, "Cartridge display mode {Mode} failed", mode);
            }
        }

        // On close, the power-off comes after the display mode has been restored. A failed send
        // returns false, which stops a requested sleep.
        if (!opening && power && target is not null)
        {
            try
            {
                await PublishTelevisionAsync(target, false, null, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Cartridge TV power-off was not sent");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Throws instead of returning a reply, so each caller's catch filter decides how to report the
    /// failure. Both live mode and the TV's presence in the current snapshot are checked.
    /// </summary>
    private Task PublishTelevisionAsync(string target, bool on, string? source, CancellationToken ct)
    {
        if (_configuration["Agent:Mode"] != "live")
        {
            throw new InvalidOperationException("power_actions_disabled");
        }
        if (_television is null || _environment is null || _environment.Snapshot().MediaTargets.All(item => item.EntityId != target))
        {
            throw new InvalidOperationException("television_not_available");
        }
        return _television.PublishCartridgeTelevisionAsync(target, on, source, ct);
    }

    /// <summary>
    /// Returns "keep" when the session does not open on the TV. Otherwise it activates the TV if
    /// needed and reads PC display availability before asking the policy for a mode.
    /// </summary>
    internal static async Task<string> PrepareOpeningModeAsync(
        CartridgeLifecycleSettings settings,
        string? sessionDisplayId,
        IReadOnlyList<LocalDisplay> displays,
        Func<bool> pcDisplayAvailable,
        Func<Task> activateTelevision,
        TimeSpan retryDelay,
        int maxReadAttempts,
        CancellationToken ct)
    {
        if (!CartridgeTelevisionPolicy.OpensOnTelevision(sessionDisplayId, displays))
        {
            return "keep";
        }
        var willTurnOnTelevision = CartridgeTelevisionPolicy.ShouldTurnOn(
            settings,
            sessionDisplayId,
            displays);

        // Only a failed Windows config query is retried.
        bool? pcAvailable = null;
        // A failed first read is tolerated only when the TV will be turned on. Otherwise the
        // Win32Exception propagates to the caller.
        try
        {
            pcAvailable = pcDisplayAvailable();
        }
        catch (System.ComponentModel.Win32Exception) when (willTurnOnTelevision)
        {
            // Read again after the television has been activated.
        }
        if (willTurnOnTelevision)
        {
            await activateTelevision();
        }
        // Runs only when the first read failed. With maxReadAttempts 22, attempts 0 to 20 catch
        // the error and wait, and the error from attempt 21 propagates.
        for (var attempt = 0; pcAvailable is null; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                pcAvailable = pcDisplayAvailable();
            }
            catch (System.ComponentModel.Win32Exception) when (attempt < maxReadAttempts - 1)
            {
                await Task.Delay(retryDelay, ct);
            }
        }
        return CartridgeTelevisionPolicy.DisplayModeFor(
            settings,
            true,
            sessionDisplayId,
            displays,
            pcAvailable == true);
    }

    /// <summary>
    /// Applies the mode, then checks visibility, and returns true the first time both succeed. Only
    /// a Win32Exception from apply is retried, and no wait follows the last attempt.
    /// </summary>
    internal static async Task<bool> ApplyUntilTelevisionVisibleAsync(
        string mode,
        Func<bool> televisionVisible,
        Action<string> apply,
        TimeSpan retryDelay,
        int maxAttempts,
        CancellationToken ct)
    {
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var applied = false;
            try
            {
                apply(mode);
                applied = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Windows can reject the topology while its enumeration settles.
            }
            if (applied && televisionVisible())
            {
                return true;
            }
            if (attempt < maxAttempts - 1)
            {
                await Task.Delay(retryDelay, ct);
            }
        }
        return false;
    }
}
