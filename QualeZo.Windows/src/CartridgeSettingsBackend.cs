/*
 * Backs a desktop settings screen for the cartridge front end. Load gathers several things into
 * one DesktopCartridgeSettings: persisted lifecycle and presentation settings, display and Home
 * Assistant television choices, profiles, and archive and backup state. Save routes a single
 * key/value pair to the store that owns it, after checking it against the current displays and
 * media targets. Profile switching, library refresh and archive scans are sent to the coordinator
 * as requests, and window-mode or profile changes reopen a running cartridge through the launcher.
 * Every television setting is masked or rejected when no Home Assistant environment is present.
 */
using System.Diagnostics;
using QualeZo.Contracts;
using QualeZo.Desktop;

namespace QualeZo.Windows;

/// <summary>
/// A null dataRoot makes the profile database and archive library fall back to the default data
/// root, and a null setupBackend turns SetupAsync into a fixed failure reply.
/// </summary>
public sealed class CartridgeSettingsBackend(
    LorroVel.ICartridgeDisplayCatalog displays,
    IHomeAssistantEnvironment environment,
    LorroVel.GameCatalog games,
    CartridgeCoordinator coordinator,
    PublicGameMetadataClient metadata,
    ICartridgeLauncher launcher,
    CartridgeBackupService backups,
    string? dataRoot = null,
    CartridgeSetupBackend? setupBackend = null
) {
    readonly LorroVel.ICartridgeDisplayCatalog displays = displays;
    readonly IHomeAssistantEnvironment? environment = environment;
    readonly LorroVel.GameCatalog games = games;
    readonly CartridgeCoordinator coordinator = coordinator;
    readonly PublicGameMetadataClient metadata = metadata;
    readonly ICartridgeLauncher launcher = launcher;
    readonly CartridgeBackupService backups = backups;
    readonly string? dataRoot = dataRoot;
    readonly CartridgeSetupBackend? setupBackend = setupBackend;
    /// <summary>
    /// Each backend instance opens its own profile store in profiles.sqlite under the chosen data
    /// root.
    /// </summary>
    readonly LorroVel.CartridgeProfileStore _profiles = new(
        Path.Combine(dataRoot ?? LorroVel.CartridgePaths.DataRoot, "profiles.sqlite"));

    /// <summary>
    /// Without a setup backend this returns an unsuccessful reply with code setup_unavailable
    /// instead of throwing, so callers always get a reply to inspect.
    /// </summary>
    public Task<LorroVel.CartridgeReply> SetupAsync(
        LorroVel.CartridgeRequest request,
        CancellationToken ct) =>
        setupBackend?.HandleAsync(request, ct) ?? Task.FromResult(new LorroVel.CartridgeReply(
            false,
            "setup_unavailable"));

    public DesktopCartridgeSettings Load() {
        var lifecycle = LorroVel.CartridgeLifecycleSettings.Load();
        var preferredDisplayId = LorroVel.CartridgePresentationSettings.LoadDisplay();
        var homeAssistantEnvironment =
            environment?.Snapshot() ?? HomeAssistantEnvironmentDefaults.NotSelected;
        // A disconnected monitor stays in the list only if it is the saved preference, and its
        // label gets a not-connected suffix after the resolution, for example 1920×1080 followed
        // by that suffix.
        var availableDisplays = SelectableDisplays(displays.List(), preferredDisplayId)
            .Select(display => new DesktopCartridgeDisplay(
                display.Id,
                CartridgeDisplayNames.For(
                    display.Name,
                    display.IsTelevision,
                    homeAssistantEnvironment,
                    lifecycle.TelevisionEntityId),
                $"{display.Width}×{display.Height}"
                    + (display.IsConnected ? "" : " · ikke tilsluttet"),
                display.IsConnected,
                display.IsTelevision,
                display.IsPrimary))
            .ToArray();
        // Television and profile choices are materialised into arrays here, so the returned
        // settings do not re-query the environment or the profile store.
        var availableTelevisions = homeAssistantEnvironment.MediaTargets
            .Select(target => new DesktopCartridgeTelevision(
                target.EntityId, target.Name, target.Sources)).ToArray();
        var availableProfiles = _profiles.All()
            .Select(profile => new DesktopCartridgeProfile(profile.Id, profile.Name))
            .ToArray();
        // With no Home Assistant environment, both television switches are reported as off and the
        // entity and source as null, whatever the lifecycle file holds.
        return new DesktopCartridgeSettings(
            preferredDisplayId,
            LorroVel.CartridgePresentationSettings.LoadWindowMode(),
            lifecycle.OnOpenDisplay,
            lifecycle.OnCloseDisplay,
            lifecycle.OnDesktopControlDisplay,
            environment is not null && lifecycle.TurnOnTelevision,
            environment is not null && lifecycle.TurnOffTelevision,
            environment is null ? null : lifecycle.TelevisionEntityId,
            environment is null ? null : lifecycle.TelevisionSource,
            availableDisplays,
            availableTelevisions,
            availableProfiles,
            LoadActiveProfileId(availableProfiles),
            metadata.IsConfigured,
            new LorroVel.ArchiveLibrary(
                dataRoot ?? LorroVel.CartridgePaths.DataRoot,
                games).Settings().SourceFolder,
            backups.Status().Destination,
            backups.Status().Message,
            lifecycle.OnOpenWithoutPcDisplay);
    }

    /// <summary>
    /// A display is kept if it is connected, is a television, or matches the selected id, so a
    /// saved choice never vanishes from the list just because it is unplugged.
    /// </summary>
    internal static IReadOnlyList<LorroVel.DisplayChoice> SelectableDisplays(
        IReadOnlyList<LorroVel.DisplayChoice> available,
        string? selectedDisplayId) => available.Where(display =>
            display.IsConnected || display.IsTelevision || display.Id == selectedDisplayId)
        .ToArray();

    /// <summary>
    /// Keys are matched in order: backup and archive folders go to their own services, install keys
    /// are refused outright, and only the remaining keys reach the lifecycle settings.
    /// </summary>
    public void Save(string key, string value) {
        if (key == "backupFolder") {
            backups.Configure(value);
            return;
        }
        if (key == "archiveFolder") {
            new LorroVel.ArchiveLibrary(
                dataRoot ?? LorroVel.CartridgePaths.DataRoot,
                games).Configure(value);
            return;
        }
        if (key is "installRoot" or "installLanguage" or "installOptionalContent") {
            throw new NotSupportedException(
                "Cartridge henter spilfiler, men installerer, opdaterer og afinstallerer ikke spil. "
                + "Åbn mappen, installér selv, og registrér spillets startfil i biblioteket.");
        }
        // This runs before the lifecycle switch, so television keys fail with a Home Assistant
        // message rather than reaching validation against a missing environment.
        if (environment is null
            && key is "turnOnTelevision" or "turnOffTelevision" or "television" or "televisionSource")
            throw new NotSupportedException("Home Assistant er ikke tilvalgt.");
        if (key == "display") {
            // A null value skips the existence check and clears the preferred display.
            if (value is not null && !displays.List().Any(display => display.Id == value))
                throw new ArgumentException("Skærmen findes ikke længere.");
            LorroVel.CartridgePresentationSettings.SaveDisplay(value);
            return;
        }
        if (key == "windowMode") {
            // A null mode is stored as an empty string, and a running cartridge is reopened so the
            // new mode takes effect.
            LorroVel.CartridgePresentationSettings.SaveWindowMode(value ?? "");
            RefreshRunningCartridge();
            return;
        }
        var current = LorroVel.CartridgeLifecycleSettings.Load();
        // Choosing a different television drops the stored source, because inputs belong to one
        // entity. With media_player.a on HDMI 1, saving media_player.b sets the source to null,
        // while saving media_player.a again keeps HDMI 1.
        var updated = key switch {
            "onOpenDisplay" => current with { OnOpenDisplay = value ?? "" },
            "onOpenWithoutPcDisplay" => current with { OnOpenWithoutPcDisplay = value ?? "" },
            "onCloseDisplay" => current with { OnCloseDisplay = value ?? "" },
            "onDesktopControlDisplay" => current with { OnDesktopControlDisplay = value ?? "" },
            "turnOnTelevision" => current with { TurnOnTelevision = ParseBoolean(value) },
            "turnOffTelevision" => current with { TurnOffTelevision = ParseBoolean(value) },
            "television" => current with {
                TelevisionEntityId = value,
                TelevisionSource = value == current.TelevisionEntityId
                    ? current.TelevisionSource
                    : null
            },
            "televisionSource" => current with { TelevisionSource = value },
            _ => throw new ArgumentException("Ukendt indstilling."),
        };
        // The updated settings are checked against a fresh snapshot, so a television removed since
        // Load is rejected before anything is written.
        if (environment is not null) {
            if (updated.TelevisionEntityId is { } selectedTelevision
                && !environment.Snapshot().MediaTargets.Any(item =>
                    item.EntityId == selectedTelevision))
                throw new ArgumentException("TV'et findes ikke længere.");
        }
        // A non-empty source must be listed under the selected entity, compared ordinally, so HDMI
        // 1 and hdmi 1 differ.
        if (environment is not null
            && updated.TelevisionSource is { Length: > 0 } selectedSource
            && !environment.Snapshot().MediaTargets.Any(item =>
                item.EntityId == updated.TelevisionEntityId
                && item.Sources.Contains(selectedSource, StringComparer.Ordinal)))
            throw new ArgumentException("TV-inputtet findes ikke længere.");
        // The file is written only after all validation passes, so a rejected value leaves the
        // previous settings intact.
        updated.Save();
    }

    public void ApplyDisplayMode(string mode) {
        // Only these three modes reach CartridgeDisplayMode.Apply; anything else throws first.
        if (mode is not ("extend" or "duplicate" or "internal"))
            throw new ArgumentException("Ukendt skærmtilstand.");
        LorroVel.CartridgeDisplayMode.Apply(mode);
    }

    public string CreateProfile(string name) => _profiles.Create(name).Id;

    public void RenameProfile(string id, string name) => _profiles.Rename(id, name);

    public void SelectProfile(string id) {
        // This blocks on the coordinator call, with the async work started on the thread pool
        // through Task.Run, so the method stays synchronous for its caller.
        var result = Task.Run(() => coordinator.HandleAsync(new LorroVel.CartridgeRequest(
            1,
            "profile.select",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            1,
            ProfileId: id), CancellationToken.None)).GetAwaiter().GetResult();
        // A running game gets a dedicated message; other failures surface the coordinator's
        // message or a generic one, and the cartridge is refreshed only on success.
        if (!result.Success)
            throw new InvalidOperationException(result.Code == "profile_game_running"
                ? "Et spil er åbent. Skift profil i Cartridge for at lukke spillet, eller luk det selv først."
                : result.Message ?? "Profilen kunne ikke skiftes.");
        RefreshRunningCartridge();
    }

    public async Task<string> RefreshLibraryAsync(CancellationToken ct) {
        var reply = await coordinator.HandleAsync(new LorroVel.CartridgeRequest(
            1,
            "catalog.refresh",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            1), ct);
        // A failed refresh throws with the reply message, or the reply code if there is none; a
        // success without a message returns a default text.
        if (!reply.Success)
            throw new InvalidOperationException(reply.Message ?? reply.Code);
        return reply.Message ?? "Spiloplysninger er opdateret.";
    }

    public async Task<string> ScanArchivesAsync(CancellationToken ct) {
        var reply = await coordinator.HandleAsync(new LorroVel.CartridgeRequest(
            1,
            "archive.scan",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            1), ct);
        if (!reply.Success)
            throw new InvalidOperationException(reply.Message ?? reply.Code);
        return reply.Message ?? "Arkivindekset er opdateret.";
    }

    public void OpenSoundSettings() => Process.Start(new ProcessStartInfo(
        "ms-settings:sound") { UseShellExecute = true });

    /// <summary>
    /// A null argument is passed to Open only when the cartridge process is already running, so
    /// settings changes never start it.
    /// </summary>
    void RefreshRunningCartridge() {
        if (CartridgeProcess.IsRunning())
            launcher.Open(null);
    }

    /// <summary>
    /// Matching is exact and case-sensitive: True, 1 or null all throw.
    /// </summary>
    static bool ParseBoolean(string value) => value switch {
        "true" => true,
        "false" => false,
        _ => throw new ArgumentException("Ugyldigt til/fra-valg."),
    };

    static string LoadActiveProfileId(IReadOnlyList<DesktopCartridgeProfile> profiles) {
        try {
            // An unreadable, missing or malformed active-profile file, or an id no longer among
            // the profiles, falls through to the first listed profile.
            if (System.Text.Json.JsonSerializer.Deserialize<string>(
                    File.ReadAllText(LorroVel.CartridgePaths.ActiveProfile)) is { } id
                && profiles.Any(profile => profile.Id == id))
                return id;
        } catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) {
        }
        // With no profiles at all the fixed id "selmenex" is returned, so the settings never carry
        // a null active profile.
        return profiles.FirstOrDefault()?.Id ?? "selmenex";
    }
}
