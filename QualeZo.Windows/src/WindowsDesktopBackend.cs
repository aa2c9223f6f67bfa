/*
 * Turns the stored application profiles, the dashboard layout, the Home Assistant environment,
 * local displays, discovered apps, command history and runtime status into the desktop UI's state.
 * It also maps edited workflows back into profiles. LoadAsync builds one DesktopState from all
 * these sources on each call. The save and remove methods hand their work to the profile,
 * dashboard and Cartridge settings stores. Update checks and installs go through the package
 * lifecycle when one is injected, and through the GitHub update service otherwise. Change events
 * from the profile store, the environment and the dashboard are forwarded through Changed until
 * Dispose detaches them.
 */
using QualeZo.Contracts;
using QualeZo.Desktop;
using LorroVel;
namespace QualeZo.Windows;
public sealed class WindowsDesktopBackend : IDesktopBackend, IDisposable
{
    private readonly IAgentRuntimeStatus? _runtime;
    private readonly ICommandHistory? _history;
    private readonly GitHubUpdateService _updates;
    private readonly ApplicationProfileStore _profiles;
    private readonly IHomeAssistantEnvironment? _environment;
    private readonly DashboardLayoutStore _dashboard;
    private readonly IWindowsPlatform _platform;
    private readonly ICartridgeLauncher _cartridgeLauncher;
    private readonly CartridgeSettingsBackend _cartridgeSettings;
    private readonly CartridgeDisplayModeService? _displayMode;
    private readonly IDesktopControllerService _desktopControl;
    /// <summary>
    /// Filled once in the constructor, so apps installed later are not offered until a new backend
    /// is created.
    /// </summary>
    private readonly IReadOnlyList<InstalledApplication> _applications;
    /// <summary>
    /// Module plan whose Has checks set the feature flags in LoadAsync and block TV and controller
    /// settings in SaveCartridgeSetting.
    /// </summary>
    private readonly LorroVel.CartridgeBootstrapPlan _modules;
    private readonly LorroVel.ModuleContracts.ICartridgePackageLifecycle? _packages;
    private readonly CartridgeSetupLifecycle? _setupLifecycle;
    public event Action? Changed;

    public WindowsDesktopBackend(IAgentRuntimeStatus? runtime, ICommandHistory? history, GitHubUpdateService updates, ApplicationProfileStore profiles, IHomeAssistantEnvironment? environment, DashboardLayoutStore dashboard, InstalledApplicationDiscovery installedApplications, IWindowsPlatform platform, ICartridgeLauncher cartridgeLauncher, CartridgeSettingsBackend cartridgeSettings, IDesktopControllerService desktopControl, LorroVel.CartridgeBootstrapPlan modules, CartridgeDisplayModeService? displayMode = null, LorroVel.ModuleContracts.ICartridgePackageLifecycle? packages = null, CartridgeSetupLifecycle? setupLifecycle = null)
    {
        _runtime = runtime;
        _history = history;
        _updates = updates;
        _profiles = profiles;
        _environment = environment;
        _dashboard = dashboard;
        _platform = platform;
        _cartridgeLauncher = cartridgeLauncher;
        _cartridgeSettings = cartridgeSettings;
        _displayMode = displayMode;
        _desktopControl = desktopControl;
        _modules = modules;
        _packages = packages;
        _setupLifecycle = setupLifecycle;
        // Application discovery runs here, once, rather than on each LoadAsync.
        _applications = installedApplications.GetInstalledApplications();
        // The same RaiseChanged handler is attached here and detached in Dispose; the environment
        // is subscribed only when one was injected, matching the null check there.
        _profiles.Changed += RaiseChanged;
        if (_environment is not null) _environment.Changed += RaiseChanged;
        _dashboard.Changed += RaiseChanged;
    }

    /// <summary>
    /// Only detaches the event handlers; the injected services are left to their owner.
    /// </summary>
    public void Dispose()
    {
        _profiles.Changed -= RaiseChanged;
        if (_environment is not null) _environment.Changed -= RaiseChanged;
        _dashboard.Changed -= RaiseChanged;
    }

    public async Task<DesktopState> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Without an environment, the NotSelected defaults supply the wake and media targets used
        // below.
        var environment = _environment?.Snapshot() ?? HomeAssistantEnvironmentDefaults.NotSelected;
        var displays = _platform.GetDisplays();
        // These display choices feed both the catalog and the step descriptions, so a step's
        // display id resolves to the same names the picker shows.
        var displayChoices = displays.Select(display => new DesktopChoice(display.Id, DisplayName(display, environment), DisplayDetail(display))).ToArray();
        // Wake targets (names stripped of their Wake-on-LAN prefix) and media players (with
        // deduplicated, sorted inputs) form one device list, ordered by name with culture-aware,
        // case-insensitive comparison.
        var deviceChoices = environment.WakeTargets.Select(target => new DesktopTargetChoice(target.EntityId, WakeDeviceName(target.Name), DesktopTargetKind.Computer, "Computer"))
            .Concat(environment.MediaTargets.Select(target => new DesktopTargetChoice(target.EntityId, target.Name, DesktopTargetKind.MediaPlayer, "Skærm", SortInputs(target.Sources))))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // The app's own executable is filtered out, and each entry takes its icon from the
        // dashboard store by executable path.
        var installed = _applications.Where(application => !OwnApplicationPath.IsOwn(application.ExecutablePath))
            .Select(application => new DesktopTargetChoice(application.ExecutablePath, application.Name, DesktopTargetKind.Application, application.Publisher,
                null, application.ExecutablePath, application.ApplicationUserModelId, application.Version, _dashboard.IconForPath(application.ExecutablePath))).ToList();
        // Two fixed targets with the ids "cartridge" and "kit" are added so workflows can open or
        // close Cartridge and its settings.
        installed.Add(new DesktopTargetChoice("cartridge", "Selmenex's Cartridge", DesktopTargetKind.Cartridge));
        installed.Add(new DesktopTargetChoice("kit", "Cartridge-indstillinger", DesktopTargetKind.Kit));
        // Executables named in saved workflow steps but not found by discovery are appended, so
        // those steps still show a selectable target. The path comparison ignores case and checks
        // the growing list, so a path shared by several profiles is added once. Its name comes
        // from the file name, falling back to "App".
        foreach (var action in _profiles.List().SelectMany(profile => profile.Actions).Where(action => action.TargetType == ApplicationTargetType.Application && action.ExecutablePath is not null && !OwnApplicationPath.IsOwn(action.ExecutablePath)))
            if (!installed.Any(item => item.ExecutablePath?.Equals(action.ExecutablePath, StringComparison.OrdinalIgnoreCase) == true))
                installed.Add(new DesktopTargetChoice(action.ExecutablePath!, Path.GetFileNameWithoutExtension(action.ExecutablePath) ?? "App", DesktopTargetKind.Application, "Executable", null, action.ExecutablePath, action.ApplicationUserModelId));
        // The profile list is read again here, separately from the read in the loop above.
        var workflows = _profiles.List().Select(ToDesktopWorkflow).ToArray();
        // A summary joins the readable step descriptions with arrows, e.g. "Tænd Stue TV · HDMI 1
        // → Åbn Cartridge på TV".
        var summaries = workflows.Select(workflow => new DesktopWorkflowSummary(workflow.Id, workflow.Name, string.Join(" → ",
            workflow.Steps.Select(step => StepDescription(step, environment, displayChoices))))).ToArray();
        // With no history service the history is an empty array, not null.
        var history = _history is null ? [] : (await _history.ListHistoryAsync(cancellationToken)).Select(ToHistory).ToArray();
        // Without runtime status, a disconnected snapshot is used whose start time is the current
        // moment.
        var snapshot = _runtime?.Snapshot() ?? new AgentRuntimeSnapshot(DateTimeOffset.UtcNow, false, "På denne pc");
        // The last-command text pairs the translated action with its relative time, e.g. "Åbn
        // Cartridge · nu"; without a heartbeat or command it shows the fixed Danish placeholders.
        return new DesktopState(new DesktopRuntimeSnapshot(snapshot.Connected, snapshot.ConnectionDetail, Local(snapshot.StartedAt),
            snapshot.LastHeartbeatAt is { } heartbeat ? RelativeTime(heartbeat) : "ikke endnu",
            snapshot.LastCommandAt is { } lastCommand ? $"{TranslateAction(snapshot.LastAction ?? string.Empty)} · {RelativeTime(lastCommand)}" : "Ingen siden opstart",
            RalnodorInstallation.Current.DisplayVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version)), workflows, summaries, _dashboard.Buttons(), history,
            new DesktopCatalog(deviceChoices, installed.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(), displayChoices),
            _dashboard.Sections(),
            (_modules.Has("sofa") ? CartridgeFeatures.Sofa : 0) |
            (_modules.Has("store") ? CartridgeFeatures.Store : 0) |
            (_modules.Has("sharing") ? CartridgeFeatures.Sharing : 0) |
            (_modules.Has("home-assistant") ? CartridgeFeatures.HomeAssistant : 0));
    }

    /// <summary>
    /// Steps are converted before saving, so an unknown action key throws from ToApplicationAction
    /// and nothing is stored.
    /// </summary>
    public Task SaveWorkflowAsync(DesktopWorkflow workflow, CancellationToken cancellationToken = default) => _profiles.SaveAsync(new ApplicationProfile(workflow.Id, workflow.Name,
        workflow.Steps.Select(ToApplicationAction).ToArray()), cancellationToken);
    public Task RemoveWorkflowAsync(string workflowId, CancellationToken cancellationToken = default) => _profiles.RemoveAsync(workflowId, cancellationToken);
    public Task SaveDashboardLayoutAsync(IReadOnlyList<DesktopDashboardLayoutEntry> layout, IReadOnlyList<DesktopDashboardSection> sections, CancellationToken cancellationToken = default) =>
        _dashboard.SaveAsync(layout, sections, cancellationToken);
    public async Task<DesktopUpdateAvailability> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        // An injected package lifecycle takes precedence over the GitHub update service.
        if (_packages is not null)
        {
            var result = await _packages.CheckForUpdatesAsync(cancellationToken);
            return new(result.Available, result.Message, result.Version);
        }
        var update = await _updates.CheckAsync(cancellationToken);
        return new DesktopUpdateAvailability(update.Available, update.Message, update.LatestVersion.ToString(update.LatestVersion.Revision > 0 ? 4 : 3));
    }
    public async Task<DesktopUpdateResult> InstallUpdateAsync(string currentPage = "settings", CancellationToken cancellationToken = default)
    {
        // Blocking conditions are checked first and return a failed result without installing. The
        // legacy game-installation check is skipped on alpha installs; the quiescence check then
        // runs on the data root.
        if (!RalnodorInstallation.Current.IsAlpha && LegacyGameInstallationGuard.Active()) return new DesktopUpdateResult(false, "Gennemgå spilinstallationen fra den tidligere version, før Selmenex's Cartridge opdateres.");
        var quiescenceReason = InstallationQuiescence.BlockReason(CartridgePaths.DataRoot);
        if (quiescenceReason is not null) return new DesktopUpdateResult(false, quiescenceReason);
        if (_packages is not null)
        {
            var check = await _packages.CheckForUpdatesAsync(cancellationToken);
            // Packages that need a full installer go through the update service, passing the
            // reported version; Version.Parse throws if that version is null or malformed.
            if (check.RequiresInstaller)
            {
                var legacyUpdate = await _updates.InstallAsync(cancellationToken, currentPage, Version.Parse(check.Version!));
                return new DesktopUpdateResult(legacyUpdate.InstallerStarted, legacyUpdate.Message);
            }
            // The module route needs a setup lifecycle and throws InvalidOperationException
            // without one.
            var setup = await (_setupLifecycle ?? throw new InvalidOperationException("Modulopdatering er ikke tilgængelig.")).PrepareProgramUpdateAsync(cancellationToken);
            // The restart is sent only when preparation succeeded with code "setup_restart_ready"
            // and returned both a setup and a confirmation id; otherwise its message, or a default
            // text, is returned as a failure.
            if (!setup.Success || setup.Code != "setup_restart_ready" || setup.Setup is null || setup.ConfirmationId is null)
                return new DesktopUpdateResult(false, setup.Message ?? "Opdateringen kræver gennemgang.");
            // The restart request is positional; it carries the confirmation id and the prepared
            // setup's state revision, so arguments must not shift when this call is edited.
            var reply = await CartridgePipe.SendAsync(new CartridgeRequest(1, "setup.restart", null, null, setup.ConfirmationId, null, null, null, null, null,
                null, null, 1, null, null, null, null, null, false, null, null, null, null, null, null,
                null, null, null, false, null, null, null, null, null, null, null, null, null, null, null,
                setup.Setup.State.Revision, null, 0, null, false), cancellationToken);
            return new(reply.Success, reply.Message ?? "Cartridge genstarter.");
        }
        // Without a package lifecycle the update service starts the installer for the current
        // page.
        var result = await _updates.InstallAsync(cancellationToken, currentPage);
        return new DesktopUpdateResult(result.InstallerStarted, result.Message);
    }

    public string CreateWorkflowId() => ApplicationProfileStore.CreateId();
    public string CreateStepId() => ApplicationProfileStore.CreateActionId();
    public DesktopCartridgeSettings LoadCartridgeSettings() => _cartridgeSettings.Load();
    public Task<CartridgeReply> SetupAsync(CartridgeRequest request, CancellationToken cancellationToken = default) => CartridgePipe.SendAsync(request, cancellationToken);
    public Task<string> ScanCartridgeArchivesAsync(CancellationToken cancellationToken = default) => _cartridgeSettings.ScanArchivesAsync(cancellationToken);
    public void SaveCartridgeSetting(string key, string value)
    {
        // Television keys need the home-assistant module and the controller display key needs
        // sofa; both checks throw before anything is saved.
        if ((key is "television" or "televisionSource" or "turnOnTelevision" or "turnOffTelevision") && !_modules.Has("home-assistant"))
            throw new InvalidOperationException("Vælg Home Assistant i Opsætning for at styre TV-strøm og input.");
        if (key == "onDesktopControlDisplay" && !_modules.Has("sofa")) throw new InvalidOperationException("Vælg Sofa i Opsætning for at styre Windows med controller.");
        _cartridgeSettings.Save(key, value);
    }
    public void ApplyCartridgeDisplayMode(string mode) => _cartridgeSettings.ApplyDisplayMode(mode);

    public string CreateCartridgeProfile(string name) => _cartridgeSettings.CreateProfile(name);
    public void RenameCartridgeProfile(string id, string name) => _cartridgeSettings.RenameProfile(id, name);
    public void SelectCartridgeProfile(string id) => _cartridgeSettings.SelectProfile(id);
    public Task<string> RefreshCartridgeLibraryAsync(CancellationToken cancellationToken = default) => _cartridgeSettings.RefreshLibraryAsync(cancellationToken);
    public void OpenWindowsSoundSettings() => _cartridgeSettings.OpenSoundSettings();

    public bool IsCartridgeOpen() => CartridgeProcess.IsRunning();
    public bool IsCartridgeInBackground() => CartridgeProcess.NeedsRestoring();
    /// <summary>
    /// Open runs on the thread pool; the token only stops it from starting if already cancelled.
    /// </summary>
    public async Task OpenCartridgeAsync(CancellationToken cancellationToken = default) => await Task.Run(() => _cartridgeLauncher.Open(), cancellationToken);
    public async Task CloseCartridgeAsync(CancellationToken cancellationToken = default) => await _cartridgeLauncher.CloseAsync(cancellationToken);
    /// <summary>
    /// Without a controller service a fixed state saying Sofa is not selected is returned, and
    /// SetDesktopControl falls back to that state too.
    /// </summary>
    public DesktopControlState GetDesktopControlState() => _desktopControl?.State() ?? new(false, "Sofa er ikke tilvalgt.", "Venter på controller…");
    public DesktopControlState SetDesktopControl(bool enabled) => _desktopControl?.SetEnabled(enabled) ?? GetDesktopControlState();

    /// <summary>
    /// Target types outside the four named ones map to Application; ActionKey throws for any action
    /// it does not list.
    /// </summary>
    private static DesktopWorkflow ToDesktopWorkflow(ApplicationProfile profile) => new(profile.Id, profile.Name, profile.Actions.Select(action =>
        new DesktopWorkflowStep(action.TargetId, action.TargetType switch { ApplicationTargetType.Computer => DesktopTargetKind.Computer, ApplicationTargetType.MediaPlayer => DesktopTargetKind.MediaPlayer, ApplicationTargetType.Cartridge => DesktopTargetKind.Cartridge, ApplicationTargetType.Kit => DesktopTargetKind.Kit, _ => DesktopTargetKind.Application }, action.TargetId, ActionKey(action.Action), action.Source, action.ExecutablePath, action.LocalDisplayId, action.ApplicationUserModelId)).ToArray());

    /// <summary>
    /// The action keys here must match those ActionKey produces so a workflow survives a load-save
    /// round trip; any other key throws.
    /// </summary>
    private static ApplicationProfileAction ToApplicationAction(DesktopWorkflowStep step) => new(step.Kind switch { DesktopTargetKind.Computer => ApplicationTargetType.Computer, DesktopTargetKind.MediaPlayer => ApplicationTargetType.MediaPlayer, DesktopTargetKind.Cartridge => ApplicationTargetType.Cartridge, DesktopTargetKind.Kit => ApplicationTargetType.Kit, _ => ApplicationTargetType.Application },
        step.TargetId, step.Action switch { "power_on" => ApplicationTargetAction.PowerOn, "power_off" => ApplicationTargetAction.PowerOff, "sleep" => ApplicationTargetAction.Sleep, "open" => ApplicationTargetAction.Open, "close" => ApplicationTargetAction.Close, _ => throw new InvalidOperationException("Vælg en gyldig handling.") }, step.Input, step.ExecutablePath, step.DisplayId, step.ApplicationUserModelId);

    /// <summary>
    /// Display names are looked up by the step's display id, falling back to "valgt skærm". Device
    /// steps use the wake or media target name, or the raw target id when none matches. Input is
    /// appended after " · ", so power_on on "Stue TV" with input "HDMI 2" reads "Tænd Stue TV ·
    /// HDMI 2".
    /// </summary>
    private static string StepDescription(DesktopWorkflowStep step, HomeAssistantEnvironmentCatalog environment, IReadOnlyList<DesktopChoice> displays)
    {
        if (step.Kind == DesktopTargetKind.Cartridge)
            return step.Action == "close" ? "Luk Cartridge" : $"Åbn Cartridge på {displays.FirstOrDefault(item => item.Id == step.DisplayId)?.Name ?? "valgt skærm"}";
        if (step.Kind == DesktopTargetKind.Kit)
            return step.Action == "close" ? "Luk Cartridge-indstillinger" : $"Åbn Cartridge-indstillinger";
        if (step.Kind == DesktopTargetKind.Application)
        {
            var application = Path.GetFileNameWithoutExtension(step.ExecutablePath) ?? "App";
            return step.Action == "close" ? $"Luk {application}" : $"Åbn {application} på {displays.FirstOrDefault(item => item.Id == step.DisplayId)?.Name ?? "valgt skærm"}";
        }
        var target = step.Kind == DesktopTargetKind.Computer ? WakeDeviceName(environment.WakeTargets.FirstOrDefault(item => item.EntityId == step.TargetId)?.Name ?? step.TargetId) : environment.MediaTargets.FirstOrDefault(item => item.EntityId == step.TargetId)?.Name ?? step.TargetId;
        var action = step.Action switch { "power_on" => "Tænd", "power_off" => "Sluk", "sleep" => "Slumr", _ => step.Action };
        return $"{action} {target}" + (string.IsNullOrEmpty(step.Input) ? "" : $" · {step.Input}");
    }

    /// <summary>
    /// A state of "failed" in any casing marks the item as an error; the technical line shows the
    /// detail code and the command id in D format.
    /// </summary>
    private static DesktopHistoryItem ToHistory(CommandHistoryEntry entry) => new(HistoryTitle(entry.Action, entry.State, entry.DetailCode), entry.State.Equals("failed", StringComparison.OrdinalIgnoreCase) ? "Handlingen kræver opmærksomhed" : "Handlingen blev gennemført", RelativeTime(entry.ReceivedAt), entry.State.Equals("failed", StringComparison.OrdinalIgnoreCase), $"Tekniske detaljer: {entry.DetailCode} · {entry.CommandId:D}");

    /// <summary>
    /// Failures with detail "display_not_found" get a specific title; others get the translated
    /// action plus "mislykkedes". Three successful actions have fixed titles.
    /// </summary>
    private static string HistoryTitle(string action, string state, string detail)
    {
        if (state == "failed") return detail switch { "display_not_found" => "Kunne ikke finde den valgte skærm", _ => TranslateAction(action) + " mislykkedes" };
        return action switch { "sleep" when state == "succeeded" => "Computeren gik i slumretilstand", "start_continue" when state == "succeeded" => "Cartridge blev åbnet på TV'et", "open_codex" when state == "succeeded" => "Codex blev åbnet på kontorskærmen", _ => TranslateAction(action) + " blev gennemført" };
    }

    /// <summary>
    /// Unknown actions keep their text with underscores as spaces, so "wake_pc" becomes "wake pc";
    /// any "application:" prefix reads "Kør knap".
    /// </summary>
    private static string TranslateAction(string action) => action switch { "start_continue" => "Åbn Cartridge", "open_codex" => "Åbn Codex", "sleep" => "Slumre", "open_application" => "Åbn app", _ when action.StartsWith("application:", StringComparison.Ordinal) => "Kør knap", _ => action.Replace('_', ' ') };
    private static string ActionKey(ApplicationTargetAction action) => action switch { ApplicationTargetAction.PowerOn => "power_on", ApplicationTargetAction.PowerOff => "power_off", ApplicationTargetAction.Sleep => "sleep", ApplicationTargetAction.Open => "open", ApplicationTargetAction.Close => "close", _ => throw new ArgumentOutOfRangeException(nameof(action)) };
    /// <summary>
    /// Removes duplicates ignoring case, puts HDMI sources first by port number, then sorts the
    /// rest alphabetically. ["TV", "HDMI 10", "hdmi2", "HDMI 1"] becomes HDMI 1, hdmi2, HDMI 10,
    /// TV.
    /// </summary>
    private static IReadOnlyList<string> SortInputs(IEnumerable<string> inputs) => inputs.Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(SourceGroup).ThenBy(HdmiPortNumber).ThenBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToArray();
    private static int SourceGroup(string source) => source.StartsWith("HDMI", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    /// <summary>
    /// Skips the four-letter prefix and any non-digits, then reads the digits: "HDMI 10" gives 10.
    /// An HDMI source without digits gets int.MaxValue and sorts after numbered ports.
    /// </summary>
    private static int HdmiPortNumber(string source) => SourceGroup(source) == 0 && int.TryParse(new string(source.Skip(4).SkipWhile(character => !char.IsDigit(character)).TakeWhile(char.IsDigit).ToArray()), out var port) ? port : int.MaxValue;

    /// <summary>
    /// A television display takes the Home Assistant media name only when exactly one media target
    /// has inputs; with none or several, the local display name is kept.
    /// </summary>
    private static string DisplayName(LocalDisplay display, HomeAssistantEnvironmentCatalog environment)
    {
        if (!display.IsTelevision) return display.Name;
        var televisions = environment.MediaTargets.Where(target => target.Sources.Count > 0).ToArray();
        return televisions.Length == 1 ? televisions[0].Name : display.Name;
    }

    /// <summary>
    /// Only the parts that apply are joined: a connected primary 1920×1080 screen reads "1920×1080
    /// · primær", and a disconnected television adds "ikke tændt".
    /// </summary>
    private static string DisplayDetail(LocalDisplay display) => string.Join(" · ", new[] { display.Width > 0 && display.Height > 0 ? $"{display.Width}×{display.Height}" : null, display.Primary ? "primær" : null, display.IsConnected ? null : display.IsTelevision ? "ikke tændt" : "ikke tilsluttet" }.Where(value => value is not null));
    /// <summary>
    /// Strips the first matching prefix, ignoring case, so "Wake on LAN Kontor" becomes "Kontor";
    /// other names are unchanged.
    /// </summary>
    private static string WakeDeviceName(string name)
    {
        foreach (var prefix in new[] { "Wake on LAN ", "Wake-on-LAN " })
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return name[prefix.Length..];
        return name;
    }
    private static string Local(DateTimeOffset value) => value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// Buckets by age: under a minute, including future times, is "nu"; 90 seconds reads "for 1
    /// min. siden"; older times today show HH:mm, yesterday "i går HH:mm", and anything earlier
    /// dd/MM HH:mm.
    /// </summary>
    private static string RelativeTime(DateTimeOffset value)
    {
        var local = value.ToLocalTime(); var difference = DateTimeOffset.Now - local;
        if (difference < TimeSpan.FromMinutes(1)) return "nu";
        if (difference < TimeSpan.FromHours(1)) return $"for {(int)difference.TotalMinutes} min. siden";
        if (local.Date == DateTimeOffset.Now.Date) return local.ToString("HH:mm");
        return local.Date == DateTimeOffset.Now.Date.AddDays(-1) ? "i går " + local.ToString("HH:mm") : local.ToString("dd/MM HH:mm");
    }
    /// <summary>
    /// Handler shared by all three subscriptions, forwarding each change as a Changed event with no
    /// arguments.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke();
}
