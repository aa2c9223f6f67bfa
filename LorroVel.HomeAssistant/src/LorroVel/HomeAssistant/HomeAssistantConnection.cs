/*
 * Runs the agent worker as a hosted background service and lets other code publish television
 * state through it. The worker is resolved only once the service runs, so a setup failure marks
 * the runtime state disconnected and logs a warning instead of stopping the host. Once resolved,
 * the worker is started and its execution task awaited. Publish calls and stop requests are
 * forwarded to the worker while one exists.
 */
using QualeZo.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace LorroVel.HomeAssistant;

internal sealed class HomeAssistantConnection(IServiceProvider services,
    AgentRuntimeState state,
    ILogger<HomeAssistantConnection> logger) : BackgroundService, IHomeAssistantTelevision
{
    private readonly IServiceProvider _services = services;
    private readonly AgentRuntimeState _state = state;
    private readonly ILogger<HomeAssistantConnection> _logger = logger;
    private AgentWorker? _worker;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yielding first returns an incomplete task to the host at once, so the resolution below
        // does not run on the host's startup path.
        await Task.Yield();
        // Only the exception types in the filter count as incomplete setup; any other resolution
        // failure propagates out of ExecuteAsync.
        try { _worker = _services.GetRequiredService<AgentWorker>(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CryptographicException or PlatformNotSupportedException or ArgumentException)
        {
            _state.Disconnected("Home Assistant kræver opsætning.");
            _logger.LogWarning("Home Assistant setup is incomplete: {ErrorType}", exception.GetType().Name);
            return;
        }
        await _worker.StartAsync(stoppingToken);
        // ExecuteTask can be null, so this service stays running only as long as the worker's own
        // loop does.
        if (_worker.ExecuteTask is { } execution)
            await execution;
    }

    /// <summary>
    /// Before the worker exists, callers get a faulted task rather than a synchronous throw.
    /// </summary>
    public Task PublishCartridgeTelevisionAsync(string entityId, bool powerOn, string? source,
        CancellationToken ct) => _worker is null
            ? Task.FromException(new InvalidOperationException("home_assistant_setup_required"))
            : _worker.PublishCartridgeTelevisionAsync(entityId, powerOn, source, ct);

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The worker stops before the base service, so its loop ends first.
        if (_worker is not null) await _worker.StopAsync(cancellationToken);
        await base.StopAsync(cancellationToken);
    }
}
