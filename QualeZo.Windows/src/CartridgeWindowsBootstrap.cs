/*
 * Registers the Windows host's services in a dependency-injection container for one cartridge
 * module plan. It first validates the plan and, when an application context is given, checks that
 * the verified binding matches this data root, preview flag and module set. Otherwise it
 * preflights the bundled modules. It then adds setup, desktop, catalog, save, backup and settings
 * services as singletons, choosing one of three save stacks from the state on disk. Hosted
 * background services are only added outside preview. Modules are registered near the end, and
 * display, audio and power services come last, outside preview only.
 */
using System;
using System.IO;
using System.Linq;
using QualeZo.Desktop;
using LorroVel;
using LorroVel.ModuleContracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QualeZo.Windows;

public static class CartridgeWindowsBootstrap
{
    public static void Add(
        IServiceCollection services,
        CartridgeBootstrapPlan plan,
        bool preview,
        string? dataRoot = null,
        ICartridgeApplicationContext? application = null)
    {
        // The full path is taken so the exact string comparison with verified.DataRoot below
        // compares absolute paths; a relative dataRoot is resolved against the current directory.
        var root = Path.GetFullPath(dataRoot ?? CartridgePaths.DataRoot);
        // Thrown before any registration, so a plan without the "basis" module leaves the
        // collection untouched.
        if (!plan.Has("basis")) throw new InvalidOperationException("Basis mangler.");
        // Preflight and the later bundled Register call both run only without an application
        // context; with one, the context's own verification and module registration take their
        // place.
        if (application is null) BundledCartridgeModules.Preflight(plan);
        if (application is not null)
        {
            var verified = CartridgeApplicationBinding.Prepare(
                application,
                CartridgeModuleProcess.Host,
                new CartridgeWindowsEntryPoint().Version);
            CartridgeApplicationBinding.RequireImplementedModules(application);
            // All three must hold, or registration stops. Modules are compared as sorted (Id,
            // Version) pairs, so order is ignored but counts are not. For example, verified
            // [(b,2),(a,1)] matches plan [(a,1),(b,2)], while a plan listing (a,1) twice against a
            // single (a,1) fails.
            if (verified.DataRoot != root
                || application.Preview != preview
                || !verified.Plan.Active
                    .Select(static module => (Id: module.Id, Version: module.Version))
                    .Order()
                    .SequenceEqual(plan.Active
                        .Select(static module => (Id: module.Id, Version: module.Version))
                        .Order()))
            {
                throw new InvalidDataException(
                    "Registreringen passer ikke til den verificerede appkombination.");
            }
        }
        services.AddSingleton(plan);
        services.AddSingleton(_ => new CartridgeSetup(root));
        services.AddSingleton<ICartridgeFolderAccess, WindowsCartridgeFolderAccess>();
        services.AddSingleton<ISetupRestartProcess, WindowsSetupRestartProcess>();
        services.AddSingleton<CartridgeDataService>();
        // The hosted service resolves the same singleton registered above, so the running
        // background instance is the one injected elsewhere; in preview it is never started.
        if (!preview)
        {
            services.AddHostedService(p => p.GetRequiredService<CartridgeDataService>());
        }
        services.AddSingleton<CartridgeSetupLifecycle>();
        // Packages exist only with an application context; without one, no package lifecycle is
        // registered and the desktop backend receives null for both packages and setup lifecycle.
        var packages = application?.Packages;
        if (packages is not null)
            services.AddSingleton<ICartridgePackageLifecycle>(packages);
        services.AddSingleton<CartridgeDataBackend>();
        // Both delegates resolve the lifecycle at call time, not when the backend is built.
        services.AddSingleton<CartridgeSetupBackend>(p => new CartridgeSetupBackend(
            p.GetRequiredService<CartridgeSetup>(),
            p.GetRequiredService<ICartridgeFolderAccess>())
        {
            Restart = (revision, confirmation, cancellationToken) =>
                p.GetRequiredService<CartridgeSetupLifecycle>()
                    .PrepareAsync(revision, confirmation, cancellationToken),
            ContinueRestart = (revision, confirmation, cancellationToken) =>
                p.GetRequiredService<CartridgeSetupLifecycle>()
                    .ContinueAsync(revision, confirmation, cancellationToken)
        });

        // Desktop-laget.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<ApplicationProfileStore>();
        services.AddSingleton<IApplicationProfiles>(p => p.GetRequiredService<ApplicationProfileStore>());
        services.AddSingleton<DashboardLayoutStore>();
        services.AddSingleton<IDashboardPublication>(p => p.GetRequiredService<DashboardLayoutStore>());
        services.AddSingleton<DisplayCatalogStore>();
        services.AddSingleton<InstalledApplicationDiscovery>();
        services.AddSingleton<IWindowsPlatform, WindowsPlatform>();
        services.AddSingleton<ICartridgeLauncher, CartridgeLauncher>();
        services.AddSingleton<IKitWindowControl, KitWindowControl>();
        services.AddSingleton<IUpdateLauncher, WindowsUpdateLauncher>();
        services.AddSingleton<GitHubUpdateService>();
        // GetService returns null when nothing registered the type, so the optional inputs may be
        // null. CartridgeDisplayModeService is only registered outside preview, so it is null in
        // preview. CartridgeSettingsBackend is registered further down, which works because this
        // factory runs only at first resolution.
        services.AddSingleton(p => new WindowsDesktopBackend(
            p.GetService<IAgentRuntimeStatus>(),
            p.GetService<ICommandHistory>(),
            p.GetRequiredService<GitHubUpdateService>(),
            p.GetRequiredService<ApplicationProfileStore>(),
            p.GetService<IHomeAssistantEnvironment>(),
            p.GetRequiredService<DashboardLayoutStore>(),
            p.GetRequiredService<InstalledApplicationDiscovery>(),
            p.GetRequiredService<IWindowsPlatform>(),
            p.GetRequiredService<ICartridgeLauncher>(),
            p.GetRequiredService<CartridgeSettingsBackend>(),
            p.GetService<IDesktopControllerService>(),
            plan,
            p.GetService<CartridgeDisplayModeService>(),
            application?.Packages,
            application?.Packages is null ? null : p.GetRequiredService<CartridgeSetupLifecycle>()));

        // GameCatalog og SessionJournal er singletons, så alle brugere
        // i processen deler samme forbindelse.
        services.AddSingleton(_ => new GameCatalog(Path.Combine(CartridgeRuntimeData.Root(root), "catalog.sqlite"), root));
        // Unlike the catalog, the session journal sits directly under root rather than under the
        // runtime data folder.
        services.AddSingleton(_ => new SessionJournal(Path.Combine(root, "sessions.sqlite")));
        services.AddSingleton(p => new ArchiveLibrary(root, p.GetRequiredService<GameCatalog>()));
        // Opened eagerly while registering, not inside a factory; whether it returns an object
        // decides which of the three save stacks below is registered.
        var playerFiles = PlayerDataBinding.Open(root, true);
        if (playerFiles is not null)
        {
            services.AddSingleton(playerFiles);
            services.AddSingleton(playerFiles.Index);
            services.AddSingleton<PlayerDataProfiles>();
            services.AddSingleton<PlayerDataReads>();
            services.AddSingleton(_ => new PlayerSaveOutbox(root));
            services.AddSingleton<PlayerDataSync>();
            // The reconciler shares the exact player-files instance registered above.
            services.AddSingleton(p => new PlayerDataReconciler(
                playerFiles,
                sync: p.GetRequiredService<PlayerDataSync>()));
            services.AddSingleton(p =>
            {
                // One client serves as both of the CurrentPlayerSaves discovery arguments, writing
                // its preview output under root.
                var discovery = new LudusaviClient(
                    WindowsProgramFiles.Ludusavi, root, new ProcessCommandRunner(),
                    Path.Combine(root, "save-discovery-preview"), 255, false);
                var saves = new CurrentPlayerSaves(
                    root,
                    p.GetRequiredService<PlayerDataSync>(),
                    discovery,
                    discovery,
                    p.GetRequiredService<PlayerDataReconciler>().Request);
                // Games are registered once, when CurrentPlayerSaves is first resolved, so this
                // also builds GameCatalog first; games added to the catalog later are not
                // registered by this loop.
                foreach (var game in p.GetRequiredService<GameCatalog>().All())
                {
                    saves.RegisterGame(game);
                }
                return saves;
            });
            services.AddSingleton<ICartridgePlaythroughs>(p => p.GetRequiredService<CurrentPlayerSaves>());
            if (!preview)
            {
                services.AddHostedService<CartridgePlayerDataService>();
            }
        }
        else if (File.Exists(Path.Combine(root, "cartridge-setup.json")))
        {
            // Player data did not open but a setup file exists, so playthroughs fall back to the
            // unconfigured implementation.
            services.AddSingleton<ICartridgePlaythroughs, UnconfiguredPlayerSaves>();
        }
        else
        {
            // SaveBackupTransfer is registered only in this branch; in the other two, the backup
            // service below receives null for it.
            services.AddSingleton(_ => new SaveBackupTransfer(root));
            services.AddSingleton(p => new ProfiledCartridgeSaves(
                root,
                archive => new LudusaviClient(
                    WindowsProgramFiles.Ludusavi, root, new ProcessCommandRunner(),
                    archive, 255, false),
                p.GetRequiredService<SaveBackupTransfer>()));
            services.AddSingleton(_ => new PlaythroughLibrary(root));

            // Each save stack builds a fresh LudusaviClient per archive through its factory, with
            // different settings from the profiled saves.
            services.AddSingleton(p => new PlaythroughSaves(
                root,
                archive => new LudusaviClient(
                    WindowsProgramFiles.Ludusavi, root, new ProcessCommandRunner(),
                    archive, 1, true),
                p.GetRequiredService<ProfiledCartridgeSaves>(),
                p.GetRequiredService<PlaythroughLibrary>()));
            services.AddSingleton<ICartridgePlaythroughs>(p => p.GetRequiredService<PlaythroughSaves>());
        }
        // ICartridgeSaves resolves to the same instance as whichever ICartridgePlaythroughs the
        // chosen branch registered.
        services.AddSingleton<ICartridgeSaves>(p => p.GetRequiredService<ICartridgePlaythroughs>());
        services.AddSingleton<ICartridgeGameRuntime, CartridgeGameRuntime>();
        services.AddSingleton(_ => new StoreCatalog(root));
        services.AddSingleton(_ => new PublicGameMetadataClient(root));
        services.AddSingleton<IPublicGameMetadata>(p => p.GetRequiredService<PublicGameMetadataClient>());
        services.AddSingleton<ICartridgeDisplayCatalog, WindowsCartridgeDisplayCatalog>();

        services.AddSingleton<CartridgeCoordinator>();
        services.AddSingleton(p => new CartridgeBackupService(
            p.GetRequiredService<GameCatalog>(),
            p.GetRequiredService<CartridgeCoordinator>(),
            p.GetRequiredService<ICartridgePlaythroughs>(),
            p.GetService<SaveBackupTransfer>(),
            p.GetRequiredService<ILogger<CartridgeBackupService>>(),
            root));
        if (!preview)
        {
            // Shares the singleton above, so scheduled backups and callers use the same service;
            // it is not started in preview.
            services.AddHostedService(p => p.GetRequiredService<CartridgeBackupService>());
        }
        services.AddSingleton(p => new CartridgeSettingsBackend(
            p.GetRequiredService<ICartridgeDisplayCatalog>(),
            p.GetService<IHomeAssistantEnvironment>(),
            p.GetRequiredService<GameCatalog>(),
            p.GetRequiredService<CartridgeCoordinator>(),
            p.GetRequiredService<PublicGameMetadataClient>(),
            p.GetRequiredService<ICartridgeLauncher>(),
            p.GetRequiredService<CartridgeBackupService>(),
            root,
            p.GetRequiredService<CartridgeSetupBackend>())
        {
        });
        services.AddSingleton<CartridgeKitCoordinator>();
        // The pipe host is hosted even in preview, unlike the data, backup, player-data and
        // display services.
        services.AddHostedService<CartridgePipeHost>();
        // The sofa host actions are only available when the plan includes that module.
        if (plan.Has("sofa"))
        {
            services.AddSingleton<ISofaHostActions, WindowsSofaHostActions>();
        }
        // Module registrations are added after the core ones, so a module registering a service
        // type already added here wins for single-service resolution, since the container returns
        // the last registration.
        if (application is null)
        {
            BundledCartridgeModules.Register(services, plan, root, preview);
        }
        else
        {
            application.RegisterModules(services);
        }

        // None of these exist in preview. The display service factory depends on the action
        // journal and audio router registered after it, which is valid because resolution is
        // deferred.
        if (!preview)
        {
            services.AddSingleton(p => new CartridgeDisplayModeService(
                p.GetService<IHomeAssistantTelevision>(),
                p.GetService<IHomeAssistantEnvironment>(),
                p.GetRequiredService<IWindowsPlatform>(),
                p.GetRequiredService<IConfiguration>(),
                p.GetRequiredService<ILogger<CartridgeDisplayModeService>>(),
                p.GetRequiredService<CartridgeActionJournal>(),
                p.GetRequiredService<CartridgeAudioRouter>()));
            services.AddSingleton<ICartridgePowerDisplay>(p => p.GetRequiredService<CartridgeDisplayModeService>());
            services.AddSingleton<ICartridgeAudioDevices, WindowsCartridgeAudioDevices>();
            services.AddSingleton<CartridgeAudioRouter>();
            // The display service is both injected as ICartridgePowerDisplay and run as a hosted
            // service, through one shared instance.
            services.AddHostedService(p => p.GetRequiredService<CartridgeDisplayModeService>());
            services.AddSingleton(_ => new CartridgeActionJournal(Path.Combine(root, "actions.sqlite")));
            services.AddSingleton<ILocalPowerActions, LocalPowerActions>();
            services.AddSingleton<CartridgePowerService>();
        }
    }
}
