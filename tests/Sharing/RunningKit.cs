using System.Net;
using LorroVel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QualeZo.Windows;
using Xunit;

namespace Kit.Tests;

/// <summary>
/// The Kit host started as Program.Main starts it (CartridgeWindowsBootstrap.Add with a plan on a
/// data root, then StartAsync), on a temporary data root with one module active and short pipe
/// names. CartridgePaths.DataRoot points at the same root while it runs.
/// </summary>
internal sealed class RunningKit : IAsyncDisposable
{
    private const string RootVariable = "QUALEZO_CARTRIDGE_PREVIEW_ROOT";
    private readonly string? _previousRoot;

    static RunningKit()
    {
        // Requests to anything but loopback go to a closed loopback port, so no test can reach an
        // outside host (the public metadata sources of local enrichment fail at once instead).
        using var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        System.Net.Http.HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{closed}/", BypassOnLocal: true);
    }

    private RunningKit(string root, IHost host, CartridgePipeEndpoints pipes, string? previousRoot)
    {
        Root = root;
        Host = host;
        Pipes = pipes;
        _previousRoot = previousRoot;
    }

    public string Root { get; }
    public IHost Host { get; }
    public IServiceProvider Services => Host.Services;
    public CartridgePipeEndpoints Pipes { get; }

    public static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "kit-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(root);
        return root;
    }

    public static async Task<RunningKit> StartAsync(string root, string module, CartridgeFeatures feature,
        IDictionary<string, string?>? settings = null, Action<IServiceCollection>? adjust = null)
    {
        var previous = Environment.GetEnvironmentVariable(RootVariable);
        Environment.SetEnvironmentVariable(RootVariable, root);
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(
            new HostApplicationBuilderSettings { ContentRootPath = root, Args = [] });
        // The agent's files default to the user profile; they are kept in the data root instead.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Agent:Database"] = Path.Combine(root, "agent", "agent.sqlite") });
        if (settings is not null) builder.Configuration.AddInMemoryCollection(settings);
        var plan = CartridgeModules.Resolve(
            [CartridgeModules.Definition(CartridgeModules.Basis), CartridgeModules.Definition(module)], feature);
        CartridgeWindowsBootstrap.Add(builder.Services, plan, false, root);
        var id = Guid.NewGuid().ToString("N")[..8];
        var pipes = new CartridgePipeEndpoints("kc" + id, "kd" + id);
        builder.Services.AddSingleton(pipes);
        adjust?.Invoke(builder.Services);
        var host = builder.Build();
        await host.StartAsync();
        return new RunningKit(root, host, pipes, previous);
    }

    public Task<CartridgeReply> SendAsync(CartridgeRequest request) =>
        CartridgePipe.SendAsync(Pipes.Commands, request, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

    /// <summary>Polls until the condition holds; fails the test after the timeout.</summary>
    public static async Task Until(Func<Task<bool>> condition, string what, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    public static Task Until(Func<bool> condition, string what, int seconds = 30) =>
        Until(() => Task.FromResult(condition()), what, seconds);

    public async ValueTask DisposeAsync()
    {
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            await Host.StopAsync(stop.Token);
        Host.Dispose();
        Environment.SetEnvironmentVariable(RootVariable, _previousRoot);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
