/*
 * The view model behind the main desktop window. It reads state from an IDesktopBackend, mirrors
 * that state into observable properties and collections for binding, and sends the user's choices
 * back through relay commands. RefreshAsync is the main path: it loads a full snapshot and
 * rebuilds the dashboard sections and buttons only when no workflow is being edited and no layout
 * change is unsaved. It then ends with ReloadCartridgeSettings, which rebuilds every cartridge
 * choice list. Most commands write one change to the backend and then reload, so the bound values
 * come from what the backend stored. Refreshes are triggered by the backend's Changed event,
 * SetVisible(true), the constructor and several commands, while a six-hour timer repeats the
 * update check; Dispose cancels the lifetime token and detaches the handlers.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using LorroVel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;

namespace QualeZo.Desktop.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Last snapshot returned by LoadCartridgeSettings. It stays null until the first successful
    /// reload, which is why CartridgeMetadataConfigured and CartridgeDestinationIsTelevision treat
    /// null as false. ReloadCartridgeSettings also compares the new snapshot against it field by
    /// field.
    /// </summary>
    private DesktopCartridgeSettings _cartridgeSettings;
    /// <summary>
    /// The selected profile id and its stored name as of the last reload. The rename box is
    /// overwritten only when this pair changes, so a name the user is still typing survives the
    /// periodic reloads.
    /// </summary>
    private (string Id, string Name)? _loadedProfileName;
    /// <summary>
    /// Bound two-way to text boxes. They are written back to the backend only by
    /// SaveArchiveLibraryAsync and SaveBackupFolder.
    /// </summary>
    [ObservableProperty] private string _cartridgeArchiveFolder = "";
    [ObservableProperty] private string _cartridgeBackupFolder = "";
    [ObservableProperty] private string _cartridgeBackupStatus = "";
    [ObservableProperty] private string _cartridgeSaveProfile = "";
    [ObservableProperty] private bool _cartridgeTurnOnTelevision;
    [ObservableProperty] private bool _cartridgeTurnOffTelevision;
    [ObservableProperty] private bool _isCartridgeSettingsBusy;
    /// <summary>
    /// Each choice list is cleared and refilled by ReloadCartridgeSettings. Every item carries the
    /// backend key it is saved under, so the single ChooseCartridgeSetting command serves all of
    /// these lists.
    /// </summary>
    public ObservableCollection<DesktopCartridgeSettingChoice> CartridgeDisplays { get; } = new();
    public ObservableCollection<DesktopCartridgeSettingChoice> CartridgeWindowModes { get; } = new();
    public ObservableCollection<DesktopCartridgeSettingChoice> CartridgeOpenModes { get; } = new();
    public ObservableCollection<DesktopCartridgeSettingChoice> CartridgeOpenWithoutPcModes { get; } = new();
    public ObservableCollection<DesktopCartridgeSettingChoice> CartridgeCloseModes { get; } = new();
    public ObservableCollection<DesktopCartridgeSettingChoice> CartridgeDesktopModes { get; } = new();
    public ObservableCollection<DesktopCartridgeSettingChoice> CartridgeTelevisions { get; } = new();
    public ObservableCollection<DesktopCartridgeSettingChoice> CartridgeSources { get; } = new();
    /// <summary>
    /// Replaced from the settings snapshot on each reload; SelectCartridgeProfile receives one of
    /// these items.
    /// </summary>
    public ObservableCollection<DesktopCartridgeProfile> CartridgeProfiles { get; } = new();
    [ObservableProperty] private string _cartridgeProfileName = "";
    [ObservableProperty] private string _newCartridgeProfileName = "";
    [ObservableProperty] private string _cartridgeMetadataStatus = "";
    /// <summary>
    /// The profile shown in the rename editor. It can differ from the backend's active profile, for
    /// example right after CreateCartridgeProfile. A reload resets it to the active profile only
    /// when its id is no longer in the list.
    /// </summary>
    [ObservableProperty] private string _cartridgeSelectedProfileId = "";
    [ObservableProperty] private string _cartridgeSelectedDisplay = "";
    [ObservableProperty] private string _cartridgeSelectedTelevision = "";
    [ObservableProperty] private string _cartridgeSelectedSource = "";
    /// <summary>
    /// Both labels are re-announced by OnCartridgeTurnOnTelevisionChanged and
    /// OnCartridgeTurnOffTelevisionChanged, because computed properties raise no change events of
    /// their own.
    /// </summary>
    public string CartridgeTurnOnLabel => CartridgeTurnOnTelevision ? "Tænd TV ved åbning på TV'et · Til" : "Tænd TV ved åbning på TV'et · Fra";
    public string CartridgeTurnOffLabel => CartridgeTurnOffTelevision ? "Sluk TV ved lukning fra TV'et · Til" : "Sluk TV ved lukning fra TV'et · Fra";
    public bool CartridgeMetadataConfigured => _cartridgeSettings?.MetadataConfigured == true;
    public bool CartridgeDestinationIsTelevision
    {
        get
        {
            // A local copy lets both lambdas below read the same snapshot.
            var settings = _cartridgeSettings;
            if (settings is null) return false;
            // With no display chosen, the primary display is the destination. This is the same
            // fallback ReloadCartridgeSettings uses to pick the selected display name and mark the
            // choice.
            var display = settings.DisplayId is null
                ? settings.Displays.FirstOrDefault(display => display.IsPrimary)
                : settings.Displays.FirstOrDefault(display => display.Id == settings.DisplayId);
            // A stored DisplayId that is no longer listed yields null here, so the result is
            // false.
            return display?.IsTelevision == true;
        }
    }
    /// <summary>
    /// Depends on CartridgeDestinationIsTelevision, which has no backing field.
    /// ReloadCartridgeSettings therefore raises change notifications for both properties
    /// explicitly.
    /// </summary>
    public string CartridgeDestinationHint => CartridgeDestinationIsTelevision
        ? "TV'et kan vælges, mens det er slukket. Ved åbning bliver den valgte skærm Windows' hovedskærm, så spil starter dér."
        : "Ved åbning bliver den valgte monitor Windows' hovedskærm, så spil starter dér.";
    /// <summary>
    /// Feature flags from the backend snapshot. HasSofa, HasHomeAssistant and HasHub read them, and
    /// OnActiveFeaturesChanged re-announces every text and command that depends on them.
    /// </summary>
    [ObservableProperty] private LorroVel.CartridgeFeatures activeFeatures;
    [ObservableProperty] private bool desktopControlEnabled;
    [ObservableProperty] private bool isCartridgeOpen;
    [ObservableProperty] private bool isCartridgeInBackground;

    /// <summary>
    /// Reads the settings synchronously and rebuilds every cartridge-related property and choice
    /// list. It runs after each cartridge command, at the end of RefreshAsync and on entering the
    /// settings page. Any exception becomes an error status, and the values already bound stay as
    /// they were.
    /// </summary>
    private void ReloadCartridgeSettings()
    {
        try
        {
            var settings = _backend.LoadCartridgeSettings();
            // The previous snapshot is kept only for the change checks on the two folder fields.
            var previous = _cartridgeSettings;
            _cartridgeSettings = settings;
            // The text fields are replaced only when the stored value changed, so the periodic
            // refresh does not undo what the user is typing.
            if (previous is null || previous.ArchiveFolder != settings.ArchiveFolder) CartridgeArchiveFolder = settings.ArchiveFolder ?? "";
            if (previous is null || previous.BackupFolder != settings.BackupFolder) CartridgeBackupFolder = settings.BackupFolder ?? "";
            // The backup status is always overwritten because it is display-only.
            CartridgeBackupStatus = settings.BackupStatus;
            // If no profile matches ActiveProfileId, the null-conditional yields null, and the
            // concatenation leaves only the prefix text.
            CartridgeSaveProfile = "Aktiv profil: " + settings.Profiles.FirstOrDefault(profile => profile.Id == settings.ActiveProfileId)?.Name;
            var primary = settings.Displays.FirstOrDefault(display => display.IsPrimary);
            CartridgeTurnOnTelevision = settings.TurnOnTelevision;
            CartridgeTurnOffTelevision = settings.TurnOffTelevision;
            // The stored DisplayId is used if set, otherwise the primary display's id. Example:
            // DisplayId null and primary "D1" gives the name of D1. If a stored id is missing from
            // Displays, the "not connected" text is shown instead.
            CartridgeSelectedDisplay = settings.Displays.FirstOrDefault(display => display.Id == (settings.DisplayId ?? primary?.Id))?.Name ?? "Skærmen er ikke tilsluttet";
            // Both computed properties read _cartridgeSettings, which was assigned above, so they
            // are announced only after that assignment.
            OnPropertyChanged(nameof(CartridgeDestinationIsTelevision));
            OnPropertyChanged(nameof(CartridgeDestinationHint));
            // Shows the "no TV" text when no listed target has the stored TelevisionEntityId.
            CartridgeSelectedTelevision = settings.Televisions.FirstOrDefault(target => target.EntityId == settings.TelevisionEntityId)?.Name ?? "Intet TV";
            // The same lookup is repeated to get the target object, whose Sources feed the source
            // resolution and the source list.
            var television = settings.Televisions.FirstOrDefault(target => target.EntityId == settings.TelevisionEntityId);
            // A stored TelevisionSource wins, even the empty string. Only when it is null does the
            // code fall back to a source named "PC", compared case-insensitively. Example: stored
            // null with sources ["HDMI 1", "pc"] resolves to "pc". Stored "" stays "", which shows
            // the keep-current-input text.
            var source = settings.TelevisionSource ?? television?.Sources.FirstOrDefault(item => item.Equals("PC", StringComparison.OrdinalIgnoreCase));
            CartridgeSelectedSource = string.IsNullOrEmpty(source) ? "Behold nuværende input" : source;
            CartridgeMetadataStatus = "Spiloplysninger hentes uden API-nøgle. Gemte billeder og oplysninger kan bruges offline.";
            OnPropertyChanged(nameof(CartridgeMetadataConfigured));
            // The selected mark uses the same DisplayId-or-primary fallback as
            // CartridgeSelectedDisplay. A television that is not connected gets a detail text
            // saying it can still be chosen, so a switched-off TV stays selectable.
            Replace(CartridgeDisplays, settings.Displays.Select(display => new DesktopCartridgeSettingChoice("display", display.Id, display.Name, display.Id == (settings.DisplayId ?? primary?.Id), display.IsTelevision && !display.IsConnected ? "Kan vælges, selv om TV'et er slukket. Gælder næste åbning." : display.Detail + " · gælder næste åbning.")));
            // Choices marks every entry whose value equals the stored string. If the stored value
            // matches none of them, nothing is marked.
            Replace(CartridgeWindowModes, Choices("windowMode", settings.WindowMode,
                ("windowed", "Vindue", "Kan flyttes og ændres i størrelse."),
                ("borderless", "Kantløst vindue", "Fylder skærmen uden almindelig vinduesramme."),
                ("fullscreen", "Fuld skærm", "Brug hele den valgte skærm.")));
            Replace(CartridgeOpenModes, Choices("onOpenDisplay", settings.OnOpenDisplay,
                ("television", "Kun TV", "Brug kun TV'et. Kontorskærmen deaktiveres i Windows."),
                ("extend", "Udvid skærme", "TV'et bliver en ekstra skærm."),
                ("duplicate", "Dupliker skærme", "Vis det samme på pc og TV."),
                ("keep", "Behold nuværende tilstand", "Ændr ikke Windows' skærmopsætning.")));
            Replace(CartridgeOpenWithoutPcModes, Choices("onOpenWithoutPcDisplay", settings.OnOpenWithoutPcDisplay,
                ("television", "Kun TV", "Brug TV'et som eneste skærm og hovedskærm."),
                ("extend", "Udvid skærme", "Brug alle tilgængelige skærme med TV'et som hovedskærm."),
                ("duplicate", "Dupliker skærme", "Vis det samme på de tilgængelige skærme."),
                ("keep", "Behold nuværende tilstand", "Ændr ikke Windows' skærmopsætning.")));
            Replace(CartridgeCloseModes, Choices("onCloseDisplay", settings.OnCloseDisplay,
                ("internal", "Kun PC-skærm", "Hold TV'et ude af Windows, når Cartridge ikke har en TV-session, også når TV'et tændes."),
                ("duplicate", "Dupliker skærme", "Vis det samme på begge skærme."),
                ("extend", "Udvid skærme", "Behold TV'et som ekstra skærm."),
                ("keep", "Behold nuværende tilstand", "Ændr ikke Windows' skærmopsætning.")));
            Replace(CartridgeDesktopModes, Choices("onDesktopControlDisplay", settings.OnDesktopControlDisplay,
                ("keep", "Behold TV og nuværende tilstand", "Windows-styring fortsætter på TV'et."),
                ("extend", "Udvid skærme", "Brug skrivebordet på separate skærme."),
                ("duplicate", "Dupliker skærme", "Vis skrivebordet på begge skærme."),
                ("internal", "Kun PC-skærm", "Gå til kontorskærmen. Tilbagevenden til Cartridge aktiverer TV'et igen.")));
            // The list starts with a "no TV" entry whose value is null, marked when
            // TelevisionEntityId is null. It is followed by one entry per target, each keyed
            // "television".
            Replace(CartridgeTelevisions, new[] { new DesktopCartridgeSettingChoice("television", null, "Intet TV", settings.TelevisionEntityId is null, "Ingen automatisk styring af TV-strøm eller input.") }.Concat(
                settings.Televisions.Select(target => new DesktopCartridgeSettingChoice("television", target.EntityId, target.Name, target.EntityId == settings.TelevisionEntityId, "Brug dette TV til strøm og input ved åbning på TV-skærmen."))));
            // The list is empty when no television resolved. Otherwise it starts with a
            // keep-current-input entry whose value is "", marked only when the stored source is
            // exactly "". Each source is then marked when it equals the resolved source. Example:
            // stored null with a "PC" fallback marks "PC", even though nothing is stored.
            Replace(CartridgeSources, television is null
                ? Array.Empty<DesktopCartridgeSettingChoice>()
                : new[] { new DesktopCartridgeSettingChoice("televisionSource", "", "Behold nuværende input", settings.TelevisionSource == "", "") }.Concat(
                    television.Sources.Select(item => new DesktopCartridgeSettingChoice("televisionSource", item, item, source == item, ""))));
            Replace(CartridgeProfiles, settings.Profiles);
            // The editor keeps its profile across reloads. It falls back to the active profile
            // only when the selected id is absent, as on the first run when the id is "".
            if (!settings.Profiles.Any(profile => profile.Id == CartridgeSelectedProfileId))
                CartridgeSelectedProfileId = settings.ActiveProfileId;
            var profileName = settings.Profiles.FirstOrDefault(profile => profile.Id == CartridgeSelectedProfileId)?.Name ?? "";
            // The tuple comparison is false on the first run, when the field is null, and whenever
            // the selection or the stored name changed. Only then is the rename box overwritten.
            // Text the user typed into CartridgeProfileName does not take part in the comparison.
            if (_loadedProfileName != (CartridgeSelectedProfileId, profileName)) CartridgeProfileName = profileName;
            _loadedProfileName = (CartridgeSelectedProfileId, profileName);
        }
        catch (Exception exception) { ShowStatus("Cartridge-indstillinger kunne ikke læses: " + exception.Message, true); }
    }

    /// <summary>
    /// Builds one choice per (value, title, description) tuple under the same key, marking the ones
    /// equal to the stored value with an ordinal string comparison.
    /// </summary>
    private static IEnumerable<DesktopCartridgeSettingChoice> Choices(string key, string selected, params (string Value, string Title, string Description)[] choices)
        => choices.Select(choice => new DesktopCartridgeSettingChoice(key, choice.Value, choice.Title, choice.Value == selected, choice.Description));

    [RelayCommand]
    private void ChooseCartridgeSetting(DesktopCartridgeSettingChoice choice)
    {
        if (choice is null) return;
        // Television and input choices are ignored without the HasHomeAssistant feature, and
        // desktop-control display choices without HasSofa. These return silently, with no status
        // message.
        if ((choice.Key is "television" or "televisionSource") && !HasHomeAssistant) return;
        if (choice.Key == "onDesktopControlDisplay" && !HasSofa) return;
        try
        {
            // The value is null for the "no TV" entry and "" for keep-current-input, and both are
            // passed on unchanged.
            _backend.SaveCartridgeSetting(choice.Key, choice.Value);
            ReloadCartridgeSettings();
            // A display choice gets its own message because it applies to the next opening, as the
            // choice details also state.
            ShowStatus(choice.Key == "display" ? "Placeringen er gemt til næste åbning af Cartridge." : "Cartridge-indstillingen er gemt.", false);
        }
        catch (Exception exception) { ShowStatus("Indstillingen kunne ikke gemmes: " + exception.Message, true); }
    }



    /// <summary>
    /// CanExecute follows HasHomeAssistant; OnActiveFeaturesChanged calls NotifyCanExecuteChanged
    /// so the toggles re-evaluate when the features change.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasHomeAssistant))]
    private void ToggleCartridgeTvOn() => SaveCartridgeBoolean("turnOnTelevision", !CartridgeTurnOnTelevision);
    [RelayCommand(CanExecute = nameof(HasHomeAssistant))]
    private void ToggleCartridgeTvOff() => SaveCartridgeBoolean("turnOffTelevision", !CartridgeTurnOffTelevision);

    private void SaveCartridgeBoolean(string key, bool value)
    {
        // Repeats the CanExecute check because the command can be invoked while the features are
        // stale. Success shows no status; only a failure does.
        if (!HasHomeAssistant) return;
        // The boolean is stored as the lowercase strings "true" or "false".
        try { _backend.SaveCartridgeSetting(key, value ? "true" : "false"); ReloadCartridgeSettings(); }
        catch (Exception exception) { ShowStatus("TV-indstillingen kunne ikke gemmes: " + exception.Message, true); }
    }

    [RelayCommand]
    private void ApplyCartridgeDisplayMode(string mode)
    {
        // The mode string is passed to the backend unchanged, and a reload follows so the display
        // choices show the outcome.
        try { _backend.ApplyCartridgeDisplayMode(mode); ReloadCartridgeSettings(); ShowStatus("Skærmtilstanden er ændret.", false); }
        catch (Exception exception) { ShowStatus("Skærmtilstanden kunne ikke ændres: " + exception.Message, true); }
    }

    [RelayCommand]
    private void SelectCartridgeProfile(DesktopCartridgeProfile profile)
    {
        if (profile is null) return;
        // The backend selects the profile first. The local selection changes only if that call did
        // not throw, and the reload then refills the rename box for the new id.
        try { _backend.SelectCartridgeProfile(profile.Id); CartridgeSelectedProfileId = profile.Id; ReloadCartridgeSettings(); ShowStatus("Profilen er valgt.", false); }
        catch (Exception exception) { ShowStatus("Profilen kunne ikke vælges: " + exception.Message, true); }
    }

    [RelayCommand]
    private void CreateCartridgeProfile()
    {
        // The backend returns the new profile's id, which becomes the editor's selection without
        // being activated. The name box is cleared only after creation succeeds, so a failed
        // attempt keeps the typed name.
        try { CartridgeSelectedProfileId = _backend.CreateCartridgeProfile(NewCartridgeProfileName); NewCartridgeProfileName = ""; ReloadCartridgeSettings(); ShowStatus("Profilen er oprettet.", false); }
        catch (Exception exception) { ShowStatus("Profilen kunne ikke oprettes: " + exception.Message, true); }
    }

    [RelayCommand]
    private void RenameCartridgeProfile()
    {
        // Renames whichever profile the editor shows, using the current contents of the rename
        // box.
        try { _backend.RenameCartridgeProfile(CartridgeSelectedProfileId, CartridgeProfileName); ReloadCartridgeSettings(); ShowStatus("Profilnavnet er gemt.", false); }
        catch (Exception exception) { ShowStatus("Profilnavnet kunne ikke gemmes: " + exception.Message, true); }
    }

    [RelayCommand]
    private async Task RefreshCartridgeLibraryAsync()
    {
        // The busy flag is shared with SaveArchiveLibraryAsync, so only one of the two long
        // library operations runs at a time. A second request is dropped, and the finally block
        // clears the flag even after a failure.
        if (IsCartridgeSettingsBusy) return;
        IsCartridgeSettingsBusy = true;
        // The backend's returned text is shown as a non-error status, so it clears itself after
        // the status duration.
        try { ShowStatus(await _backend.RefreshCartridgeLibraryAsync(), false); ReloadCartridgeSettings(); }
        catch (Exception exception) { ShowStatus("Spilbiblioteket kunne ikke opdateres: " + exception.Message, true); }
        finally { IsCartridgeSettingsBusy = false; }
    }

    /// <summary>
    /// Saves the typed backup folder; the host refuses a folder inside its own data, the Windows
    /// folder or an active save folder, and the typed text stays for correcting.
    /// </summary>
    [RelayCommand]
    private void SaveBackupFolder()
    {
        // If SaveCartridgeSetting throws, the reload is skipped, so CartridgeBackupFolder is not
        // reset to the stored value.
        try { _backend.SaveCartridgeSetting("backupFolder", CartridgeBackupFolder); ReloadCartridgeSettings(); ShowStatus("Backup-mappen er gemt.", false); }
        catch (Exception exception) { ShowStatus("Backup-mappen kunne ikke gemmes: " + exception.Message, true); }
    }

    /// <summary>
    /// Re-reads all cartridge settings, which includes the backup status text.
    /// </summary>
    [RelayCommand]
    private void RefreshSaveBackupStatus() => ReloadCartridgeSettings();

    /// <summary>
    /// Saves the typed ZIP library folder and scans it, so the games in it are listed at once.
    /// </summary>
    [RelayCommand]
    private async Task SaveArchiveLibraryAsync()
    {
        if (IsCartridgeSettingsBusy) return;
        IsCartridgeSettingsBusy = true;
        // The folder is saved before the scan; if saving throws, no scan runs and the busy flag is
        // still cleared.
        try { _backend.SaveCartridgeSetting("archiveFolder", CartridgeArchiveFolder); ShowStatus(await _backend.ScanCartridgeArchivesAsync(), false); ReloadCartridgeSettings(); }
        catch (Exception exception) { ShowStatus("ZIP-biblioteket kunne ikke opdateres: " + exception.Message, true); }
        finally { IsCartridgeSettingsBusy = false; }
    }

    [RelayCommand]
    private void OpenCartridgeSoundSettings()
    {
        // Only a failure is reported; success shows no status.
        try { _backend.OpenWindowsSoundSettings(); }
        catch (Exception exception) { ShowStatus("Lydindstillingerne kunne ikke åbnes: " + exception.Message, true); }
    }

    /// <summary>
    /// Gives window code access to the same backend instance for its setup flows.
    /// </summary>
    internal IDesktopBackend SetupBackend => _backend;
    /// <summary>
    /// The argument is true for the folders view and false for the guide, as the two commands below
    /// show.
    /// </summary>
    public event Action<bool> SetupRequested;
    [RelayCommand] private void ShowSetupGuide() => SetupRequested?.Invoke(false);
    [RelayCommand] private void ShowSetupFolders() => SetupRequested?.Invoke(true);

    private readonly IDesktopBackend _backend;
    /// <summary>
    /// Starts empty so NewDeviceStep and AddApplicationStep fall back to defaults before the first
    /// load. RefreshAsync and EditWorkflowAsync replace it.
    /// </summary>
    private DesktopCatalog _catalog = new(Array.Empty<DesktopTargetChoice>(), Array.Empty<DesktopTargetChoice>(), Array.Empty<DesktopChoice>());
    /// <summary>
    /// Snapshots from the last dashboard rebuild. RefreshAsync compares against them and skips the
    /// rebuild when nothing changed.
    /// </summary>
    private IReadOnlyList<DesktopDashboardButton> _lastDashboardButtons = Array.Empty<DesktopDashboardButton>();
    private IReadOnlyList<DesktopDashboardSection> _lastDashboardSections = Array.Empty<DesktopDashboardSection>();
    /// <summary>
    /// Id of the workflow being edited. NewWorkflow assigns one up front, and SaveWorkflowAsync
    /// creates one only if this is null.
    /// </summary>
    private string? _editingId;
    /// <summary>
    /// When set, saving must also insert a new button for the workflow at the end of this section.
    /// </summary>
    private DashboardSectionViewModel? _creatingInSection;
    /// <summary>
    /// The baseline for detecting unchanged edits. It is null for a new workflow, so any valid name
    /// and steps count as a change.
    /// </summary>
    private DesktopWorkflow? _originalWorkflow;
    /// <summary>
    /// Steps whose PropertyChanged is subscribed, kept so they can be unsubscribed when removed or
    /// on Dispose.
    /// </summary>
    private readonly HashSet<WorkflowStepViewModel> _observedEditingSteps = new();
    /// <summary>
    /// Cancels the pending auto-clear of the previous status whenever a new message replaces it.
    /// </summary>
    private CancellationTokenSource? _statusDismissal;
    private readonly TimeSpan _statusDuration;
    /// <summary>
    /// Cancelled in Dispose. It ends the periodic update loop and is passed to hub requests.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The installed applications are loaded once; later refreshes do not replace them.
    /// </summary>
    private bool _applicationsLoaded;
    /// <summary>
    /// While false, backend change events do not trigger refreshes.
    /// </summary>
    private bool _visible = true;
    private bool _disposed;
    /// <summary>
    /// Reentrancy guard for RefreshAsync. A refresh requested while one is running is dropped, not
    /// queued.
    /// </summary>
    private bool _refreshBusy;

    public ObservableCollection<DesktopWorkflowSummary> Workflows { get; } = new();
    public ObservableCollection<DashboardSectionViewModel> DashboardSections { get; } = new();
    public ObservableCollection<DesktopHistoryItem> History { get; } = new();
    public ObservableCollection<DesktopTargetChoice> Devices { get; } = new();
    /// <summary>
    /// The page key read by IsOverview, IsButtons and the other page flags; OnCurrentPageChanged
    /// re-announces them.
    /// </summary>
    [ObservableProperty] private string currentPage = "overview";
    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private string editingName = "Ny knap";
    [ObservableProperty] private string desktopControlMessage = "Windows-styring er slået fra.";
    public ObservableCollection<ApplicationRowViewModel> Applications { get; } = new();
    public ObservableCollection<ApplicationRowViewModel> FilteredApplications { get; } = new();
    public ObservableCollection<WorkflowStepViewModel> EditingSteps { get; } = new();
    [ObservableProperty] private string controllerTestMessage = "Venter på controller…";
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Placeholder values shown until the first load replaces them.
    /// </summary>
    [ObservableProperty] private DesktopRuntimeSnapshot runtime = new(false, "Starter", "–", "–", "Ingen", "–");
    [ObservableProperty] private string theme = "System";
    [ObservableProperty] private bool updateAvailable;
    [ObservableProperty] private string updateMessage = "Søger efter opdateringer…";
    [ObservableProperty] private bool applicationsExpanded;
    [ObservableProperty] private string applicationSearch = string.Empty;
    [ObservableProperty] private bool isLayoutDirty;
    [ObservableProperty] private bool isSavingLayout;
    [ObservableProperty] private bool isSavingWorkflow;
    [ObservableProperty] private bool isMutatingButtons;
    [ObservableProperty] private string hubEndpoint = "";
    [ObservableProperty] private string hubMessage = "";
    [ObservableProperty] private bool hubBusy;
    [ObservableProperty] private string settingsCategory = "overview";

    /// <summary>
    /// The default status duration is eight seconds; callers can pass another value.
    /// </summary>
    public MainWindowViewModel(IDesktopBackend backend, TimeSpan? statusDuration = null)
    {
        _backend = backend;
        _statusDuration = statusDuration ?? TimeSpan.FromSeconds(8);
        // Both subscriptions are removed in Dispose.
        _backend.Changed += BackendChanged;
        EditingSteps.CollectionChanged += EditingStepsChanged;
        // These are fire-and-forget. RefreshAsync and CheckForUpdateCoreAsync catch their own
        // failures and report them, and the periodic loop ends when the lifetime token is
        // cancelled.
        _ = RefreshAsync();
        _ = CheckForUpdateCoreAsync(false);
        _ = PeriodicUpdateChecksAsync();
    }

    public bool HasSofa => ActiveFeatures.HasFlag(CartridgeFeatures.Sofa);
    public bool HasHomeAssistant => ActiveFeatures.HasFlag(CartridgeFeatures.HomeAssistant);
    public string ButtonsDescription => HasHomeAssistant ? "Dine knapper vises også i Home Assistant." : "Tilpas dine knapper og lokale programmer.";
    public string DevicesDescription => HasHomeAssistant ? "Enheder fra Home Assistant og programmer på denne pc." : "Programmer på denne pc.";
    public string ControllerNavigationDescription => "D-pad eller venstre stick flytter fokus. A/✕ vælger, B/○ går tilbage." + (HasSofa ? " Menu/Options åbner Windows-styring." : "");
    /// <summary>
    /// There are three states. Closed shows the open label; open in the foreground shows the close
    /// label; open in the background shows the show label. This matches the branch in
    /// ToggleCartridgeAsync.
    /// </summary>
    public string CartridgeButtonLabel => IsCartridgeOpen ? (IsCartridgeInBackground ? "Vis Selmenex's Cartridge" : "Luk Selmenex's Cartridge") : "Åbn Selmenex's Cartridge";
    public string DesktopControlButtonLabel => DesktopControlEnabled ? "Stop Windows-styring" : "Styr Windows med controller";
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    public string ApplicationsToggleLabel => ApplicationsExpanded ? "Skjul installerede apps ▴" : "Vis installerede apps ▾";
    /// <summary>
    /// Saving the layout needs unsaved changes and no layout save or button mutation in progress.
    /// </summary>
    public bool CanSaveLayout => IsLayoutDirty && !IsSavingLayout && !IsMutatingButtons;
    /// <summary>
    /// False while any of the three save or mutate operations runs. It gates the commands that add,
    /// copy or remove buttons and sections.
    /// </summary>
    public bool CanModifyButtons => !IsMutatingButtons && !IsSavingLayout && !IsSavingWorkflow;
    /// <summary>
    /// The checks run in order and the first match wins. They follow CanSaveWorkflow, so the hint
    /// gives the reason the save button is disabled. Example: an existing workflow named "Lights"
    /// is edited to " Lights " with the same steps; after trimming, the names are equal, so the
    /// hint reports no changes.
    /// </summary>
    public string WorkflowSaveHint
    {
        get
        {
            if (!IsEditing) return string.Empty;
            if (IsSavingWorkflow) return "Gemmer knappen…";
            if (string.IsNullOrWhiteSpace(EditingName)) return "Skriv et navn til knappen.";
            if (EditingSteps.Count == 0) return "Tilføj mindst én handling.";
            try
            {
                // ToModel can throw InvalidOperationException for an incomplete step, and that
                // message becomes the hint.
                var steps = EditingSteps.Select(step => step.ToModel()).ToArray();
                if (_originalWorkflow is not null
                    && string.Equals(_originalWorkflow.Name, EditingName.Trim(), StringComparison.Ordinal)
                    && _originalWorkflow.Steps.SequenceEqual(steps))
                {
                    return "Ingen ændringer at gemme.";
                }
            }
            catch (InvalidOperationException exception)
            {
                return exception.Message;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Evaluates WorkflowSaveHint again, so it has to be re-announced together with it.
    /// </summary>
    public bool HasWorkflowSaveHint => WorkflowSaveHint.Length > 0;

    partial void OnCartridgeTurnOnTelevisionChanged(bool value) => OnPropertyChanged(nameof(CartridgeTurnOnLabel));
    partial void OnCartridgeTurnOffTelevisionChanged(bool value) => OnPropertyChanged(nameof(CartridgeTurnOffLabel));

    /// <summary>
    /// Re-announces every text and category flag that reads the feature flags, and re-evaluates the
    /// commands gated on HasSofa and HasHomeAssistant.
    /// </summary>
    partial void OnActiveFeaturesChanged(CartridgeFeatures value)
    {
        OnPropertyChanged(nameof(HasSofa)); OnPropertyChanged(nameof(HasHomeAssistant)); OnPropertyChanged(nameof(HasHub)); OnPropertyChanged(nameof(IsSettingsHub)); OnPropertyChanged(nameof(IsSettingsTvDevice)); OnPropertyChanged(nameof(ButtonsDescription));
        OnPropertyChanged(nameof(DevicesDescription));
        OnPropertyChanged(nameof(ControllerNavigationDescription));
        OnPropertyChanged(nameof(WindowSettingsTitle));
        OnPropertyChanged(nameof(WindowSettingsDescription));
        OnPropertyChanged(nameof(AppSettingsDescription));
        OnPropertyChanged(nameof(SettingsHeading));
        OnPropertyChanged(nameof(SettingsDescription));
        OnPropertyChanged(nameof(TvOpenDescription));
        OnPropertyChanged(nameof(TvCloseDescription));
        OnPropertyChanged(nameof(TvDestinationDescription));
        ToggleDesktopControlCommand.NotifyCanExecuteChanged();
        ToggleCartridgeTvOnCommand.NotifyCanExecuteChanged();
        ToggleCartridgeTvOffCommand.NotifyCanExecuteChanged();
        // If the TV-device page is open when HasHomeAssistant turns off, it falls back to the
        // television page, because IsSettingsTvDevice would now be false.
        if (!HasHomeAssistant && SettingsCategory == "tv-device") SettingsCategory = "television";
    }
    partial void OnDesktopControlEnabledChanged(bool value) => OnPropertyChanged(nameof(DesktopControlButtonLabel));
    partial void OnIsCartridgeOpenChanged(bool value) => OnPropertyChanged(nameof(CartridgeButtonLabel));
    partial void OnIsCartridgeInBackgroundChanged(bool value) => OnPropertyChanged(nameof(CartridgeButtonLabel));
    partial void OnCurrentPageChanged(string value)
    {
        // All five page flags are raised on each change because each one compares CurrentPage with
        // a fixed key.
        OnPropertyChanged(nameof(IsOverview)); OnPropertyChanged(nameof(IsButtons)); OnPropertyChanged(nameof(IsDevices)); OnPropertyChanged(nameof(IsHistory)); OnPropertyChanged(nameof(IsSettings));
    }
    partial void OnIsEditingChanged(bool value) => NotifyWorkflowSaveState();
    partial void OnEditingNameChanged(string value) => NotifyWorkflowSaveState();
    public bool CanSaveWorkflow
    {
        get
        {
            // Uses the same conditions as WorkflowSaveHint, but the result is a boolean that also
            // blocks saving during a button mutation.
            if (!IsEditing || IsSavingWorkflow || IsMutatingButtons || string.IsNullOrWhiteSpace(EditingName) || EditingSteps.Count == 0) return false;
            try
            {
                var steps = EditingSteps.Select(step => step.ToModel()).ToArray();
                // A new workflow, with a null baseline, can be saved as soon as its name and steps
                // are valid.
                return _originalWorkflow is null
                    || !string.Equals(_originalWorkflow.Name, EditingName.Trim(), StringComparison.Ordinal)
                    || !_originalWorkflow.Steps.SequenceEqual(steps);
            }
            catch (InvalidOperationException) { return false; }
        }
    }
    /// <summary>
    /// Announced manually in RefreshAsync once the applications are loaded.
    /// </summary>
    public int ApplicationCount => Applications.Count;
    public bool IsOverview => CurrentPage == "overview";
    public bool IsButtons => CurrentPage == "buttons";
    public bool IsDevices => CurrentPage == "devices";
    public bool IsHistory => CurrentPage == "history";
    public bool IsSettings => CurrentPage == "settings";
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatusMessage));
    partial void OnThemeChanged(string value)
    {
        OnPropertyChanged(nameof(IsThemeSystem));
        OnPropertyChanged(nameof(IsThemeLight));
        OnPropertyChanged(nameof(IsThemeDark));
    }
    partial void OnApplicationsExpandedChanged(bool value) => OnPropertyChanged(nameof(ApplicationsToggleLabel));
    /// <summary>
    /// The filter runs again on every change to the search text.
    /// </summary>
    partial void OnApplicationSearchChanged(string value) => FilterApplications();
    partial void OnIsLayoutDirtyChanged(bool value) { OnPropertyChanged(nameof(CanSaveLayout)); SaveDashboardLayoutCommand.NotifyCanExecuteChanged(); }
    partial void OnIsSavingLayoutChanged(bool value) { OnPropertyChanged(nameof(CanSaveLayout)); SaveDashboardLayoutCommand.NotifyCanExecuteChanged(); NotifyModifyButtonsState(); }
    partial void OnIsSavingWorkflowChanged(bool value) { NotifyWorkflowSaveState(); NotifyModifyButtonsState(); }
    /// <summary>
    /// A button mutation affects the modify commands, the layout save and the workflow save, so all
    /// three are re-evaluated.
    /// </summary>
    partial void OnIsMutatingButtonsChanged(bool value) { NotifyModifyButtonsState(); OnPropertyChanged(nameof(CanSaveLayout)); SaveDashboardLayoutCommand.NotifyCanExecuteChanged(); NotifyWorkflowSaveState(); }

    [RelayCommand]
    private void Navigate(string page)
    {
        // "setup" is not a page. It raises SetupRequested for the guide and leaves CurrentPage
        // unchanged.
        if (page == "setup") { ShowSetupGuide(); return; }
        CurrentPage = page;
        // Leaving the buttons page ends editing mode.
        if (page != "buttons") IsEditing = false;
        // Entering settings always starts at the overview category and re-reads the
        // desktop-control state and the cartridge settings.
        if (page == "settings") { SettingsCategory = "overview"; RefreshDesktopControl(); ReloadCartridgeSettings(); }
    }

    [RelayCommand]
    private async Task ToggleCartridgeAsync()
    {
        try
        {
            // An open window in the background is brought back with OpenCartridgeAsync, a closed
            // one is opened, and only an open window in the foreground is closed.
            var restoring = _backend.IsCartridgeOpen() && _backend.IsCartridgeInBackground();
            if (restoring || !_backend.IsCartridgeOpen()) await _backend.OpenCartridgeAsync();
            else await _backend.CloseCartridgeAsync();
            IsCartridgeOpen = _backend.IsCartridgeOpen();
            // After a restore the background flag is forced to false, whatever the backend
            // reports. Example: open true and background true before the call give
            // IsCartridgeInBackground false afterwards.
            IsCartridgeInBackground = !restoring && _backend.IsCartridgeInBackground();
        }
        catch (Exception exception) { ShowStatus("Cartridge kunne ikke ændres: " + exception.Message, true); }
    }

    [RelayCommand(CanExecute = nameof(HasSofa))]
    private void ToggleDesktopControl()
    {
        // Repeats the CanExecute check. The backend returns the resulting state, so the enabled
        // flag comes from that state rather than from the requested value.
        if (!HasSofa) return;
        try { var state = _backend.SetDesktopControl(!DesktopControlEnabled); DesktopControlEnabled = state.Enabled; DesktopControlMessage = state.Message; }
        catch (Exception exception) { ShowStatus("Windows-styring kunne ikke ændres: " + exception.Message, true); }
    }

    /// <summary>
    /// Copies the enabled flag, the message and the last controller input from the backend. It has
    /// no try block of its own, so exceptions go to the caller.
    /// </summary>
    private void RefreshDesktopControl()
    {
        var state = _backend.GetDesktopControlState();
        DesktopControlEnabled = state.Enabled; DesktopControlMessage = state.Message; ControllerTestMessage = state.LastInput;
    }

    [RelayCommand(CanExecute = nameof(CanModifyButtons))]
    private void NewWorkflow(DashboardSectionViewModel section)
    {
        // The id is created now so that SaveWorkflowAsync saves under it. The editor starts with
        // one default device step and no baseline.
        _creatingInSection = section;
        _editingId = _backend.CreateWorkflowId();
        _originalWorkflow = null;
        EditingName = "Ny knap"; EditingSteps.Clear(); EditingSteps.Add(NewDeviceStep()); IsEditing = true; CurrentPage = "buttons"; DismissStatus();
    }

    [RelayCommand]
    private async Task EditWorkflowAsync(string id)
    {
        try
        {
        // Loads a fresh snapshot. Single throws unless exactly one workflow has the id, which ends
        // as an error status. The catalog is replaced so the step editors list current targets.
        var state = await _backend.LoadAsync(); var workflow = state.Workflows.Single(item => item.Id == id); _catalog = state.Catalog;
        _editingId = workflow.Id; _originalWorkflow = workflow; _creatingInSection = null; EditingName = workflow.Name; EditingSteps.Clear();
        foreach (var step in workflow.Steps) EditingSteps.Add(new WorkflowStepViewModel(_catalog, step));
        // Save state is announced explicitly because IsEditing may already be true, in which case
        // no change event fires, while _originalWorkflow has changed.
        IsEditing = true; CurrentPage = "buttons"; DismissStatus(); NotifyWorkflowSaveState();
        }
        catch (Exception exception) { ShowStatus("Knappen kunne ikke åbnes: " + exception.Message, true); }
    }

    [RelayCommand(CanExecute = nameof(CanModifyButtons))]
    private async Task DuplicateWorkflowAsync(DashboardButtonViewModel button)
    {
        // The mutation flag is set first, which disables the other modify commands until the
        // finally block runs.
        IsMutatingButtons = true; try
        {
        var section = FindSection(button);
        var state = await _backend.LoadAsync();
        var source = state.Workflows.Single(item => item.Id == button.WorkflowId);
        // Steps are cloned with fresh ids, and the name gets a suffix; for example "Lights"
        // becomes "Lights – kopi".
        var copy = new DesktopWorkflow(_backend.CreateWorkflowId(), source.Name + " – kopi", source.Steps.Select(CloneStep).ToArray());
        // Set before the first await so that a RefreshAsync triggered by backend changes skips the
        // dashboard rebuild, since it requires IsLayoutDirty to be false, while the copy is
        // inserted.
        IsLayoutDirty = true;
        await _backend.SaveWorkflowAsync(copy);
        // The copy is placed directly after the original button. PersistLayoutAsync then saves the
        // layout and clears the dirty flag.
        await InsertWorkflowButtonAsync(copy.Id, section, section.Buttons.IndexOf(button) + 1);
        await PersistLayoutAsync();
        await RefreshAsync();
        ShowStatus("Knappen er duplikeret.", false);
        }
        catch (Exception exception) { ShowStatus("Knappen kunne ikke duplikeres: " + exception.Message, true); }
        finally { IsMutatingButtons = false; }
    }

    [RelayCommand(CanExecute = nameof(CanModifyButtons))]
    private async Task DeleteWorkflowAsync(DashboardButtonViewModel button)
    {
        IsMutatingButtons = true; try
        {
        // Buttons without a workflow cannot be deleted. Returning inside try still runs finally,
        // which clears the mutation flag.
        if (button.WorkflowId is null) return;
        IsLayoutDirty = true;
        await _backend.RemoveWorkflowAsync(button.WorkflowId);
        // FindSection throws if the button is no longer in any section, which ends as an error
        // status.
        FindSection(button).Buttons.Remove(button);
        RefreshMoveAvailability();
        await PersistLayoutAsync();
        await RefreshAsync();
        ShowStatus("Knappen er slettet.", false);
        }
        catch (Exception exception) { ShowStatus("Knappen kunne ikke slettes: " + exception.Message, true); }
        finally { IsMutatingButtons = false; }
    }

    [RelayCommand(CanExecute = nameof(CanModifyButtons))]
    private void AddSection()
    {
        // Finds an unused name with the same culture-aware, case-insensitive comparison that
        // PersistLayoutAsync uses for its duplicate check. Example: existing "Ny titel" and "ny
        // titel 2" give "Ny titel 3".
        var name = "Ny titel";
        for (var suffix = 2; DashboardSections.Any(section => string.Equals(section.Name, name, StringComparison.CurrentCultureIgnoreCase)); suffix++)
            name = $"Ny titel {suffix}";
        DashboardSections.Add(CreateSection(name, false));
        IsLayoutDirty = true;
        RefreshMoveAvailability();
    }

    [RelayCommand(CanExecute = nameof(CanModifyButtons))]
    private void RemoveEmptySection(DashboardSectionViewModel section)
    {
        // Sections that still hold buttons are left untouched.
        if (section.Buttons.Count > 0) return;
        DashboardSections.Remove(section);
        IsLayoutDirty = true;
        RefreshMoveAvailability();
    }
    [RelayCommand]
    private void MoveSectionUp(DashboardSectionViewModel section)
    {
        // IndexOf returns -1 for an unknown section, and the guard below ignores it together with
        // the first section.
        var index = DashboardSections.IndexOf(section);
        if (index <= 0) return;
        DashboardSections.Move(index, index - 1);
        IsLayoutDirty = true;
        RefreshMoveAvailability();
    }
    [RelayCommand]
    private void MoveSectionDown(DashboardSectionViewModel section)
    {
        var index = DashboardSections.IndexOf(section);
        // Ignores unknown sections and the last section.
        if (index < 0 || index >= DashboardSections.Count - 1) return;
        DashboardSections.Move(index, index + 1);
        IsLayoutDirty = true;
        RefreshMoveAvailability();
    }
    [RelayCommand]
    private void MoveDashboardButtonUp(DashboardButtonViewModel button)
    {
        var section = FindSection(button);
        var buttons = section.Buttons;
        var buttonIndex = buttons.IndexOf(button);
        if (buttonIndex < 0) return;
        // A button that is not first in its section swaps with the one above. A first button moves
        // to the end of the previous section. Example: the first button of section 2 is appended
        // to section 1.
        if (buttonIndex > 0) { buttons.Move(buttonIndex, buttonIndex - 1); }
        else if (DashboardSections.IndexOf(section) is var sectionIndex && sectionIndex > 0)
        {
            var targetSection = DashboardSections[sectionIndex - 1];
            // SelectedSection is set after the move, so the WatchButton handler finds the button
            // already in its destination and does nothing more.
            buttons.RemoveAt(buttonIndex); targetSection.Buttons.Add(button); button.SelectedSection = targetSection;
        }
        else return;
        IsLayoutDirty = true;
        RefreshMoveAvailability();
    }
    [RelayCommand]
    private void MoveDashboardButtonDown(DashboardButtonViewModel button)
    {
        var section = FindSection(button);
        var buttons = section.Buttons;
        var buttonIndex = buttons.IndexOf(button);
        if (buttonIndex < 0) return;
        // A last button moves to the start of the next section; the last button of the last
        // section stays put.
        if (buttonIndex < buttons.Count - 1) { buttons.Move(buttonIndex, buttonIndex + 1); }
        else if (DashboardSections.IndexOf(section) is var sectionIndex && sectionIndex >= 0 && sectionIndex < DashboardSections.Count - 1)
        {
            var targetSection = DashboardSections[sectionIndex + 1];
            buttons.RemoveAt(buttonIndex); targetSection.Buttons.Insert(0, button); button.SelectedSection = targetSection;
        }
        else return;
        IsLayoutDirty = true;
        RefreshMoveAvailability();
    }

    [RelayCommand(CanExecute = nameof(CanSaveLayout))]
    private async Task SaveDashboardLayoutAsync()
    {
        IsSavingLayout = true;
        // Saves, then refreshes. IsLayoutDirty is already false by then, so the refresh can
        // rebuild the dashboard from stored state.
        try { await PersistLayoutAsync(); await RefreshAsync(); ShowStatus(HasHomeAssistant ? "Knappernes layout er gemt og synkroniseres med Home Assistant." : "Knappernes layout er gemt.", false); }
        catch (Exception exception) { ShowStatus("Layoutet kunne ikke gemmes: " + exception.Message, true); }
        finally { IsSavingLayout = false; }
    }

    [RelayCommand] private void ToggleApplications() => ApplicationsExpanded = !ApplicationsExpanded;
    [RelayCommand] private void AddDeviceStep() => EditingSteps.Add(NewDeviceStep());
    /// <summary>
    /// Defaults to the first application and the first display, with an empty target id. Each of
    /// these is null when the catalog has none.
    /// </summary>
    [RelayCommand] private void AddApplicationStep() { var application = _catalog.Applications.FirstOrDefault(); EditingSteps.Add(new WorkflowStepViewModel(_catalog, new DesktopWorkflowStep(_backend.CreateStepId(), DesktopTargetKind.Application, string.Empty, "open", ExecutablePath: application?.ExecutablePath, DisplayId: _catalog.Displays.FirstOrDefault()?.Id, ApplicationUserModelId: application?.ApplicationUserModelId))); }
    [RelayCommand] private void RemoveStep(WorkflowStepViewModel step) => EditingSteps.Remove(step);
    /// <summary>
    /// Both step moves ignore steps that are not in the list and moves past either end.
    /// </summary>
    [RelayCommand] private void MoveStepUp(WorkflowStepViewModel step) { var i = EditingSteps.IndexOf(step); if (i > 0) EditingSteps.Move(i, i - 1); }
    [RelayCommand] private void MoveStepDown(WorkflowStepViewModel step) { var i = EditingSteps.IndexOf(step); if (i >= 0 && i < EditingSteps.Count - 1) EditingSteps.Move(i, i + 1); }
    /// <summary>
    /// Discards the edited steps in memory; nothing is written to the backend.
    /// </summary>
    [RelayCommand] private void CancelEditing() { IsEditing = false; _creatingInSection = null; _originalWorkflow = null; DismissStatus(); }

    [RelayCommand(CanExecute = nameof(CanSaveWorkflow))]
    private async Task SaveWorkflowAsync()
    {
        IsSavingWorkflow = true;
        try
        {
            // Conversion runs first, so an invalid step throws, and its message is shown as the
            // error status.
            var steps = EditingSteps.Select(step => step.ToModel()).ToArray();
            if (string.IsNullOrWhiteSpace(EditingName)) throw new InvalidOperationException("Skriv et navn til knappen.");
            if (steps.Length == 0) throw new InvalidOperationException("Tilføj mindst én handling.");
            var id = _editingId ?? _backend.CreateWorkflowId();
            await _backend.SaveWorkflowAsync(new DesktopWorkflow(id, EditingName.Trim(), steps));
            // A new workflow gets its button appended to the chosen section, followed by a layout
            // save. An existing workflow saves the layout only if it has unsaved changes.
            if (_creatingInSection is not null) { await InsertWorkflowButtonAsync(id, _creatingInSection, _creatingInSection.Buttons.Count); await PersistLayoutAsync(); }
            else if (IsLayoutDirty) await PersistLayoutAsync();
            // The editing state is reset before the refresh, because RefreshAsync rebuilds the
            // dashboard only when not editing.
            IsEditing = false; _creatingInSection = null; _originalWorkflow = null; await RefreshAsync(); ShowStatus("Knappen er gemt.", false);
        }
        catch (Exception exception) { ShowStatus(exception.Message, true); }
        finally { IsSavingWorkflow = false; }
    }

    [RelayCommand] private Task CheckForUpdateAsync() => CheckForUpdateCoreAsync(true);
    private async Task CheckForUpdateCoreAsync(bool showError)
    {
        // IsBusy is shared with InstallUpdateAsync, so a check that starts during an install or
        // another check is skipped.
        if (IsBusy) return; IsBusy = true; UpdateMessage = "Søger efter opdateringer…";
        try { var availability = await _backend.CheckForUpdateAsync(); UpdateAvailable = availability.Available; UpdateMessage = availability.Message; }
        catch (Exception exception) { UpdateMessage = "Automatisk kontrol mislykkedes. Prøv igen senere."; if (showError) ShowStatus("Opdateringskontrol fejlede: " + exception.Message, true); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        // Installs only when a prior check reported an update and nothing else is busy.
        if (IsBusy || !UpdateAvailable) return; IsBusy = true; UpdateMessage = "Downloader og kontrollerer opdateringen…";
        // UpdateAvailable stays true when the installer did not start, so the command can be
        // retried. The current page key is handed to the backend.
        try { var result = await _backend.InstallUpdateAsync(CurrentPage); UpdateAvailable = !result.InstallerStarted; UpdateMessage = result.Message; ShowStatus(result.Message, false); }
        catch (Exception exception) { UpdateMessage = "Opdateringen kunne ikke installeres: " + exception.Message; ShowStatus("Opdatering fejlede: " + exception.Message, true); }
        finally { IsBusy = false; }
    }

    private async Task PeriodicUpdateChecksAsync()
    {
        // The first tick comes six hours after construction, and the constructor has already run
        // one check.
        using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
        try { var ct = _lifetime.Token; while (await timer.WaitForNextTickAsync(ct)) await CheckForUpdateCoreAsync(false); }
        catch (OperationCanceledException) when (_disposed) { }
    }

    public async Task RefreshAsync()
    {
        // Skips the call after Dispose or while another refresh runs.
        if (_disposed || _refreshBusy) return;
        _refreshBusy = true;
        try
        {
        var state = await _backend.LoadAsync();
        // Dispose may run during the await, so the state is not applied after that.
        if (_disposed) return;
        // The features are set first so that the dependent texts and commands update before the
        // rest of the state.
        ActiveFeatures = state.ActiveFeatures;
        IsCartridgeOpen = _backend.IsCartridgeOpen();
        IsCartridgeInBackground = _backend.IsCartridgeInBackground();
        RefreshDesktopControl();
        Runtime = state.Runtime; _catalog = state.Catalog;
        // Workflows are replaced only when the summaries differ element by element.
        var workflowsChanged = !Workflows.SequenceEqual(state.WorkflowSummaries); if (workflowsChanged) Replace(Workflows, state.WorkflowSummaries);
        // When the backend gives no sections, one is made per distinct button group, ignoring
        // case, in order of first appearance and none hidden. Example: groups "TV", "tv" and "Lys"
        // give sections "TV" and "Lys".
        var dashboardSections = state.DashboardSections ?? state.DashboardButtons.Select(button => button.Group).Distinct(StringComparer.CurrentCultureIgnoreCase).Select(name => new DesktopDashboardSection(name, false)).ToArray();
        // The rebuild runs only when nothing is being edited, no layout change is unsaved and
        // something differs from the last snapshot; otherwise the local arrangement is kept.
        if (!IsEditing && !IsLayoutDirty && (workflowsChanged || !_lastDashboardButtons.SequenceEqual(state.DashboardButtons) || !_lastDashboardSections.SequenceEqual(dashboardSections)))
        {
            DashboardSections.Clear();
            foreach (var section in dashboardSections) DashboardSections.Add(CreateSection(section.Name, section.Hidden));
            foreach (var button in state.DashboardButtons)
            {
                // A button whose group matches no section gets a new section, which is appended.
                var section = DashboardSections.FirstOrDefault(item => string.Equals(item.Name, button.Group, StringComparison.CurrentCultureIgnoreCase)) ?? CreateSection(button.Group, false);
                if (!DashboardSections.Contains(section)) DashboardSections.Add(section);
                // A dashboard button's id is the fixed prefix plus its workflow id. A matching
                // summary's description replaces the button's Detail.
                var summary = state.WorkflowSummaries.FirstOrDefault(item => "steam_machine_application_" + item.Id == button.Id);
                var displayedButton = summary is null ? button : button with { Detail = summary.Description };
                // SectionOptions shares the DashboardSections collection, so each section picker
                // sees sections as they are added or removed.
                var viewModel = new DashboardButtonViewModel(displayedButton) { SectionOptions = DashboardSections, SelectedSection = section };
                WatchButton(viewModel); section.Buttons.Add(viewModel);
            }
            // The snapshots are copied to arrays so the next comparison does not depend on the
            // backend's collections.
            _lastDashboardButtons = state.DashboardButtons.ToArray(); _lastDashboardSections = dashboardSections.ToArray(); RefreshMoveAvailability();
        }
        // History is updated only while the history page is shown.
        if (IsHistory && !History.SequenceEqual(state.History)) Replace(History, state.History);
        if (!Devices.SequenceEqual(state.Catalog.Devices)) Replace(Devices, state.Catalog.Devices);
        if (!_applicationsLoaded)
        {
            Replace(Applications, state.Catalog.Applications.Select(item => new ApplicationRowViewModel(item)));
            _applicationsLoaded = true;
            OnPropertyChanged(nameof(ApplicationCount));
            FilterApplications();
        }
        // Cartridge settings are re-read on every refresh, which is why the reload protects typed
        // text.
        ReloadCartridgeSettings();
        }
        catch (Exception exception) { ShowStatus("Data kunne ikke indlæses: " + exception.Message, true); }
        finally { _refreshBusy = false; }
    }

    private WorkflowStepViewModel NewDeviceStep()
    { var device = _catalog.Devices.FirstOrDefault(); var step = new DesktopWorkflowStep(_backend.CreateStepId(), device?.Kind ?? DesktopTargetKind.Computer, device?.Id ?? string.Empty, "power_on"); return new WorkflowStepViewModel(_catalog, step); }
    /// <summary>
    /// The event may come from any thread, so the refresh is posted to the UI thread. Visibility
    /// and disposal are checked again when the posted work runs.
    /// </summary>
    private void BackendChanged() { if (!_visible || _disposed) return; Avalonia.Threading.Dispatcher.UIThread.Post(async () => { if (_visible && !_disposed) await RefreshAsync(); }); }

    public void Dispose()
    {
        // Repeated calls return at once.
        if (_disposed) return;
        _disposed = true; _lifetime.Cancel(); _lifetime.Dispose(); _backend.Changed -= BackendChanged;
        EditingSteps.CollectionChanged -= EditingStepsChanged;
        // Handlers on the steps are removed so that the step view models stop calling back into
        // this instance.
        foreach (var step in _observedEditingSteps) step.PropertyChanged -= EditingStepChanged;
        _observedEditingSteps.Clear();
        _statusDismissal?.Cancel(); _statusDismissal?.Dispose(); _statusDismissal = null;
    }

    /// <summary>
    /// Becoming visible triggers an immediate refresh, which catches up on change events ignored
    /// while hidden.
    /// </summary>
    public void SetVisible(bool visible) { _visible = visible; if (visible && !_disposed) _ = RefreshAsync(); }
    /// <summary>
    /// Gives the copy a new step id. Application steps also get that id as their TargetId, while
    /// other steps keep their target. Example: an application step with id "a" becomes new id "b"
    /// with target "b".
    /// </summary>
    private DesktopWorkflowStep CloneStep(DesktopWorkflowStep step) { var id = _backend.CreateStepId(); return step with { StepId = id, TargetId = step.Kind == DesktopTargetKind.Application ? id : step.TargetId }; }
    /// <summary>
    /// Clears, then adds each item, which raises a Reset followed by one Add per value.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values) { target.Clear(); foreach (var value in values) target.Add(value); }

    private void FilterApplications()
    {
        // Trimmed search text. Empty text matches every row; otherwise a row matches on name,
        // publisher or version, case-insensitively, and a null version never matches.
        var search = ApplicationSearch.Trim();
        Replace(FilteredApplications, Applications.Where(item =>
            search.Length == 0
            || item.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || item.Publisher.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || (item.Version?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)));
    }

    /// <summary>
    /// First throws InvalidOperationException when no section holds the button.
    /// </summary>
    private DashboardSectionViewModel FindSection(DashboardButtonViewModel button) => DashboardSections.First(section => section.Buttons.Contains(button));
    private DashboardSectionViewModel CreateSection(string name, bool hidden)
    {
        var section = new DashboardSectionViewModel(name) { Hidden = hidden };
        // Renaming or hiding a section marks the layout unsaved.
        section.PropertyChanged += (_, eventArgs) => { if (eventArgs.PropertyName is nameof(DashboardSectionViewModel.Name) or nameof(DashboardSectionViewModel.Hidden)) IsLayoutDirty = true; };
        return section;
    }
    private void WatchButton(DashboardButtonViewModel button) => button.PropertyChanged += (_, eventArgs) =>
    {
        // A new SelectedSection moves the button to the end of the destination. Nothing happens
        // when it is already there, as after the move commands.
        if (eventArgs.PropertyName == nameof(DashboardButtonViewModel.SelectedSection))
        {
            var destination = button.SelectedSection;
            if (destination is not null)
            {
                var current = DashboardSections.FirstOrDefault(section => section.Buttons.Contains(button));
                if (current is not null && current != destination) { current.Buttons.Remove(button); destination.Buttons.Add(button); IsLayoutDirty = true; RefreshMoveAvailability(); }
            }
        }
        // Changes to visibility, width or icon mark the layout unsaved.
        if (eventArgs.PropertyName is nameof(DashboardButtonViewModel.Hidden) or nameof(DashboardButtonViewModel.SelectedWidth) or nameof(DashboardButtonViewModel.SelectedIcon) or nameof(DashboardButtonViewModel.CustomIcon)) IsLayoutDirty = true;
    };
    private async Task InsertWorkflowButtonAsync(string workflowId, DashboardSectionViewModel section, int index)
    {
        // State is reloaded because the backend supplies the dashboard button for a saved
        // workflow. Single throws if that button is missing.
        var state = await _backend.LoadAsync(); var button = state.DashboardButtons.Single(item => item.Id == "steam_machine_application_" + workflowId);
        var summary = state.WorkflowSummaries.FirstOrDefault(item => item.Id == workflowId);
        var displayedButton = summary is null ? button : button with { Detail = summary.Description };
        var viewModel = new DashboardButtonViewModel(displayedButton) { SectionOptions = DashboardSections, SelectedSection = section };
        WatchButton(viewModel); section.Buttons.Insert(index, viewModel); RefreshMoveAvailability();
    }

    /// <summary>
    /// Names are trimmed before validation and saving, and ToModel trims each button's group the
    /// same way.
    /// </summary>
    private async Task PersistLayoutAsync()
    {
        // Example: sections "Stue" and " stue " trim to "Stue" and "stue", which fail the
        // case-insensitive uniqueness check.
        var sectionNames = DashboardSections.Select(section => section.Name.Trim()).ToArray();
        // Each trimmed name must be 1 to 60 characters with no control characters. Validation
        // throws before anything is saved.
        if (sectionNames.Any(name => name.Length is < 1 or > 60 || name.Any(char.IsControl)))
            throw new InvalidOperationException("Overskrifter skal være mellem 1 og 60 tegn.");
        if (sectionNames.Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != sectionNames.Length)
            throw new InvalidOperationException("Hver overskrift skal have sit eget navn.");
        // Entries follow the display order: sections in order, then buttons within each section.
        var entries = DashboardSections
            .SelectMany(section => section.Buttons.Select(button => button.ToModel(section.Name))).ToArray();
        var sections = DashboardSections.Select(section => new DesktopDashboardSection(section.Name.Trim(), section.Hidden)).ToArray();
        await _backend.SaveDashboardLayoutAsync(entries, sections);
        // The dirty flag is cleared only after the backend save succeeds.
        IsLayoutDirty = false;
    }

    private void RefreshMoveAvailability()
    {
        // Buttons can cross section boundaries, so a first button can still move up when an
        // earlier section exists. Example: with two sections, the first button of section 1 cannot
        // move up and the first button of section 2 can.
        for (var sectionIndex = 0; sectionIndex < DashboardSections.Count; sectionIndex++)
        {
            var section = DashboardSections[sectionIndex];
            section.CanMoveUp = sectionIndex > 0; section.CanMoveDown = sectionIndex < DashboardSections.Count - 1;
            for (var buttonIndex = 0; buttonIndex < section.Buttons.Count; buttonIndex++)
            {
                var button = section.Buttons[buttonIndex];
                button.CanMoveUp = buttonIndex > 0 || sectionIndex > 0;
                button.CanMoveDown = buttonIndex < section.Buttons.Count - 1 || sectionIndex < DashboardSections.Count - 1;
            }
        }
    }
    private void EditingStepsChanged(object? sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        // Diffs against the observed set instead of using the event args, because Clear raises a
        // Reset that carries no old items.
        foreach (var step in _observedEditingSteps.Except(EditingSteps).ToArray()) { step.PropertyChanged -= EditingStepChanged; _observedEditingSteps.Remove(step); }
        foreach (var step in EditingSteps.Except(_observedEditingSteps)) { step.PropertyChanged += EditingStepChanged; _observedEditingSteps.Add(step); }
        // The first step cannot move up and the last cannot move down.
        for (var index = 0; index < EditingSteps.Count; index++) { EditingSteps[index].CanMoveUp = index > 0; EditingSteps[index].CanMoveDown = index < EditingSteps.Count - 1; }
        NotifyWorkflowSaveState();
    }
    private void EditingStepChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        // Any edit inside a step can change whether it converts and whether it differs from the
        // baseline.
        NotifyWorkflowSaveState();
    }
    private void NotifyWorkflowSaveState()
    {
        // All three properties and the command's CanExecute are re-evaluated together so the hint
        // and the save button stay consistent.
        OnPropertyChanged(nameof(CanSaveWorkflow));
        OnPropertyChanged(nameof(WorkflowSaveHint));
        OnPropertyChanged(nameof(HasWorkflowSaveHint));
        SaveWorkflowCommand.NotifyCanExecuteChanged();
    }
    private void NotifyModifyButtonsState()
    {
        // Re-evaluates every command gated on CanModifyButtons.
        OnPropertyChanged(nameof(CanModifyButtons));
        DuplicateWorkflowCommand.NotifyCanExecuteChanged();
        DeleteWorkflowCommand.NotifyCanExecuteChanged();
        NewWorkflowCommand.NotifyCanExecuteChanged();
        AddSectionCommand.NotifyCanExecuteChanged();
        RemoveEmptySectionCommand.NotifyCanExecuteChanged();
    }
    private void ShowStatus(string message, bool isError = false)
    {
        // Any pending auto-clear is cancelled first, so an old timer cannot clear the new message.
        if (_disposed) return; _statusDismissal?.Cancel(); _statusDismissal?.Dispose(); _statusDismissal = null;
        // Errors stay until they are dismissed or replaced; other messages are cleared after
        // _statusDuration.
        StatusIsError = isError; StatusMessage = message; if (isError) return;
        var cancellation = new CancellationTokenSource(); _statusDismissal = cancellation; _ = DismissStatusLaterAsync(message, cancellation.Token);
    }
    public void ReportStartupError(string message) => ShowStatus(message, true);
    private async Task DismissStatusLaterAsync(string message, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_statusDuration, cancellationToken);
            // Clears only if this same message is still shown, which also covers a timer that was
            // not cancelled.
            if (!cancellationToken.IsCancellationRequested && StatusMessage == message) StatusMessage = string.Empty;
        }
        catch (TaskCanceledException) { }
    }
    /// <summary>
    /// Cancels the pending auto-clear and removes the message at once.
    /// </summary>
    [RelayCommand] private void DismissStatus() { _statusDismissal?.Cancel(); _statusDismissal?.Dispose(); _statusDismissal = null; StatusMessage = string.Empty; }

    /// <summary>
    /// Reads the hub status and, unlike the other two operations, fills HubEndpoint from the reply.
    /// </summary>
    private async Task LoadHubAsync() => await HubRequestAsync("hub.status", true);
    [RelayCommand] private async Task SaveHubAsync() => await HubRequestAsync("hub.configure", false);
    [RelayCommand] private async Task RefreshHubAsync() => await HubRequestAsync("hub.refresh", false);
    private async Task HubRequestAsync(string operation, bool loadEndpoint)
    {
        // Ignored without the hub feature or while another hub request runs.
        if (!HasHub || HubBusy) return;
        HubBusy = true;
        try
        {
            // Only hub.configure sends the typed endpoint as Source. The lifetime token cancels
            // the request on Dispose.
            var reply = await _backend.SetupAsync(new CartridgeRequest(1, operation, Source: operation == "hub.configure" ? HubEndpoint : null), _lifetime.Token);
            // The reply is dropped if the user left the hub page or the view model was disposed
            // meanwhile; the finally block still clears HubBusy.
            if (SettingsCategory != "hub" || _disposed) return;
            // The backend's message wins. Otherwise the text depends on Success.
            HubMessage = reply.Message ?? (reply.Success ? "Valget er gemt." : "Cartridge Hub kunne ikke kontaktes.");
            if (loadEndpoint && reply.Hub is { } status) HubEndpoint = status.Endpoint;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) when (exception is System.IO.IOException or InvalidOperationException or ArgumentException)
        {
            // The message is shown only while the hub page is still open.
            if (SettingsCategory == "hub") HubMessage = "Forbindelsen kunne ikke ændres. Kontrollér adressen og prøv igen.";
        }
        finally { HubBusy = false; }
    }

    public bool IsSettingsOverview => SettingsCategory == "overview";
    public bool IsSettingsDestination => SettingsCategory == "destination";
    public bool IsSettingsWindow => SettingsCategory == "window";
    public bool IsSettingsTelevision => SettingsCategory == "television";
    /// <summary>
    /// The TV-device and hub flags also require their feature, so the pages hide when the feature
    /// goes away.
    /// </summary>
    public bool IsSettingsTvDevice => HasHomeAssistant && SettingsCategory == "tv-device";
    public bool IsSettingsTvOpen => SettingsCategory == "tv-open";
    public bool IsSettingsTvClose => SettingsCategory == "tv-close";
    public bool IsSettingsProfiles => SettingsCategory == "profiles";
    public bool IsSettingsLibrary => SettingsCategory == "library";
    public bool IsSettingsSources => SettingsCategory == "sources";
    public bool IsSettingsSaves => SettingsCategory == "saves";
    public bool IsSettingsApp => SettingsCategory == "app";
    public bool IsSettingsHub => HasHub && SettingsCategory == "hub";
    public bool HasHub => ActiveFeatures.HasFlag(CartridgeFeatures.Hub);
    public bool IsSettingsSetup => SettingsCategory is "folders" or "setup";
    public string WindowSettingsTitle => HasSofa ? "Vindue og controller" : "Vindue og skærm";
    public string WindowSettingsDescription => HasSofa ? "Vindue, skærm og Windows-styring" : "Vinduestilstand og skærme";
    public string AppSettingsDescription => HasHomeAssistant ? "Tema, forbindelse og opdatering" : "Tema og opdatering";
    public string TvOpenDescription => HasHomeAssistant ? "Tænding og skærmtilstand" : "Skærmtilstand ved åbning";
    public string TvCloseDescription => HasHomeAssistant ? "Slukning og skærmtilstand" : "Skærmtilstand efter lukning";
    public string TvDestinationDescription => HasHomeAssistant ? "TV-strøm, TV-input og TV-skærmtilstand bruges først, når TV er valgt som destination. Du kan vælge et slukket TV under Placering." : "TV-skærmtilstand bruges, når TV er valgt som destination. Vælg en tilsluttet skærm under Placering.";
    /// <summary>
    /// Unknown categories, including "overview", fall back to the general heading.
    /// </summary>
    public string SettingsHeading => SettingsCategory switch { "destination" => "Hvor skal Cartridge åbne?", "window" => WindowSettingsTitle, "television" => "TV og skærm", "tv-device" => "TV-enhed og input", "tv-open" => "Når Cartridge åbnes på TV", "tv-close" => "Når Cartridge lukkes fra TV", "profiles" => "Profiler", "library" => "Spilbibliotek", "sources" => "Datakilder og kreditering", "saves" => "Gemte spil", "app" => "Selmenex's Kit", "hub" => "Cartridge Hub", "folders" => "Mine mapper", "setup" => "Opsætning", _ => "Indstillinger" };
    public string SettingsDescription => SettingsCategory switch { "destination" => "Vælg skærm til næste åbning. Et åbent Cartridge-vindue bliver på sin nuværende skærm.", "window" => HasSofa ? "Vælg vinduestilstand og hvordan controlleren overtager Windows." : "Vælg vinduestilstand og skærmopsætning.", "television" => "TV-handlinger bruges kun, når Cartridge åbnes på TV'et.", "tv-device" => "Vælg det TV og input, der skal bruges ved åbning på TV-skærmen.", "tv-open" => HasHomeAssistant ? "Vælg, om TV'et skal tændes, og hvordan skærmene skal vises." : "Vælg, hvordan skærmene skal vises.", "tv-close" => HasHomeAssistant ? "Vælg, om TV'et skal slukkes, og hvordan skærmene efterlades." : "Vælg, hvordan skærmene efterlades.", "profiles" => "Vælg og omdøb profiler uden PIN.", "library" => "Tilføj lokale spil i Cartridge og opdater spiloplysninger.", "sources" => "Udbydere af spiloplysninger og billeder.", "saves" => "Aktuelle fremskridt og navngivne gennemspilninger.", "app" => AppSettingsDescription + ".", "hub" => "Fælles spiloplysninger og billeder, med en lokal kopi til hurtig adgang.", "folders" => "Placeringer til spilfiler, installerede spil og spillerdata.", "setup" => "Se dine gemte valg og tilpas Cartridges funktioner.", _ => "Vælg et område for at ændre få indstillinger ad gangen." };
    /// <summary>
    /// Only a fixed set of categories is accepted. "tv-device" needs HasHomeAssistant and "hub"
    /// needs HasHub. "overview", "folders", "setup" and any other value are ignored here.
    /// </summary>
    [RelayCommand] private void ShowSettingsCategory(string category) { if (category == "tv-device" && !HasHomeAssistant) return; if (category == "hub" && HasHub) { SettingsCategory = category; return; } if (category is "destination" or "window" or "television" or "tv-device" or "tv-open" or "library" or "sources" or "tv-close" or "profiles" or "saves" or "app") SettingsCategory = category; }
    partial void OnSettingsCategoryChanged(string value)
    {
        // Entering the hub page with the feature on starts LoadHubAsync, which fills the endpoint
        // and the message.
        OnPropertyChanged(nameof(IsSettingsOverview)); OnPropertyChanged(nameof(IsSettingsDestination)); OnPropertyChanged(nameof(IsSettingsWindow)); OnPropertyChanged(nameof(IsSettingsTelevision)); OnPropertyChanged(nameof(IsSettingsTvDevice)); OnPropertyChanged(nameof(IsSettingsTvOpen)); OnPropertyChanged(nameof(IsSettingsTvClose)); OnPropertyChanged(nameof(IsSettingsProfiles)); OnPropertyChanged(nameof(IsSettingsLibrary)); OnPropertyChanged(nameof(IsSettingsSources)); OnPropertyChanged(nameof(IsSettingsSaves)); OnPropertyChanged(nameof(IsSettingsApp)); OnPropertyChanged(nameof(IsSettingsHub)); if (value == "hub" && HasHub) _ = LoadHubAsync(); OnPropertyChanged(nameof(IsSettingsSetup));
        OnPropertyChanged(nameof(SettingsHeading));
        OnPropertyChanged(nameof(SettingsDescription));
    }
    /// <summary>
    /// Back navigation goes one level up: the three TV subpages return to "television", "sources"
    /// returns to "library", and everything else returns to the overview.
    /// </summary>
    [RelayCommand] private void ShowSettingsOverview() => SettingsCategory = SettingsCategory is "tv-device" or "tv-open" or "tv-close" ? "television" : SettingsCategory == "sources" ? "library" : "overview";
    public bool IsThemeSystem => Theme == "System";
    public bool IsThemeLight => Theme == "Lyst";
    public bool IsThemeDark => Theme == "Mørkt";
    /// <summary>
    /// Any value other than the three theme names is ignored.
    /// </summary>
    [RelayCommand] private void ChooseTheme(string theme) { if (theme is "System" or "Lyst" or "Mørkt") Theme = theme; }
}
