/*
 * Starts the Windows desktop host. A chain of early checks either hands control to the installed
 * package loader, runs a one-shot command, or refuses the start with an exit code or a message
 * box. After that, a named mutex decides whether this process is the first copy. A later copy only
 * raises a named show or entry signal for the running copy and exits. The first copy may finish a
 * resumed setup, builds the generic host from the module plan, and wires delegates and flags into
 * the static App class. It then blocks in the Avalonia desktop lifetime, and nested finally blocks
 * dispose the host and both signals in reverse order of creation.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LorroVel;
using LorroVel.ModuleContracts;
using QualeZo.Desktop;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace QualeZo.Windows;

/// <summary>QualeZo Windows entry point.</summary>
public static class Program
{
    /// <summary>
    /// Lets the given process take the foreground. A second copy calls it before signalling, so the
    /// running copy can bring its own window forward.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    /// <summary>
    /// Reports whether a first copy already holds the agent mutex by opening the same scoped name
    /// that Main later creates. The two names must stay identical. A start carrying a setup resume
    /// argument always gets false, so it is never diverted away from the installed package loader.
    /// </summary>
    private static bool AnotherCopyRuns(string[] args)
    {
        if (args.Any(arg => arg.StartsWith("--resume-setup=", StringComparison.Ordinal))) return false;
        var preview = args.Contains("--cartridge-preview", StringComparer.OrdinalIgnoreCase);
        // Opening does not take ownership. The handle only proves that the name exists, so it is
        // disposed at once.
        if (!Mutex.TryOpenExisting(RalnodorInstallation.Current.Scope(preview ? "QualeZo.Cartridge.PreviewAgent" : "QualeZo.Agent"), out var running)) return false;
        running.Dispose();
        return true;
    }

    /// <summary>Starts the Windows desktop host.</summary>
    [STAThread]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void Main(string[] args)
    {
        // Main is marked Windows-only, but this runtime check still throws on any other platform
        // before anything else runs.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Carl's Cartridge kræver Windows.");
        }

        // An installed copy loads the program and its modules from verified packages; the loaded
        // program comes back here through its entry point with the binding set. A second start
        // while a copy runs goes on below, where it hands its request to the running copy.
        if (CartridgeApplicationBinding.Current is null && LorroVel.ModuleRuntime.InstalledCartridgeStart.Installed(AppContext.BaseDirectory) &&
            !AnotherCopyRuns(args))
        {
            Environment.ExitCode = LorroVel.ModuleRuntime.InstalledCartridgeStart.Run(args);
            return;
        }

        // SequenceEqual needs exactly these two arguments in this order. For example,
        // "--verify-modules --cartridge-preview" does not match and falls through to the normal
        // start.
        if (new[] { "--cartridge-preview", "--verify-modules" }.SequenceEqual(args))
        {
            Environment.ExitCode = CartridgeCompositionVerification.RunBundled();
            return;
        }

        // Any argument rejected by the game installation policy stops the start with exit code 2
        // before any mutex or data folder is touched.
        if (args.Any(GameInstallationPolicy.RejectsCommandLine))
        {
            Console.Error.WriteLine("Cartridge henter spilfiler, men installerer, opdaterer og afinstallerer ikke spil. Åbn mappen, installér selv, og registrér spillets startfil i biblioteket.");
            Environment.ExitCode = 2;
            return;
        }

        // These maintenance commands match only as the sole argument. With any extra argument they
        // fall through to the normal start.
        if (args.Length == 1 && args[0] == "--sync-cartridge-catalog")
        {
            Environment.ExitCode = CatalogMaintenanceCommand.Run();
            return;
        }

        if (args.Length == 1 && args[0] == "--repair-game-launch-compatibility")
        {
            Environment.ExitCode = GameLaunchCompatibilityRepair.RunInstallerRepair(null);
            return;
        }

        // An entry request from an elevated administrator process is refused before the mutex is
        // taken, so such a start never signals a running copy.
        if (CartridgeEntryPoint.Requested(args) &&
            new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            Environment.ExitCode = 740;
            MessageBoxW(nint.Zero, "Åbn Carl's Cartridge fra Start-menuen med din normale Windows-konto.",
                "Carl's Cartridge", 0x10);
            return;
        }

        var preview = args.Contains("--cartridge-preview", StringComparer.OrdinalIgnoreCase);
        // In an alpha installation, a preview start is allowed only when the installation is also
        // diagnostic. Otherwise it exits with code 2.
        if (preview && RalnodorInstallation.Current.IsAlpha && !RalnodorInstallation.Current.IsDiagnostic)
        {
            Environment.ExitCode = 2;
            return;
        }
        // The setup object is created before the mutex because the resume wait below already needs
        // it.
        var setup = new CartridgeSetup(CartridgePaths.DataRoot, null);
        // Exactly one resume argument is accepted, and its suffix must be a GUID written as 32 hex
        // digits without hyphens (format "N"). Two such arguments, a preview start with one, or a
        // malformed value all end with exit code 2.
        var resumeIds = args.Where(arg => arg.StartsWith("--resume-setup=", StringComparison.Ordinal)).ToArray();
        var resumeId = resumeIds.Length == 1 ? resumeIds[0]["--resume-setup=".Length..] : null;
        if (resumeIds.Length > 1 || resumeIds.Length == 1 && (preview || !Guid.TryParseExact(resumeId, "N", out _)))
        {
            Environment.ExitCode = 2;
            return;
        }
        if (resumeId is not null)
        {
            try
            {
                // The wait uses a 30-second limit and runs before this process takes the mutex.
                // Any exception from it shows the setup failure box and ends the start.
                CartridgeSetupLifecycle.WaitForParentAsync(setup, resumeId, new WindowsSetupRestartProcess(),
                    TimeSpan.FromSeconds(30), CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                SetupRestartFailed();
                return;
            }
        }

        // The signal names depend on preview mode, so a preview copy and a normal copy never
        // answer each other's requests.
        var showSignal = new DesktopShowSignal(preview
            ? RalnodorInstallation.Current.Scope("QualeZo.Desktop.Preview.Show")
            : RalnodorInstallation.Current.Scope("QualeZo.Desktop.Show"));
        try
        {
            var cartridgeSignal = new DesktopShowSignal(preview
                ? RalnodorInstallation.Current.Scope("QualeZo.Cartridge.Preview.Entry")
                : RalnodorInstallation.Current.Scope("QualeZo.Cartridge.Entry"));
            try
            {
                // The mutex is created already owned, and firstInstance is false when the name
                // exists. The using keeps it held for the whole run of Main, which is what
                // AnotherCopyRuns in a later process detects.
                using var instance = new Mutex(true, preview
                    ? RalnodorInstallation.Current.Scope("QualeZo.Cartridge.PreviewAgent")
                    : RalnodorInstallation.Current.Scope("QualeZo.Agent"), out var firstInstance);
                if (!firstInstance)
                {
                    // "--show" takes precedence over an entry request. A second copy with neither
                    // request exits without raising any signal.
                    if (args.Contains("--show", StringComparer.OrdinalIgnoreCase))
                    {
                        AllowExistingWindowToForeground();
                        showSignal.Request();
                        return;
                    }

                    if (CartridgeEntryPoint.Requested(args))
                    {
                        AllowExistingWindowToForeground();
                        cartridgeSignal.Request();
                    }
                    return;
                }
                // App polls these Consume delegates to pick up requests raised by later copies.
                App.PollShowRequest = showSignal.Consume;
                App.PollCartridgeRequest = cartridgeSignal.Consume;
                if (!preview)
                {
                    setup.EnsureInitialModuleChoice();
                }
                CartridgeDataRestart? completedSetupTask = null;
                var blockedSetup = false;
                if (resumeId is not null)
                {
                    // The restart record is read before activation and read again in the catch.
                    // That second read judges the state left after the failure.
                    completedSetupTask = new CartridgeSetupRestart(setup).Read()?.DataTask;
                    try
                    {
                        CartridgeSetupLifecycle.ActivateInReplacement(setup, resumeId, new WindowsSetupRestartProcess(),
                            new SessionJournal(Path.Combine(setup.DeviceRoot, "sessions.sqlite"), null),
                            new GameCatalog(Path.Combine(CartridgeRuntimeData.Root(setup.DeviceRoot), "catalog.sqlite"), setup.DeviceRoot),
                            new CartridgeGameRuntime());
                    }
                    catch (Exception)
                    {
                        // A failed activation is tolerated only when a data task was recorded and
                        // the record now reads "review". In that case, both data locations are
                        // resolved as a probe. Start continues with blockedSetup set only if both
                        // succeed, and blockedSetup suppresses the backup export below.
                        if (completedSetupTask is null || new CartridgeSetupRestart(setup).Read()?.State != "review")
                        {
                            SetupRestartFailed();
                            return;
                        }
                        try
                        {
                            CartridgeRuntimeData.Root(setup.DeviceRoot);
                            PlayerDataBinding.Location(setup.DeviceRoot);
                        }
                        catch (Exception)
                        {
                            SetupRestartFailed();
                            return;
                        }
                        blockedSetup = true;
                    }
                }
                if (!preview)
                {
                    // Cache cleanup runs only outside preview. The assembly version falls back to
                    // 0.0 when none is set.
                    ArtworkCacheCleanup.Run(CartridgePaths.DataRoot);
                    UpdateCacheCleanup.Run(UpdateCacheCleanup.DefaultRoot,
                        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0));
                }

                // The host builder gets the arguments without the preview, open and resume flags.
                // The full argument list is still used for the App flags below.
                var builder = Host.CreateApplicationBuilder(args.Where(arg =>
                    !arg.Equals("--cartridge-preview", StringComparison.OrdinalIgnoreCase) &&
                    !arg.Equals("--open-cartridge", StringComparison.OrdinalIgnoreCase) &&
                    !arg.StartsWith("--resume-setup=", StringComparison.Ordinal)
                ).ToArray());
                var binding = CartridgeApplicationBinding.Current;
                // A start through the installed loader supplies its own plan and context.
                // Otherwise the bundled module selection is loaded and the context is null.
                var plan = binding?.Plan ?? CartridgeModuleSelection.LoadBundled(CartridgePaths.DataRoot, null);
                CartridgeWindowsBootstrap.Add(builder.Services,
                    plan,
                    preview, CartridgePaths.DataRoot, binding?.Context);
                var host = builder.Build();
                try
                {
                    // Preview runs no desktop UI. Creating the manual-reset event already
                    // signalled marks the preview as ready under that name, and the handle stays
                    // open until the host shuts down.
                    if (preview)
                    {
                        host.StartAsync().GetAwaiter().GetResult();
                        if (binding is not null)
                        {
                            binding.Context.ReportStartedAsync(host.Services, CancellationToken.None).AsTask().GetAwaiter().GetResult();
                        }
                        using var ready = new EventWaitHandle(true, EventResetMode.ManualReset,
                            RalnodorInstallation.Current.Scope("QualeZo.Desktop.Preview.Ready"));
                        host.WaitForShutdown();
                        return;
                    }

                    // The host is started and reported before any App property reads services from
                    // it.
                    host.StartAsync().GetAwaiter().GetResult();
                    if (binding is not null)
                    {
                        binding.Context.ReportStartedAsync(host.Services, CancellationToken.None).AsTask().GetAwaiter().GetResult();
                    }
                    App.Backend = host.Services.GetRequiredService<WindowsDesktopBackend>();
                    App.OpenDataStatusAfterRestart = completedSetupTask is not null;
                    // The export starts only for a "backup_capture" task that was not blocked. An
                    // expected export failure sets blockedSetup instead of aborting the start.
                    if (completedSetupTask?.Kind == "backup_capture" && !blockedSetup)
                    {
                        var dataTask = completedSetupTask;
                        try
                        {
                            host.Services.GetRequiredService<CartridgeDataService>()
                                .BeginExport(dataTask.OperationId, dataTask.Destination);
                        }
                        catch (Exception failure) when (CartridgeDataService.Expected(failure))
                        {
                            blockedSetup = true;
                        }
                    }
                    host.Services.GetService<QualeZo.Desktop.IDesktopControllerService>()?.SetEnabled(true);
                    var requestedInstall = StartupVisibility.ConsumeInstallRequest(CartridgePaths.ApplicationRoot);
                    var previousVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
                    var restart = UpdateRestartState.Consume(UpdateRestartState.DefaultRoot,
                        previousVersion, DateTimeOffset.UtcNow);
                    var setupState = setup.Status();
                    // The setup page wins while setup has a next step or its activation is not
                    // "active". Otherwise the page comes from the update restart record, and it is
                    // null when there is none.
                    var requestedPage = setupState is not null &&
                        (setupState.NextStep is not null || setupState.Activation != "active")
                        ? "setup" : restart?.KitPage;
                    App.InitialPage = requestedPage;
                    App.RestoreCartridgeAfterInstall = restart?.CartridgeWasOpen == true;
                    // The window starts hidden only when nothing asks for it: no completed setup
                    // task, no page, no install request, no update restart, and StartupVisibility
                    // allows it for these arguments.
                    App.StartHidden = completedSetupTask is null && requestedPage is null &&
                        !requestedInstall && restart is null && StartupVisibility.StartHidden(args);
                    App.ForegroundAfterInstall = requestedInstall || restart is not null;
                    // The closure re-reads the setup status on every call, so the entry point sees
                    // setup changes made after startup.
                    var entry = new CartridgeEntryPoint(() =>
                    {
                        var status = setup.Status();
                        return status is not null && (status.NextStep is not null || status.Activation != "active");
                    }, App.ShowFromController,
                        host.Services.GetRequiredService<ICartridgeLauncher>(),
                        new CartridgeActionJournal(Path.Combine(setup.DeviceRoot, "actions.sqlite")));
                    // Task.Run keeps entry.Open off the thread that calls the delegate.
                    App.OpenCartridgeRequested = () => Task.Run(entry.Open);
                    App.OpenCartridgeOnStartup = CartridgeEntryPoint.Requested(args);
                    App.ExitRequested = async () => await host.StopAsync();
                    App.ExitBlockReason = () => InstallationQuiescence.BlockReason(setup.DeviceRoot);
                    var lifecycle = host.Services.GetRequiredService<CartridgeSetupLifecycle>();
                    App.PollSetupRestart = lifecycle.TakeRequest;
                    // The 45-second token bounds both the host stop and the launch of the
                    // replacement.
                    App.SetupRestartRequested = async id =>
                    {
                        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                        await lifecycle.StopAndLaunchAsync(id, host.StopAsync, stop.Token);
                    };
                    // After a resume, the library or data status opens directly unless the data
                    // task asks not to return to the library. The journal entry is keyed by the
                    // resume id. On success the window stays hidden and the data status flag is
                    // cleared, because the launcher already showed it. Any failure makes the
                    // window visible instead.
                    if (resumeId is not null && (completedSetupTask is null || completedSetupTask.ReturnToLibrary))
                    {
                        try
                        {
                            var journal = new CartridgeActionJournal(Path.Combine(setup.DeviceRoot, "actions.sqlite"));
                            var command = journal.Begin("setup_library_open:" + resumeId);
                            var launcher = host.Services.GetRequiredService<ICartridgeLauncher>();
                            if (completedSetupTask is null) { launcher.Open(); } else { launcher.OpenDataStatus(); }
                            journal.Complete(command, true);
                            App.StartHidden = true;
                            App.OpenDataStatusAfterRestart = false;
                        }
                        catch (Exception)
                        {
                            App.StartHidden = false;
                        }
                    }

                    // This call blocks until Avalonia shuts down explicitly. The host is then
                    // stopped only if it has not already stopped, for example through
                    // ExitRequested.
                    DesktopHost.BuildAvaloniaApp()
                        .StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
                    if (!host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopped.IsCancellationRequested)
                    {
                        host.StopAsync().GetAwaiter().GetResult();
                    }
                }
                finally
                {
                    // Disposal runs on every path out of the host block, including the early
                    // return in preview mode.
                    host.Dispose();
                }
            }
            finally
            {
                cartridgeSignal.Dispose();
            }
        }
        finally
        {
            showSignal.Dispose();
        }
    }

    /// <summary>
    /// Shared exit for setup restart failures: exit code 2 plus an error message box.
    /// </summary>
    private static void SetupRestartFailed()
    {
        Environment.ExitCode = 2;
        MessageBoxW(nint.Zero, "Opsætningen blev ikke aktiveret. Valg og tidligere filer er bevaret til gennemgang. Start Carl's Cartridge for at se de gemte valg.",
            "Carl's Cartridge", 0x10);
    }

    /// <summary>
    /// Grants foreground permission to the first other process that has the same name, runs in the
    /// same session and uses the same executable path. Every enumerated Process is disposed.
    /// </summary>
    private static void AllowExistingWindowToForeground()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
        {
            using (process)
            {
                try
                {
                    // Reading MainModule can throw for a process that is inaccessible or has
                    // exited. Such a process is skipped rather than ending the search.
                    if (process.Id == current.Id || process.SessionId != current.SessionId ||
                        !string.Equals(process.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    AllowSetForegroundWindow((uint)process.Id);
                    return;
                }
                catch (Exception failure) when (failure is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    continue;
                }
            }
        }
    }

    /// <summary>
    /// The Unicode entry point is used so the Danish message text passes through unchanged.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);
}
