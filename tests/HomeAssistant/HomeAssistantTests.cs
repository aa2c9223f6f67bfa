/*
 * Tests the Home Assistant agent end to end against a real MQTT broker, and separately checks that
 * only a sleep command puts the machine to sleep. The first test builds a throwaway CA and a
 * loopback server certificate, then starts an MQTTnet TLS broker that accepts two credential
 * pairs. A second client, playing Home Assistant, records every message under the device's topics
 * while the Kit host runs the agent. The test publishes commands and a media catalogue, then
 * checks the results on MQTT, the journal, display.list and the desktop backend. The second test
 * drives AgentCommandHandler directly with a fake publisher and a fake platform, with no host or
 * broker.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LorroVel;
using LorroVel.HomeAssistant;
using LorroVel.ModuleContracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using QualeZo.Contracts;
using QualeZo.Windows;

namespace Kit.Tests;

/// <summary>
/// Tests in the same xUnit collection are not run in parallel with each other, so hosts started in
/// different tests never overlap.
/// </summary>
[Collection(KitHostCollection.Name)]
public sealed class HomeAssistantTests
{
    /// <summary>A CA and a broker certificate for 127.0.0.1 signed by it.</summary>
    private static (X509Certificate2 Ca, X509Certificate2 Server) Certificates()
    {
        // Both certificates are valid from a day before to a day after now, which tolerates small
        // clock differences during the run.
        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=Kit test CA", caKey, HashAlgorithmName.SHA256);
        // Marks the certificate as a CA with no path-length limit, and makes the extension
        // critical so the chain builder will accept it as an issuer.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", serverKey, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        // This OID is the TLS server-authentication usage, which the client's chain validation
        // expects on a broker certificate.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        // Eight random bytes serve as the serial number, so each run issues a distinct
        // certificate.
        using var signed = request.Create(ca, now.AddDays(-1), now.AddDays(1), RandomNumberGenerator.GetBytes(8));
        using var withKey = signed.CopyWithPrivateKey(serverKey);
        // The CA is reloaded from its raw bytes, so the returned copy has no private key. The
        // server certificate goes through a PKCS#12 export and reload, so the loaded certificate
        // itself holds its private key for the broker's TLS endpoint.
        return (X509CertificateLoader.LoadCertificate(ca.RawData),
            X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null));
    }

    /// <summary>
    /// Port 0 makes the OS choose a free loopback port; the listener is disposed on return, so the
    /// broker can bind the port afterwards.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// QoS 1 makes the broker acknowledge each publish, so a message has reached the broker before
    /// the await returns.
    /// </summary>
    private static MqttApplicationMessage Message(string topic, object payload) =>
        new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(MessageValidator.Serialize(payload))
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build();

    [Fact]
    public async Task AgentConnectsPublishesAndHandlesHomeAssistantCommandsInObserveMode()
    {
        var (ca, certificate) = Certificates();
        // This folder holds the CA file and the agent's SQLite database, and is deleted in the
        // finally block.
        var folder = Directory.CreateTempSubdirectory("kit-ha-").FullName;
        var caFile = Path.Combine(folder, "ca.crt");
        // The agent reads its trust anchor from a PEM file given by Mqtt:CaFile, so the CA is
        // written out rather than passed in memory.
        File.WriteAllText(caFile, ca.ExportCertificatePem());
        var port = FreePort();
        // The broker: MQTTnet's own server on loopback with TLS; it admits the two known users.
        var factory = new MqttServerFactory();
        using var broker = factory.CreateMqttServer(factory.CreateServerOptionsBuilder()
            .WithoutDefaultEndpoint()
            .WithEncryptedEndpoint().WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback).WithEncryptedEndpointPort(port)
            .WithEncryptionCertificate(certificate).WithEncryptionSslProtocol(SslProtocols.Tls12 | SslProtocols.Tls13)
            .Build());
        broker.ValidatingConnectionAsync += e =>
        {
            // Only these two exact user/password pairs connect; any other pair, including a null
            // password, is refused as a bad user name or password.
            if ((e.UserName, e.Password) is not (("agent", "agent-secret") or ("homeassistant", "ha-secret")))
                e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        await broker.StartAsync();

        // Home Assistant's side: a client that watches everything under the device's topics.
        var seen = new ConcurrentQueue<(string Topic, byte[] Payload)>();
        using var homeAssistant = new MqttClientFactory().CreateMqttClient();
        homeAssistant.ApplicationMessageReceivedAsync += e =>
        {
            // The payload is copied into an array because the message buffer belongs to the client
            // and is not kept after the handler returns.
            seen.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
            return Task.CompletedTask;
        };
        await homeAssistant.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port)
            .WithCredentials("homeassistant", "ha-secret")
            .WithTlsOptions(tls => tls.UseTls().WithTrustChain(new X509Certificate2Collection(ca))).Build());
        // The subscription is made before the agent starts, so its availability and catalogue
        // messages are already caught by the wildcard.
        await homeAssistant.SubscribeAsync(Protocol.Root + "/#", MqttQualityOfServiceLevel.AtLeastOnce);

        // No Mqtt:Password is set; the worker gets its password from the delegate registered
        // below.
        var settings = new Dictionary<string, string?>
        {
            ["Mqtt:Host"] = "127.0.0.1", ["Mqtt:Port"] = port.ToString(), ["Mqtt:CaFile"] = caFile,
            ["Mqtt:Username"] = "agent", ["Agent:Database"] = Path.Combine(folder, "agent.sqlite"),
        };
        // A claim left open by an earlier run that stopped.
        var interrupted = Guid.NewGuid();
        // A journal on the same database records a claim that never got a result, as if an earlier
        // run had stopped mid-command. A later command with this id is expected to end as
        // previous_execution_unknown.
        await new CommandJournal(new ConfigurationBuilder().AddInMemoryCollection(settings).Build())
            .ClaimAsync(interrupted, "start_continue", DateTimeOffset.UtcNow, CancellationToken.None);

        // DPAPI holds the MQTT password only on Windows; the test hands the worker its password.
        var kit = await KitHost.StartAsync([CartridgeModules.HomeAssistant], settings, preview: false,
            services: services => services.AddSingleton(p =>
                ActivatorUtilities.CreateInstance<AgentWorker>(p, (Func<string>)(() => "agent-secret"))));
        try
        {
            var entry = new HomeAssistantModuleEntryPoint();
            // Waits for the application catalogue; availability must then already be on the queue
            // and report Online.
            await Poll.Until(() => seen.Any(m => m.Topic == ApplicationProtocol.CatalogTopic), "the application catalogue");
            var availability = System.Text.Json.JsonSerializer.Deserialize<AgentAvailability>(
                seen.First(m => m.Topic == Protocol.AvailabilityTopic).Payload, ProtocolJson.Options)!;
            Assert.Equal(AvailabilityState.Online, availability.State);
            // The catalogue only has to pass validation; an exception here fails the test.
            MessageValidator.ParseApplicationCatalog(seen.First(m => m.Topic == ApplicationProtocol.CatalogTopic).Payload);
            await Poll.Until(async () => (await entry.ReadinessAsync(kit.Services, default)).State == CartridgeModuleReadiness.Ready, "readiness");

            // Open Cartridge, delivered twice, is claimed once; a workflow step; an environment catalogue.
            var now = DateTimeOffset.UtcNow;
            // The same command object is published twice below, so both deliveries carry one
            // CommandId.
            var open = new AgentCommand(1, Guid.NewGuid(), AgentAction.StartContinue, now, now.AddMinutes(5));
            await homeAssistant.PublishAsync(Message(Protocol.CommandTopic, open));
            await homeAssistant.PublishAsync(Message(Protocol.CommandTopic, open));
            // Reuses the interrupted claim's id, so this command meets the open claim seeded in
            // the journal.
            await homeAssistant.PublishAsync(Message(Protocol.CommandTopic, open with { CommandId = interrupted }));
            var step = new ApplicationCommand(4, Guid.NewGuid(), "execute_application_action", "cartridge", "cartridge", now, now.AddMinutes(5));
            await homeAssistant.PublishAsync(Message(ApplicationProtocol.CommandTopic, step));
            // One media target with a single HDMI 1 source; it should later show up as the only
            // television in display.list.
            await homeAssistant.PublishAsync(Message(ApplicationProtocol.EnvironmentCatalogTopic, new HomeAssistantEnvironmentCatalog(4, "r1", now, [],
                [new HomeAssistantMediaTarget("tv", "Stue-tv", "media_player.stue", ["HDMI 1"])])));

            // A local function, so each call re-reads the queue and sees results that arrived
            // since the last call.
            AgentResult[] Results() => seen.Where(m => m.Topic == Protocol.ResultTopic)
                .Select(m => System.Text.Json.JsonSerializer.Deserialize<AgentResult>(m.Payload, ProtocolJson.Options)!).ToArray();
            // Waits for three agent results and at least one application result before any of them
            // is checked.
            await Poll.Until(() => Results().Length == 3 && seen.Any(m => m.Topic == ApplicationProtocol.ResultTopic), "the results");
            // Every result for the duplicated command must fail with observation_mode, because
            // this configuration runs in observe mode.
            Assert.All(Results().Where(r => r.CommandId == open.CommandId), r => Assert.Equal(("failed", "observation_mode"), (r.Phase, r.DetailCode)));
            Assert.Equal("previous_execution_unknown", Results().Single(r => r.CommandId == interrupted).DetailCode);
            var stepResult = System.Text.Json.JsonSerializer.Deserialize<ApplicationResult>(
                seen.First(m => m.Topic == ApplicationProtocol.ResultTopic).Payload, ProtocolJson.Options)!;
            Assert.Equal((step.CommandId, "failed", "observation_mode"), (stepResult.CommandId, stepResult.Phase, stepResult.DetailCode));

            // The environment reaches display.list, and the journal reaches the Kit backend.
            CartridgeReply displays = null!;
            // The reply is assigned inside the lambda, so after the wait displays holds the last
            // reply, which has one television.
            await Poll.Until(async () => (displays = await kit.SendAsync(new CartridgeRequest(1, "display.list"))).Televisions?.Count == 1, "display.list");
            Assert.Equal(["HDMI 1"], Assert.Single(displays.Televisions!).Sources);
            var history = (await kit.Services.GetRequiredService<ICommandHistory>().ListHistoryAsync(default))
                .Where(h => h.CommandId == open.CommandId).ToArray();
            // Although the command was delivered twice, the journal holds exactly one history
            // entry for its id.
            Assert.Equal(("failed", "observation_mode"), (Assert.Single(history).State, history[0].DetailCode));
            var desktop = await kit.Services.GetRequiredService<WindowsDesktopBackend>().LoadAsync();
            Assert.Equal(3, desktop.History.Count);
            // The desktop history shows the failed open command under its Danish title.
            Assert.Contains(desktop.History, item => item.Title == "Åbn Cartridge mislykkedes");
            Assert.True(desktop.Runtime.Connected);
        }
        finally
        {
            // The host is disposed before the broker stops, so the agent disconnects from a broker
            // that is still running.
            await kit.DisposeAsync();
            await homeAssistant.DisconnectAsync();
            await broker.StopAsync();
            // Pooled SQLite connections keep the database file open; clearing the pools lets the
            // folder be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Runs in live mode with power actions enabled, so the only thing that can block the power-off
    /// command is its action type.
    /// </summary>
    [Fact]
    public async Task OnlyAnExplicitSleepCommandReachesS3()
    {
        var root = Directory.CreateTempSubdirectory("kit-ha-").FullName;
        try
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Agent:Mode"] = "live", ["Agent:PowerActionsEnabled"] = "true",
                ["Agent:Database"] = Path.Combine(root, "agent.sqlite"),
            }).Build();
            var platform = new SleepRecorder();
            // The handler is built directly, with a real journal and profile store on a temporary
            // database and a recording fake platform.
            var handler = new AgentCommandHandler(new CommandJournal(configuration), new ApplicationProfileStore(configuration),
                platform, TimeProvider.System, configuration);
            var publisher = new Results();
            var identity = new AgentIdentity("0.2.0", Guid.NewGuid(), TimeProvider.System);
            var now = DateTimeOffset.UtcNow;

            await handler.HandleAsync(new AgentCommand(1, Guid.NewGuid(), AgentAction.MediaPowerOff, now, now.AddMinutes(5)), publisher, identity, default);
            // A media power-off is refused as unsupported_action and does not reach the platform's
            // sleep call.
            Assert.Equal(("failed", "unsupported_action"), (publisher.Sent[^1].Phase, publisher.Sent[^1].DetailCode));
            Assert.Equal(0, platform.Sleeps);

            await handler.HandleAsync(new AgentCommand(1, Guid.NewGuid(), AgentAction.Sleep, now, now.AddMinutes(5)), publisher, identity, default);
            // An explicit Sleep command calls RequestS3Async exactly once.
            Assert.Equal(1, platform.Sleeps);
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Keeps each agent result in order, so the test can read the latest one with Sent[^1]; all
    /// status and application messages are discarded.
    /// </summary>
    private sealed class Results : IAgentPublisher
    {
        public List<AgentResult> Sent { get; } = [];
        public Task StatusAsync(AgentStatus status, CancellationToken ct) => Task.CompletedTask;
        public Task ResultAsync(AgentResult result, CancellationToken ct) { Sent.Add(result); return Task.CompletedTask; }
        public Task ApplicationStatusAsync(ApplicationStatus status, CancellationToken ct) => Task.CompletedTask;
        public Task ApplicationResultAsync(ApplicationResult result, CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>
    /// Counts calls to RequestS3Async; every other platform member returns a fixed value and has no
    /// effect.
    /// </summary>
    private sealed class SleepRecorder : IWindowsPlatform
    {
        public int Sleeps;
        public bool IsInteractiveSession => true;
        public IReadOnlyList<LocalDisplay> GetDisplays() => [];
        public Task<string> StartOrFocusPlayniteAsync(CancellationToken ct) => Task.FromResult("focused");
        public Task<string> StartOrFocusCodexAsync(CancellationToken ct) => Task.FromResult("focused");
        public Task<string> ExecuteApplicationActionAsync(ApplicationProfileAction action, string buttonName, CancellationToken ct) => Task.FromResult("done");
        public Task RequestS3Async(CancellationToken ct) { Sleeps++; return Task.CompletedTask; }
        public Task MoveCartridgeWindowAsync(int processId, string displayId, bool isTelevision, CancellationToken ct) => Task.CompletedTask;
    }
}
