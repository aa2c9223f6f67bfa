/*
 * Runs as a hosted background service that resolves the cartridge services and then serves two
 * named pipes at the same time, answering each request with a CartridgeReply chosen by its
 * operation string. Both listeners share one local HandleAsync. It checks the protocol version,
 * the game-installation policy and the optional bootstrap plan, then sends the request to a
 * backend. Only the command pipe passes a ReplyWritten callback, which hands setup.restart replies
 * on after they are written. Unexpected exceptions become an agent_operation_failed reply, while
 * cancellation propagates so the listeners can stop with the host.
 */
using QualeZo.Desktop;
using LorroVel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QualeZo.Windows;

public sealed class CartridgePipeHost : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<CartridgePipeHost> _logger;
    /// <summary>
    /// Optional; when null, both listeners fall back to the default pipe names on CartridgePipe.
    /// </summary>
    private readonly CartridgePipeEndpoints? _endpoints;

    public CartridgePipeHost(
        IServiceProvider services,
        ILogger<CartridgePipeHost> logger,
        CartridgePipeEndpoints? endpoints = null)
    {
        _services = services;
        _logger = logger;
        _endpoints = endpoints;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returns control to the host's start-up at once, so the service resolution and listener
        // loops below do not run synchronously inside StartAsync.
        await Task.Yield();
        CartridgeCoordinator coordinator;
        CartridgeKitCoordinator kit;
        IDesktopControllerService? desktopControl;
        CartridgeDisplayModeService? displayMode;
        CartridgePowerService? power;
        IHomeAssistantEnvironment? environment;
        // The coordinator and kit are required. The other four services may be unregistered and
        // stay null, which later turns matching operations into unavailable replies, default data
        // or the coordinator fallback.
        try
        {
            coordinator = _services.GetRequiredService<CartridgeCoordinator>();
            kit = _services.GetRequiredService<CartridgeKitCoordinator>();
            desktopControl = _services.GetService<IDesktopControllerService>();
            displayMode = _services.GetService<CartridgeDisplayModeService>();
            power = _services.GetService<CartridgePowerService>();
            environment = _services.GetService<IHomeAssistantEnvironment>();
        }
        catch (Exception exception)
        {
            // Logs only the exception type name, not its message. Returning here ends ExecuteAsync
            // without starting either pipe, so no requests are served at all.
            _logger.LogError("Cartridge initialization failed: {ErrorType}", exception.GetType().Name);
            return;
        }

        // Invoked by the command-pipe listener after a reply has been written. Only setup.restart
        // needs post-write handling, and the lifecycle service is resolved only when that happens.
        void ReplyWritten(CartridgeRequest request, CartridgeReply reply)
        {
            if (request.Operation == "setup.restart")
            {
                _services.GetRequiredService<CartridgeSetupLifecycle>().ReplyWritten(request, reply);
            }
        }

        // Checks run in a fixed order, and each can return a failure before any backend is
        // resolved. For example, a request with Version 2 gets unsupported_version even when its
        // operation belongs to a disabled module.
        async Task<CartridgeReply> HandleAsync(CartridgeRequest request, CancellationToken ct)
        {
            if (request.Version != 1)
            {
                return new CartridgeReply(false, "unsupported_version");
            }

            if (GameInstallationPolicy.Rejects(request.Operation))
            {
                return GameInstallationPolicy.Rejection();
            }

            // Resolved on every request and optional. With no plan registered, every module is
            // treated as enabled.
            var plan = _services.GetService<CartridgeBootstrapPlan>();
            if (plan is not null && !plan.Has(CartridgeModules.OwnerOf(request.Operation)))
            {
                return new CartridgeReply(false, "module_disabled");
            }

            try
            {
                switch (request.Operation)
                {
                    case "hub.status":
                    case "hub.configure":
                    case "hub.refresh":
                        return await _services.GetRequiredService<ISharedCatalogService>().HandleHubAsync(request, ct);
                    case "data.export":
                    case "data.status":
                    case "data.import":
                    case "data.copy.resume":
                    case "data.prepare":
                        return await _services.GetRequiredService<CartridgeDataBackend>().HandleAsync(request, ct);
                    case "setup.restart":
                    case "setup.status":
                    case "setup.answer":
                    case "setup.profiles":
                    case "setup.activate":
                    case "setup.folder.open":
                    case "setup.folder.connect":
                        return await _services.GetRequiredService<CartridgeSetupBackend>().HandleAsync(request, ct);
                    case "modules.status":
                        // Reports the plan's readiness; Modules is null when no plan is
                        // registered.
                        return new CartridgeReply(true, "modules") with { Modules = plan?.Readiness };
                    case "saves.backup.run":
                    case "game.backup.download":
                    case "saves.backup.configure":
                    case "saves.backup.status":
                        return await _services.GetRequiredService<CartridgeBackupService>().HandleAsync(request, ct);
                    case "kit.buttons":
                        return kit.List();
                    case "display.list":
                        // Starts from the coordinator's own display reply and adds the television
                        // choices. Without an environment service, the NotSelected defaults supply
                        // the media targets.
                        return (await coordinator.HandleAsync(request, ct)) with
                        {
                            Televisions = (environment?.Snapshot() ?? HomeAssistantEnvironmentDefaults.NotSelected).MediaTargets
                                .Select(target => new TelevisionChoice(target.EntityId, target.Name, target.Sources))
                                .ToArray()
                        };
                    // A desktop request that carries extra fields, has the wrong DesktopEnabled
                    // presence, or finds no controller fails its guard and falls through to the
                    // default coordinator route. For example, desktop.set with a GameId goes to
                    // the coordinator.
                    case "desktop.status" when request.DesktopEnabled is null && OnlyDesktopFields(request) && desktopControl is not null:
                        return DesktopReply(desktopControl.State());
                    case "desktop.set" when request.DesktopEnabled is not null && OnlyDesktopFields(request) && desktopControl is not null:
                        return DesktopReply(desktopControl.SetEnabled(request.DesktopEnabled.Value));
                    // The three close and sleep cases differ only in the flags passed to
                    // ScheduleCloseAsync: close passes false/false, close_sleep passes true/true,
                    // and system.sleep passes true/false. Each runs through ExecuteExitAsync.
                    case "cartridge.close" when request.DesktopEnabled is null:
                        return displayMode is null
                            ? new CartridgeReply(false, "close_unavailable")
                            : await coordinator.ExecuteExitAsync(request, token => displayMode.ScheduleCloseAsync(false, token, false), ct);
                    case "cartridge.close_sleep" when request.DesktopEnabled is null:
                        return displayMode is null
                            ? new CartridgeReply(false, "close_unavailable")
                            : await coordinator.ExecuteExitAsync(request, token => displayMode.ScheduleCloseAsync(true, token, true), ct);
                    case "system.sleep" when request.DesktopEnabled is null:
                        return displayMode is null
                            ? new CartridgeReply(false, "sleep_unavailable")
                            : await coordinator.ExecuteExitAsync(request, token => displayMode.ScheduleCloseAsync(true, token, false), ct);
                    // Shutdown and restart go through ExecuteExitAsync, unlike lock and
                    // television-off below.
                    case "windows.shutdown":
                    case "windows.restart":
                        return power is null
                            ? new CartridgeReply(false, "power_unavailable")
                            : await coordinator.ExecuteExitAsync(request, token => power.ExecuteAsync(request.Operation, token), ct);
                    // These call the power service directly, without ExecuteExitAsync, and only
                    // when the request carries no other fields.
                    case "windows.lock" when request.DesktopEnabled is null && OnlyDesktopFields(request):
                    case "television.off" when request.DesktopEnabled is null && OnlyDesktopFields(request):
                        return power is null
                            ? new CartridgeReply(false, "power_unavailable")
                            : await power.ExecuteAsync(request.Operation, ct);
                    case "kit.button.toggle":
                        return await kit.ToggleAsync(request.ButtonId, ct);
                    // Receives every operation not matched above, including guarded cases whose
                    // conditions failed.
                    default:
                        return await coordinator.HandleAsync(request, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation reaches the listener instead of being reported as
                // agent_operation_failed.
                throw;
            }
            catch (Exception exception)
            {
                // As at start-up, only the type name is logged, and the caller gets a generic
                // failure code.
                _logger.LogError("Cartridge operation failed: {ErrorType}", exception.GetType().Name);
                return new CartridgeReply(false, "agent_operation_failed");
            }
        }

        // The command pipe uses non-legacy JSON and the reply callback; the player-data pipe uses
        // legacy invariant JSON and no callback.
        var tasks = new[]
        {
            CartridgePipeListener.RunAsync(
                _endpoints?.Commands ?? CartridgePipe.Name,
                HandleAsync,
                _logger,
                stoppingToken,
                legacyInvariantJson: false,
                ReplyWritten),
            CartridgePipeListener.RunAsync(
                _endpoints?.PlayerData ?? CartridgePipe.PlayerDataName,
                HandleAsync,
                _logger,
                stoppingToken,
                legacyInvariantJson: true,
                null)
        };
        // Completes only once both listener tasks have finished. If one faults, WhenAll still
        // waits for the other before surfacing the fault.
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// A success reply carrying the controller's message and its resulting enabled flag.
    /// </summary>
    private static CartridgeReply DesktopReply(DesktopControlState state) =>
        new CartridgeReply(true, "desktop_control", state.Message) with { DesktopEnabled = state.Enabled };

    /// <summary>
    /// True only when every non-desktop field is null and SetupProfileOffset is zero, so a nonzero
    /// offset alone makes it false.
    /// </summary>
    private static bool OnlyDesktopFields(CartridgeRequest request) =>
        request.GameId is null && request.BackupId is null && request.ConfirmationId is null &&
        request.ButtonId is null && request.ApiKey is null && request.ProfileId is null &&
        request.SetupAnswer is null && request.SetupRevision is null && request.FolderId is null &&
        request.SetupProfileOffset == 0 && request.DataTask is null;
}
