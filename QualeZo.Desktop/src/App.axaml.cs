/*
 * Runs the tray-resident desktop shell. Startup builds the main view model, the window, a tray
 * menu and a 250 ms dispatcher timer from static hooks that the host must set beforehand. Closing
 * the window only hides it, so the process keeps running until ExitAsync or RestartSetupAsync
 * calls Shutdown. Those two paths share the _exiting and _restarting flags, which also stop the
 * timer's polling and any cartridge open from starting during teardown. Static entry points let
 * other code show, hide or exit the shell; where they post work, it runs on the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using LorroVel;
using QualeZo.Desktop.ViewModels;
using DesktopApplication = Avalonia.Application;
using System.Threading;

namespace QualeZo.Desktop;

public sealed class App : DesktopApplication
{
    private TrayIcon? _trayIcon;
    private MainWindow? _window;
    private DispatcherTimer? _refreshTimer;
    /// <summary>
    /// _exiting lets the Closing handler pass a real close, _restarting blocks a second exit or
    /// restart, and _openingCartridge keeps two cartridge opens from overlapping.
    /// </summary>
    private bool _exiting, _restarting, _openingCartridge;
    /// <summary>
    /// Named manual-reset event. It is created only on Windows and signalled while the shell is up.
    /// </summary>
    private EventWaitHandle? _ready;
    private MainWindowViewModel? _viewModel;

    /// <summary>
    /// With the default true, the window stays hidden at startup and the view model is told it is
    /// not visible.
    /// </summary>
    public static bool StartHidden { get; set; } = true;
    public static IDesktopBackend? Backend { get; set; }
    public static Func<Task>? ExitRequested { get; set; }
    /// <summary>
    /// A non-null result cancels the exit; the reason is reported in the window instead.
    /// </summary>
    public static Func<string?>? ExitBlockReason { get; set; }
    public static bool ForegroundAfterInstall { get; set; }
    public static bool RestoreCartridgeAfterInstall { get; set; }
    public static string? InitialPage { get; set; }
    public static bool OpenDataStatusAfterRestart { get; set; }
    /// <summary>
    /// Polled on every timer tick; true brings the window forward.
    /// </summary>
    public static Func<bool>? PollShowRequest { get; set; }
    public static Func<bool>? PollCartridgeRequest { get; set; }
    public static Func<Task>? OpenCartridgeRequested { get; set; }
    public static bool OpenCartridgeOnStartup { get; set; }
    /// <summary>
    /// A non-null id starts a setup restart, which takes the place of that tick's periodic refresh.
    /// </summary>
    public static Func<string?>? PollSetupRestart { get; set; }
    public static Func<string, Task>? SetupRestartRequested { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The tray application owns explicit shutdown; closing the window only hides it
            // (we intercept Closing below) and hiding must not terminate the process.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The host must assign Backend before the framework finishes initializing, or startup
            // fails here.
            var backend = Backend ?? throw new InvalidOperationException(
                "Desktop backend has not been configured.");
            var viewModel = new MainWindowViewModel(backend);
            _viewModel = viewModel;
            ApplyTheme(viewModel.Theme);
            // Keeps the requested theme variant in step with the view model's Theme string.
            viewModel.PropertyChanged += (_, eventArgs) =>
            {
                if (eventArgs.PropertyName == nameof(MainWindowViewModel.Theme)) ApplyTheme(viewModel.Theme);
            };
            _window = new MainWindow { DataContext = viewModel };
            // The initial page is opened only once the window observes the view model; "setup"
            // raises SetupRequested, which nothing would hear before the window exists.
            if (InitialPage is { } page) viewModel.NavigateCommand.Execute(page);
            viewModel.SetVisible(!StartHidden);
            // Minimized counts as not visible, matching the test the timer uses to pick its
            // refresh interval.
            _window.PropertyChanged += (_, change) =>
            {
                if (change.Property == Visual.IsVisibleProperty ||
                    change.Property == Window.WindowStateProperty)
                {
                    viewModel.SetVisible(_window.IsVisible && _window.WindowState != WindowState.Minimized);
                }
            };
            // Cancels every close except the one ExitAsync or RestartSetupAsync makes after
            // setting _exiting.
            _window.Closing += (_, eventArgs) =>
            {
                if (_exiting) return;
                eventArgs.Cancel = true;
                _window.Hide();
            };
            var openSystem = new NativeMenuItem($"Åbn {RalnodorInstallation.Current.KitName}");
            openSystem.Click += (_, _) => ShowWindow();
            var cartridge = new NativeMenuItem(CartridgeLabel(backend));
            // Toggles the cartridge: one open in the foreground is closed, while a closed or
            // backgrounded one is opened. The header is then recomputed from the new state.
            cartridge.Click += async (_, _) =>
            {
                try
                {
                    if (backend.IsCartridgeOpen() && !backend.IsCartridgeInBackground())
                        await backend.CloseCartridgeAsync();
                    else await backend.OpenCartridgeAsync();
                    cartridge.Header = CartridgeLabel(backend);
                }
                catch (Exception)
                {
                    // Opening the main window is the recovery path.
                    ShowWindow();
                }
            };
            var exit = new NativeMenuItem($"Afslut {RalnodorInstallation.Current.KitName}");
            exit.Click += async (_, _) =>
            {
                await ExitAsync(desktop);
            };
            _trayIcon = new TrayIcon
            {
                Icon = _window.Icon,
                ToolTipText = RalnodorInstallation.Current.KitName,
                IsVisible = true,
                Menu = new NativeMenu { Items = { openSystem, cartridge, new NativeMenuItemSeparator(), exit } }
            };
            _trayIcon.Clicked += (_, _) => ShowWindow();
            // MinValue makes the first eligible tick refresh at once.
            var nextRefresh = DateTimeOffset.MinValue;
            _refreshTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, async (_, _) =>
                {
                    if (PollShowRequest?.Invoke() == true) ShowWindow();
                    if (!_exiting && !_restarting && PollCartridgeRequest?.Invoke() == true)
                        OpenCartridgeEntry();
                    // Restart wins over refresh, so a tick never runs both.
                    if (!_exiting && !_restarting && PollSetupRestart?.Invoke() is { } restart)
                        await RestartSetupAsync(desktop, restart);
                    else if (!_exiting && !_restarting && DateTimeOffset.UtcNow >= nextRefresh)
                    {
                        var visible = _window.IsVisible && _window.WindowState != WindowState.Minimized;
                        // Visible schedules the next refresh 2 s ahead and hidden or minimized 30
                        // s ahead. Only a visible window reloads the view model, but the tray
                        // label is updated either way.
                        nextRefresh = DateTimeOffset.UtcNow.AddSeconds(visible ? 2 : 30);
                        if (visible) await viewModel.RefreshAsync();
                        cartridge.Header = CartridgeLabel(backend);
                    }
                });
            _refreshTimer.Start();
            // A named handle lets other processes see that the desktop shell is up. It is reset on
            // exit or restart and set again if a restart fails. Named events exist only on
            // Windows; elsewhere no other process waits for it.
            if (OperatingSystem.IsWindows())
            {
                // Manual reset keeps the event signalled for any number of waiters until Reset is
                // called.
                _ready = new EventWaitHandle(false, EventResetMode.ManualReset,
                    RalnodorInstallation.Current.Scope("QualeZo.Desktop.Ready"));
                _ready.Set();
            }
            // The handle is released when the lifetime exits, whichever path caused it.
            desktop.Exit += (_, _) => { _ready?.Dispose(); _ready = null; };
            if (OpenCartridgeOnStartup)
            {
                // The flag is cleared before posting so the request runs only once. Posting defers
                // it until initialization has returned.
                OpenCartridgeOnStartup = false;
                Avalonia.Threading.Dispatcher.UIThread.Post(OpenCartridgeEntry);
            }
            if (!StartHidden)
            {
                ShowWindow();
                // Not awaited; the restore runs alongside normal startup.
                if (ForegroundAfterInstall) _ = RestoreAfterInstallAsync(viewModel, backend);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Three labels, one each for open in the background, open in the foreground and closed.
    /// </summary>
    private static string CartridgeLabel(IDesktopBackend backend) => backend.IsCartridgeOpen()
        ? (backend.IsCartridgeInBackground() ? "Vis Calletia Cartridge" : "Luk Calletia Cartridge")
        : "Åbn Calletia Cartridge";

    private async void OpenCartridgeEntry()
    {
        // The timer keeps polling if the coordinator has not finished; never stack two opens.
        if (_openingCartridge || _exiting || _restarting) return;
        // Cleared in finally, so a failed open does not block later requests.
        _openingCartridge = true;
        try
        {
            if (OpenCartridgeRequested is { } open) await open();
        }
        catch (Exception)
        {
            // The failure is reported rather than retried; the window is shown so the message can
            // be read.
            _viewModel?.ReportStartupError("Cartridge kunne ikke åbnes. Den gemte startanmodning kræver gennemgang; den gentages ikke automatisk.");
            ShowWindow();
        }
        finally { _openingCartridge = false; }
    }

    private void ShowWindow()
    {
        if (_window is null) return;
        _window.Show();
        // Show alone does not restore a minimized window.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private async Task RestoreAfterInstallAsync(MainWindowViewModel viewModel, IDesktopBackend backend)
    {
        // Waits 3 s before trying to restore the cartridge and bring the window forward.
        await Task.Delay(TimeSpan.FromSeconds(3));
        if (RestoreCartridgeAfterInstall && !_exiting)
        {
            try
            {
                if (!backend.IsCartridgeOpen()) await backend.OpenCartridgeAsync();
                await viewModel.RefreshAsync();
            }
            catch (Exception exception)
            {
                viewModel.ReportStartupError("Cartridge kunne ikke åbnes efter opdatering: " + exception.Message);
            }
        }
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Only raises a window that is still shown and not being shut down.
            if (_exiting || _window?.IsVisible != true) return;
            ShowWindow();
            // Setting Topmost on and then off lifts the window above others without leaving it
            // pinned.
            _window.Topmost = true; _window.Topmost = false; _window.Activate();
        });
    }

    public static void ShowFromController()
    {
        if (Avalonia.Application.Current is not App app) return;
        // Runs directly when already on the UI thread; otherwise the call is posted there.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) app.ShowWindow();
        else Avalonia.Threading.Dispatcher.UIThread.Post(app.ShowWindow);
    }

    /// <summary>
    /// Does nothing when the current application is not this App or no window exists yet.
    /// </summary>
    public static void HideFromWorkflow() => (Avalonia.Application.Current as App)?._window?.Hide();

    public static void RequestExitForUpdate()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (Avalonia.Application.Current is App { ApplicationLifetime: IClassicDesktopStyleApplicationLifetime desktop } app)
                await app.ExitAsync(desktop);
        });
    }

    private async Task ExitAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Ignores repeated exit requests and any exit while a restart is in progress.
        if (_exiting || _restarting) return;
        var blockReason = ExitBlockReason?.Invoke();
        if (blockReason is not null)
        {
            _viewModel?.ReportStartupError(blockReason);
            ShowWindow();
            return;
        }
        // _exiting must be set before Close so the Closing handler lets it through. The ready
        // event is reset so other processes stop seeing the shell as up. ExitRequested is awaited
        // before the window closes and Shutdown runs.
        _exiting = true;
        _ready?.Reset();
        _refreshTimer?.Stop();
        _viewModel?.Dispose();
        if (_trayIcon is not null) _trayIcon.IsVisible = false;
        if (ExitRequested is not null) await ExitRequested();
        _window?.Close();
        desktop.Shutdown();
    }

    private async Task RestartSetupAsync(IClassicDesktopStyleApplicationLifetime desktop, string id)
    {
        // Does nothing without a restart handler or while one is already running.
        if (_restarting || SetupRestartRequested is null) return;
        _restarting = true;
        _ready?.Reset();
        try
        {
            // If this throws, no teardown has happened yet and the shell stays fully usable.
            await SetupRestartRequested(id);
            // _exiting is set only after the restart is confirmed, so it stays true when finally
            // clears _restarting.
            _exiting = true;
            _refreshTimer?.Stop();
            _viewModel?.Dispose();
            if (_trayIcon is not null) _trayIcon.IsVisible = false;
            _window?.Close();
            desktop.Shutdown();
        }
        catch (Exception)
        {
            // Signals readiness again because the shell keeps running after the failed restart.
            _ready?.Set();
            _viewModel?.ReportStartupError("Genstarten blev ikke bekræftet. Dine valg og filer er bevaret. Afklar den journalførte genstart, før du prøver igen.");
            ShowWindow();
        }
        finally { _restarting = false; }
    }

    // Follow the operating system until the user has chosen a theme.
    private void ApplyTheme(string theme) => RequestedThemeVariant = theme switch
    {
        "Lyst" => ThemeVariant.Light,
        "Mørkt" => ThemeVariant.Dark,
        _ => ThemeVariant.Default
    };
}
