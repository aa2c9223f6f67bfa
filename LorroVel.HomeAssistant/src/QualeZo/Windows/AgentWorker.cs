/*
 * Runs a background MQTT agent that connects to a broker over TLS with MQTT 5 and subscribes to
 * the command, application-command and environment-catalog topics. Each parsed message goes to the
 * command handler, which receives this instance as its publisher. A reconnect loop publishes
 * retained availability and the retained application catalog on every connect. Every 30 seconds it
 * then re-sends availability, republishes the catalog if the television routing has changed, and
 * records a heartbeat. Profile, environment, dashboard and display-settings file changes also
 * republish the catalog, serialized by a one-slot semaphore. A retained offline last will marks
 * the agent offline if the connection drops without a clean stop.
 */
using System.Buffers;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using QualeZo.Contracts;
using LorroVel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Formatter;
namespace QualeZo.Windows;

public sealed class AgentWorker : BackgroundService, IAgentPublisher, IHomeAssistantTelevision
{
    private readonly AgentCommandHandler _handler;
    private readonly TimeProvider _time;
    private readonly ILogger<AgentWorker> _logger;
    private readonly AgentRuntimeState _runtime;
    private readonly AgentIdentity _identity;
    private readonly IApplicationProfiles _profiles;
    private readonly HomeAssistantEnvironmentStore _environment;
    private readonly IDashboardPublication _dashboard;
    private readonly IWindowsPlatform _platform;
    private readonly CommandJournal _journal;
    /// <summary>
    /// One client instance is reused across reconnects; the loop in ExecuteAsync calls ConnectAsync
    /// on it again whenever IsConnected is false.
    /// </summary>
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    /// <summary>
    /// With a single slot, catalog publishes from the loop, change events and the file watcher
    /// never interleave, so only one publisher at a time writes _publishedCartridgeRoute.
    /// </summary>
    private readonly SemaphoreSlim _catalogPublishGate = new(1, 1);
    private readonly MqttClientOptions _options;

    public AgentWorker(
        AgentCommandHandler handler,
        CommandJournal journal,
        IApplicationProfiles profiles,
        HomeAssistantEnvironmentStore environment,
        IDashboardPublication dashboard,
        IWindowsPlatform platform,
        TimeProvider time,
        AgentRuntimeState runtime,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<AgentWorker> logger,
        Func<string>? password = null)
    {
        _handler = handler;
        _journal = journal;
        _profiles = profiles;
        _environment = environment;
        _dashboard = dashboard;
        _platform = platform;
        _time = time;
        _logger = logger;
        _runtime = runtime;
        _identity = new AgentIdentity(
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0",
            Guid.NewGuid(),
            time);
        var secretPath = configuration["Mqtt:ProtectedPasswordFile"] ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".homelab", "QualeZo", "mqtt-password.dpapi");
        // The password comes from the DPAPI file unless the caller supplies it (DPAPI exists only
        // on Windows).
        var secret = password?.Invoke() ?? ReadProtectedPassword(secretPath);
        var caPath = configuration["Mqtt:CaFile"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".homelab", "QualeZo", "ca.crt");
        // The CA file is loaded eagerly, so a missing or unreadable file makes construction throw
        // before any connection attempt.
        var ca = X509CertificateLoader.LoadCertificateFromFile(caPath);
        // The offline payload is built once, stamped with the construction time, because the will
        // message is fixed inside the options.
        var offline = Availability(AvailabilityState.Offline);
        // TLS trusts only the given CA chain, and the validation handler accepts a certificate
        // only when there are no SSL policy errors at all. The will is retained at QoS 1, so an
        // unclean disconnect leaves offline as the retained availability until the next online
        // publish overwrites it.
        _options = new MqttClientOptionsBuilder()
            .WithClientId("steammachine-agent-" + Protocol.DeviceId)
            .WithTcpServer(configuration["Mqtt:Host"] ?? "broker.example",
                configuration.GetValue("Mqtt:Port", 8883), AddressFamily.Unspecified)
            .WithCredentials(configuration["Mqtt:Username"] ?? "steammachine-agent-" + Protocol.DeviceId, secret)
            .WithProtocolVersion(MqttProtocolVersion.V500)
            .WithTlsOptions(tls => tls.UseTls(true)
                .WithTrustChain(new X509Certificate2Collection(ca))
                .WithCertificateValidationHandler(context => context.SslPolicyErrors == System.Net.Security.SslPolicyErrors.None))
            .WithWillTopic(Protocol.AvailabilityTopic)
            .WithWillPayload(MessageValidator.Serialize(offline))
            .WithWillQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
            .WithWillRetain(true)
            .Build();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Claims left unfinished by an earlier run are marked failed before any new command can be
        // received.
        var interrupted = await _journal.FailInterruptedClaimsAsync(_time.GetUtcNow(), stoppingToken);
        if (interrupted > 0)
            _logger.LogWarning("Marked {Count} interrupted command(s) as failed", interrupted);
        // These handlers are removed again in both StopAsync and Dispose.
        _profiles.Changed += OnProfilesChanged;
        _environment.Changed += OnProfilesChanged;
        _dashboard.Changed += OnProfilesChanged;
        // The directory must exist before the watcher is created, because FileSystemWatcher
        // rejects a missing path.
        Directory.CreateDirectory(CartridgePaths.DataRoot);
        using var displayWatcher = new FileSystemWatcher(CartridgePaths.DataRoot, "*.json")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
        };
        displayWatcher.Created += OnDisplaySelectionChanged;
        displayWatcher.Changed += OnDisplaySelectionChanged;
        displayWatcher.Renamed += OnDisplaySelectionChanged;
        displayWatcher.EnableRaisingEvents = true;
        // The handler is attached before the first connect, so messages delivered right after
        // subscribing are not lost. A ProtocolException is logged with its code only and any other
        // exception is logged in full; neither escapes into the client.
        _client.ApplicationMessageReceivedAsync += async message =>
        {
            if (message.ApplicationMessage.Payload.IsEmpty) return; /* Retained clear */
            // The payload is copied into one array before parsing.
            var payload = message.ApplicationMessage.Payload.ToArray();
            try
            {
                if (message.ApplicationMessage.Topic == Protocol.CommandTopic)
                {
                    var command = MessageValidator.ParseCommand(payload, _time.GetUtcNow());
                    // The command is recorded as received before handling, so it stays visible
                    // even if the handler then throws.
                    _runtime.CommandReceived(command.CommandId, command.Action.ToString(), _time.GetUtcNow());
                    await _handler.HandleAsync(command, this, _identity, stoppingToken);
                }
                else if (message.ApplicationMessage.Topic == ApplicationProtocol.CommandTopic)
                {
                    var command = MessageValidator.ParseApplicationCommand(payload, _time.GetUtcNow());
                    // The runtime label joins the ids, for example application "tv" with step
                    // "open" gives "ApplicationAction:tv:open".
                    _runtime.CommandReceived(command.CommandId, "ApplicationAction:" + command.ApplicationId + ":" + command.StepId, _time.GetUtcNow());
                    await _handler.HandleApplicationAsync(command, this, _identity, stoppingToken);
                }
                else if (message.ApplicationMessage.Topic == ApplicationProtocol.EnvironmentCatalogTopic)
                    await _environment.UpdateAsync(MessageValidator.ParseEnvironmentCatalog(payload), stoppingToken);
            }
            catch (ProtocolException exception) { _logger.LogWarning("Rejected command: {Code}", exception.Code); }
            catch (Exception exception) { _logger.LogError(exception, "Command handler failed"); }
        };
        // The backoff starts at 1 s and doubles after each failure, capped at 30: 1, 2, 4, 8, 16,
        // 30, 30. It resets to 1 s after a successful connect.
        var delay = TimeSpan.FromSeconds(1);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (!_client.IsConnected)
                {
                    // The steps run in order: connect, subscribe, announce online, publish the
                    // catalog, then mark the runtime connected. If any step throws, control goes
                    // to the backoff catch.
                    await _client.ConnectAsync(_options, stoppingToken);
                    await _client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
                        .WithTopicFilter(Protocol.CommandTopic, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                        .WithTopicFilter(ApplicationProtocol.CommandTopic, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                        .WithTopicFilter(ApplicationProtocol.EnvironmentCatalogTopic, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce).Build(), stoppingToken);
                    await PublishAvailabilityAsync(AvailabilityState.Online, stoppingToken);
                    await PublishCatalogAsync(stoppingToken);
                    _runtime.Connected(_time.GetUtcNow());
                    delay = TimeSpan.FromSeconds(1);
                }
                // The delay uses the injected TimeProvider rather than the system clock.
                await Task.Delay(TimeSpan.FromSeconds(30), _time, stoppingToken);
                await PublishAvailabilityAsync(AvailabilityState.Online, stoppingToken);
                var routing = CartridgeTelevisionRouting();
                // The catalog is republished when nothing has been published yet or the routing
                // has changed, for example when the display selection moves to the television.
                if (_publishedCartridgeRoute is null || _publishedCartridgeRoute.Value != routing)
                    await PublishCatalogAsync(stoppingToken);
                _runtime.Heartbeat(_time.GetUtcNow());
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                _logger.LogWarning("MQTT unavailable: {Error}", exception.Message);
                _runtime.Disconnected("MQTT utilgængelig: " + exception.Message);
                await Task.Delay(delay, _time, stoppingToken);
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
            }
        }
    }

    /// <summary>
    /// Status and result messages are not retained, and each throws InvalidOperationException
    /// through PublishAsync while the client is disconnected.
    /// </summary>
    public Task StatusAsync(AgentStatus status, CancellationToken ct) => PublishAsync(Protocol.StatusTopic, status, false, ct);
    public Task ResultAsync(AgentResult result, CancellationToken ct) => PublishAsync(Protocol.ResultTopic, result, false, ct);
    public Task ApplicationStatusAsync(ApplicationStatus status, CancellationToken ct) => PublishAsync(ApplicationProtocol.StatusTopic, status, false, ct);
    public Task ApplicationResultAsync(ApplicationResult result, CancellationToken ct) => PublishAsync(ApplicationProtocol.ResultTopic, result, false, ct);

    /// <summary>
    /// Each television request gets a new id and the current timestamp.
    /// </summary>
    public Task PublishCartridgeTelevisionAsync(string entityId, bool powerOn, string? source, CancellationToken ct) =>
        PublishAsync(ApplicationProtocol.CartridgeTelevisionRequestTopic,
            new CartridgeTelevisionRequest(ApplicationProtocol.Version, Guid.NewGuid(),
                entityId, powerOn, _time.GetUtcNow(), source), false, ct);

    /// <summary>
    /// Holds the last routing included in a published catalog. It is null until the first catalog
    /// publish succeeds.
    /// </summary>
    private (bool OpensOnTelevision, bool ShouldTurnOn)? _publishedCartridgeRoute;

    /// <summary>
    /// Fire-and-forget: PublishCatalogSafelyAsync catches and logs every failure, so nothing
    /// surfaces on the event source's thread.
    /// </summary>
    private void OnProfilesChanged() => _ = PublishCatalogSafelyAsync();

    private void OnDisplaySelectionChanged(object sender, FileSystemEventArgs args)
    {
        // Only the display-selection and lifecycle-settings files count, compared by name without
        // regard to case; other JSON files in the data root are ignored.
        if (!string.Equals(args.Name, Path.GetFileName(CartridgePaths.DisplaySelection),
                StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(args.Name, Path.GetFileName(CartridgePaths.LifecycleSettings),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _ = PublishCatalogAfterDisplayChangeAsync();
    }

    private async Task PublishCatalogAfterDisplayChangeAsync()
    {
        // The short pause gives the file write time to settle before the settings are read. Each
        // event still leads to its own publish.
        await Task.Delay(TimeSpan.FromMilliseconds(250));
        await PublishCatalogSafelyAsync();
    }

    private async Task PublishCatalogSafelyAsync()
    {
        // Nothing is published while disconnected, because the next successful connect publishes
        // the catalog anyway.
        try { if (_client.IsConnected) await PublishCatalogAsync(CancellationToken.None); }
        catch (Exception exception) { _logger.LogWarning("Application catalog was not published: {Error}", exception.Message); }
    }

    private async Task PublishCatalogAsync(CancellationToken ct)
    {
        await _catalogPublishGate.WaitAsync(ct);
        try
        {
            // The route is computed inside the gate, so the stored route always matches the
            // catalog that was just sent.
            var route = CartridgeTelevisionRouting();
            await PublishAsync(ApplicationProtocol.CatalogTopic,
                _profiles.Catalog(_time.GetUtcNow(), _dashboard.PublishedLayout(),
                    route.OpensOnTelevision, route.ShouldTurnOn), true, ct);
            // The route is recorded only after the publish completes, so a failed publish leaves
            // the loop to retry when the routing differs.
            _publishedCartridgeRoute = route;
        }
        finally { _catalogPublishGate.Release(); }
    }

    private (bool OpensOnTelevision, bool ShouldTurnOn) CartridgeTelevisionRouting()
    {
        try
        {
            // Any failure while loading the settings or querying the displays falls back to
            // (false, false) and logs a warning.
            var display = CartridgePresentationSettings.LoadDisplay();
            var displays = _platform.GetDisplays();
            var lifecycle = CartridgeLifecycleSettings.Load();
            return (CartridgeTelevisionPolicy.OpensOnTelevision(display, displays),
                CartridgeTelevisionPolicy.ShouldTurnOn(lifecycle, display, displays));
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Cartridge display destination could not be resolved");
            return (false, false);
        }
    }

    private Task PublishAvailabilityAsync(AvailabilityState state, CancellationToken ct) =>
        PublishAsync(Protocol.AvailabilityTopic, Availability(state), true, ct);

    /// <summary>
    /// Each call stamps the current time, so every online heartbeat carries a fresh timestamp.
    /// </summary>
    private AgentAvailability Availability(AvailabilityState state) =>
        new(Protocol.Version, state, _identity.Version, _identity.BootId, _time.GetUtcNow());

    private async Task PublishAsync<T>(string topic, T payload, bool retained, CancellationToken ct)
    {
        // The loop catches this exception into the backoff path, and the event-driven paths check
        // IsConnected first.
        if (!_client.IsConnected) throw new InvalidOperationException("mqtt_not_connected");
        // Every message is serialized and sent at QoS 1; only catalog and availability set the
        // retain flag.
        var message = new MqttApplicationMessageBuilder().WithTopic(topic)
            .WithPayload(MessageValidator.Serialize(payload))
            .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
            .WithRetainFlag(retained).Build();
        await _client.PublishAsync(message, ct);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _profiles.Changed -= OnProfilesChanged;
        _environment.Changed -= OnProfilesChanged;
        _dashboard.Changed -= OnProfilesChanged;
        { _runtime.Disconnected("Stoppet"); if (_client.IsConnected) { await PublishAvailabilityAsync(AvailabilityState.Offline, cancellationToken); await _client.DisconnectAsync(new MqttClientDisconnectOptions(), cancellationToken); } }
        // The base implementation cancels the stopping token and waits for ExecuteAsync to finish.
        await base.StopAsync(cancellationToken);
    }

    public override void Dispose()
    {
        _profiles.Changed -= OnProfilesChanged;
        _environment.Changed -= OnProfilesChanged;
        _dashboard.Changed -= OnProfilesChanged;
        _client.Dispose();
        base.Dispose();
    }

    private static string ReadProtectedPassword(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
        // Decryption uses fixed entropy bytes and CurrentUser scope, so only the same Windows user
        // account can unprotect the file.
        var bytes = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), "SteamMachineAgent"u8.ToArray(),
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The decrypted bytes are zeroed after decoding, even if decoding throws.
        try { return System.Text.Encoding.UTF8.GetString(bytes); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }
}
