/*
 * Builds and starts a generic host for tests on its own temporary data root, then lets a test send
 * commands over a named pipe and tear everything down afterwards. StartAsync writes the module
 * selection file, runs the optional prepare callback and registers services before starting the
 * host. DisposeAsync stops the host, clears the root variable and removes the directory.
 */
using System.Text.Json;
using LorroVel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QualeZo.Windows;

namespace Kit.Tests;

/// <summary>Host tests share process-wide state (the data root variable), so they run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class KitHostCollection
{
    /// <summary>
    /// Test classes join the serial xUnit collection by this name.
    /// </summary>
    public const string Name = "Kit host";
}

/// <summary>
/// The host composed as Program.Main composes it (module choice read from the data root,
/// CartridgeWindowsBootstrap.Add, the generic host started), on a temporary data root, with short
/// pipe names; the test talks to the command pipe as the front end does.
/// </summary>
public sealed class KitHost : IAsyncDisposable
{
    private KitHost(string root, IHost host, string commands, string playerData)
    {
        Root = root;
        Host = host;
        CommandPipe = commands;
        PlayerDataPipe = playerData;
    }

    public string Root { get; }
    public IHost Host { get; }
    public IServiceProvider Services => Host.Services;
    public string CommandPipe { get; }
    public string PlayerDataPipe { get; }

    public static async Task<KitHost> StartAsync(
        string[]? modules = null,
        IDictionary<string, string?>? settings = null,
        bool preview = true,
        Action<string>? prepare = null,
        Action<IServiceCollection>? services = null)
    {
        var root = Directory.CreateTempSubdirectory("kit-").FullName;
        // This variable is process-wide, which is why host tests cannot run in parallel.
        Environment.SetEnvironmentVariable("QUALEZO_CARTRIDGE_PREVIEW_ROOT", root);
        // This must be written before LoadBundled reads the root. A null module list becomes an
        // empty enabled array.
        File.WriteAllText(Path.Combine(root, CartridgeModuleSelection.FileName),
            JsonSerializer.Serialize(new { formatVersion = 1, enabled = modules ?? [] }));
        // The callback runs after the selection file is written, so it can seed or overwrite files
        // before the host reads them.
        prepare?.Invoke(root);
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(Array.Empty<string>());
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Agent:Database"] = Path.Combine(root, "agent.sqlite") });
        // Later configuration sources win, so settings can override Agent:Database.
        if (settings is not null) builder.Configuration.AddInMemoryCollection(settings);
        var plan = CartridgeModuleSelection.LoadBundled(root, null);
        CartridgeWindowsBootstrap.Add(builder.Services, plan, preview, root, null);
        // Eight hex characters of a GUID, for example "kc3f9a1b2c" and "kp3f9a1b2c", keep pipe
        // names short and unique per host.
        var id = Guid.NewGuid().ToString("N")[..8];
        builder.Services.AddSingleton(new CartridgePipeEndpoints("kc" + id, "kp" + id));
        // These registrations come after the bootstrap ones, so the last registration wins for
        // single-service resolution.
        services?.Invoke(builder.Services);
        var host = builder.Build();
        await host.StartAsync();
        return new KitHost(root, host, "kc" + id, "kp" + id);
    }

    public Task<CartridgeReply> SendAsync(CartridgeRequest request) =>
        CartridgePipe.SendAsync(CommandPipe, request, CancellationToken.None);

    public Task<CartridgeReply> SendAsync(string operation, string? gameId = null) =>
        SendAsync(new CartridgeRequest(1, operation, gameId));

    public async ValueTask DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        Environment.SetEnvironmentVariable("QUALEZO_CARTRIDGE_PREVIEW_ROOT", null);
        // Cleanup is best effort: IO and access errors from leftover files are ignored.
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
