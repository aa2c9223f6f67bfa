using System.Net;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using LorroVel;
using Microsoft.Extensions.DependencyInjection;
using QualeZo.Desktop;
using QualeZo.Desktop.ViewModels;
using QualeZo.Windows;

namespace Kit.Tests.Kit;

/// <summary>
/// The Kit window's side of the host tests: one headless Avalonia session (no screen, no drawing)
/// for the whole run, the host composed by KitHost with its pipes under the names Program.Main uses
/// (the window's backend sends setup and hub requests there), and the view model over the
/// WindowsDesktopBackend that host built, on the UI thread.
/// </summary>
public static class KitWindow
{
    // Each dispatch gets an App of its own, so one test can start it as Program.Main does.
    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(KitWindow), AvaloniaTestIsolationLevel.PerTest));

    static KitWindow()
    {
        // Requests to anything but loopback go to a closed loopback port, so no test reaches an
        // outside host.
        using var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{closed}/", BypassOnLocal: true);
    }

    /// <summary>Called once by the session, which sets up a new App from the builder for each dispatch.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        _builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
    private static AppBuilder? _builder;

    /// <summary>
    /// The headless session has no way to give its App a lifetime, so the builder's lifetime is set
    /// as SetupWithLifetime sets it; the next App then starts with it as under Program.Main.
    /// </summary>
    private static void SetLifetime(IApplicationLifetime? lifetime) =>
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(_builder, lifetime);

    public static Task<KitHost> StartHostAsync(string[]? modules = null, IDictionary<string, string?>? settings = null,
        Action<string>? prepare = null, Action<IServiceCollection>? services = null) =>
        KitHost.StartAsync(modules, settings, preview: true, prepare, s =>
        {
            s.AddSingleton(new CartridgePipeEndpoints(CartridgePipe.Name, CartridgePipe.PlayerDataName));
            services?.Invoke(s);
        });

    /// <summary>Runs <paramref name="body"/> on the UI thread.</summary>
    public static Task Ui(Func<Task> body) =>
        Session.Value.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    /// <summary>
    /// Runs <paramref name="body"/> on the UI thread of an App started with a desktop lifetime, as
    /// Program.Main starts it (App.Backend and the other hooks must be set first).
    /// </summary>
    public static async Task WithDesktopApp(Func<App, MainWindow, Task> body)
    {
        _ = Session.Value;
        var opened = new List<MainWindow>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(MainWindow), (sender, _) => opened.Add((MainWindow)sender!));
        SetLifetime(new ClassicDesktopStyleApplicationLifetime());
        try { await Ui(() => body((App)Application.Current!, Assert.Single(opened))); }
        finally { SetLifetime(null); }
    }

    /// <summary>
    /// Runs <paramref name="body"/> on the UI thread with a view model over the host's backend, once
    /// its first refresh and update check are done.
    /// </summary>
    public static Task WithViewModel(KitHost kit, Func<MainWindowViewModel, Task> body) => Ui(async () =>
    {
        using var model = new MainWindowViewModel(kit.Services.GetRequiredService<WindowsDesktopBackend>());
        await Until(() => model.Runtime.Version != "–" && !model.IsBusy, "the first refresh");
        await body(model);
    });

    public static async Task Until(Func<bool> condition, string what, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(25);
        }
    }

    /// <summary>A request to the host over its command pipe, as the window sends one.</summary>
    public static Task<CartridgeReply> SendAsync(CartridgeRequest request) => CartridgePipe.SendAsync(request);
}
