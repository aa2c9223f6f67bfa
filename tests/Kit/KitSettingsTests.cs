/*
 * Drives the Settings page through MainWindowViewModel commands, then reads back what was stored
 * through the settings loaders, the profile store or JSON files under the host root. Each test
 * also checks one refused input. These are an unknown display mode, a blank profile name, a backup
 * folder inside the host data, and an unreachable hub address.
 */
using System.Text.Json;
using LorroVel;
using QualeZo.Desktop;

namespace Kit.Tests.Kit;

/// <summary>The Settings page: Cartridge settings, profiles, library and backup folders, theme, hub.</summary>
[Collection(KitHostCollection.Name)]
public sealed class KitSettingsTests
{
    /// <summary>
    /// Picks the one choice with this value. Single throws if none or several match, so a missing
    /// option fails the test at once.
    /// </summary>
    private static DesktopCartridgeSettingChoice Choice(IEnumerable<DesktopCartridgeSettingChoice> choices, string? value) =>
        choices.Single(choice => choice.Value == value);

    [Fact]
    public async Task Display_window_open_close_and_television_choices_are_saved_and_other_modes_are_refused()
    {
        // The remembered TV and the catalogue supply the display, television and source choices.
        await using var kit = await KitWindow.StartHostAsync(["home-assistant"], prepare: KitButtonsTests.RememberTelevision);
        await KitButtonsTests.PublishDevicesAsync(kit);
        await KitWindow.WithViewModel(kit, async model =>
        {
            model.NavigateCommand.Execute("settings");
            // Each choice goes through the same command, whichever list it came from.
            model.ChooseCartridgeSettingCommand.Execute(Choice(model.CartridgeDisplays, "tv1"));
            model.ChooseCartridgeSettingCommand.Execute(Choice(model.CartridgeWindowModes, "borderless"));
            // The guided defaults name a TV of their own, so the household's TV is chosen first.
            model.ChooseCartridgeSettingCommand.Execute(Choice(model.CartridgeTelevisions, "media_player.stue"));
            model.ChooseCartridgeSettingCommand.Execute(Choice(model.CartridgeSources, "HDMI 1"));
            model.ChooseCartridgeSettingCommand.Execute(Choice(model.CartridgeOpenModes, "duplicate"));
            model.ChooseCartridgeSettingCommand.Execute(Choice(model.CartridgeOpenWithoutPcModes, "keep"));
            model.ChooseCartridgeSettingCommand.Execute(Choice(model.CartridgeCloseModes, "extend"));
            // The toggle leaves the turn-on setting off, so its label reads "Fra".
            model.ToggleCartridgeTvOnCommand.Execute(null);
            Assert.False(model.StatusIsError, model.StatusMessage);
            Assert.Equal("Tænd TV ved åbning på TV'et · Fra", model.CartridgeTurnOnLabel);
            // The display tv1 is presented as Stue-TV, the chosen television, and the destination
            // counts as the TV.
            Assert.Equal(("Stue-TV", "Stue-TV", "HDMI 1", true), (model.CartridgeSelectedDisplay, model.CartridgeSelectedTelevision,
                model.CartridgeSelectedSource, model.CartridgeDestinationIsTelevision));
            // Desktop control belongs to Sofa, which is not chosen; a mode outside the three is refused.
            model.ChooseCartridgeSettingCommand.Execute(Choice(model.CartridgeDesktopModes, "internal"));
            // "television" is not an accepted mode, so the command sets an error status instead of
            // changing anything.
            model.ApplyCartridgeDisplayModeCommand.Execute("television");
            Assert.True(model.StatusIsError);
            Assert.Contains("Ukendt skærmtilstand", model.StatusMessage);
            // The lambda has no other await, and this line keeps it an async Func returning Task.
            await Task.CompletedTask;
        });
        // After the window closes, the static loaders read back what the commands saved.
        Assert.Equal(("tv1", "borderless"), (CartridgePresentationSettings.LoadDisplay(), CartridgePresentationSettings.LoadWindowMode()));
        var stored = CartridgeLifecycleSettings.Load();
        Assert.Equal(new CartridgeLifecycleSettings("duplicate", "extend", false, true, "media_player.stue", "keep", "HDMI 1", "keep"), stored);
    }

    [Fact]
    public async Task Profiles_are_created_renamed_and_selected()
    {
        await using var kit = await KitWindow.StartHostAsync();
        await KitWindow.WithViewModel(kit, async model =>
        {
            model.NavigateCommand.Execute("settings");
            // Creating a profile makes its name the current profile name.
            model.NewCartridgeProfileName = "Gæst";
            model.CreateCartridgeProfileCommand.Execute(null);
            Assert.Equal("Gæst", model.CartridgeProfileName);
            model.CartridgeProfileName = "Gæster";
            // A refresh leaves a name being typed alone, so the rename still has the new text.
            await model.RefreshAsync();
            Assert.Equal("Gæster", model.CartridgeProfileName);
            model.RenameCartridgeProfileCommand.Execute(null);
            model.SelectCartridgeProfileCommand.Execute(model.CartridgeProfiles.Single(profile => profile.Name == "Gæster"));
            Assert.False(model.StatusIsError, model.StatusMessage);
            // Selecting the renamed profile makes it active, as the label shows.
            Assert.Equal("Aktiv profil: Gæster", model.CartridgeSaveProfile);
            // A blank name is refused with an error status.
            model.NewCartridgeProfileName = " ";
            model.CreateCartridgeProfileCommand.Execute(null);
            Assert.True(model.StatusIsError);
        });
        // Two profiles exist in all, one of them Gæster, so the rename changed the created profile
        // instead of adding one.
        var profiles = new CartridgeProfileStore(Path.Combine(kit.Root, "profiles.sqlite")).All();
        var guest = Assert.Single(profiles, profile => profile.Name == "Gæster");
        Assert.Equal(2, profiles.Count);
        // The active-profile file holds the guest's id as a JSON string.
        Assert.Equal(guest.Id, JsonSerializer.Deserialize<string>(File.ReadAllText(CartridgePaths.ActiveProfile)));
    }

    [Fact]
    public async Task Library_refresh_archive_folder_and_backup_folder_reach_the_host_and_a_backup_inside_the_data_is_refused()
    {
        await using var kit = await KitWindow.StartHostAsync();
        // One backup folder lies outside the host data, and the archive folder lies inside it.
        var outside = Directory.CreateTempSubdirectory("kit-backup-").FullName;
        var archives = Directory.CreateDirectory(Path.Combine(kit.Root, "zips")).FullName;
        try
        {
            await KitWindow.WithViewModel(kit, async model =>
            {
                model.NavigateCommand.Execute("settings");
                await model.RefreshCartridgeLibraryCommand.ExecuteAsync(null);
                Assert.False(model.StatusIsError, model.StatusMessage);
                model.CartridgeArchiveFolder = archives;
                await model.SaveArchiveLibraryCommand.ExecuteAsync(null);
                // The archive folder is empty, so the library reports 0 games.
                Assert.StartsWith("0 spil i ZIP-biblioteket.", model.StatusMessage);

                // A backup folder inside the host root is refused, and the typed path stays in the
                // field.
                model.CartridgeBackupFolder = Path.Combine(kit.Root, "backup");
                model.SaveBackupFolderCommand.Execute(null);
                Assert.True(model.StatusIsError);
                Assert.Contains("separat backupmappe", model.StatusMessage);
                Assert.Equal(Path.Combine(kit.Root, "backup"), model.CartridgeBackupFolder);
                model.CartridgeBackupFolder = outside;
                // The periodic refresh leaves a folder being typed alone.
                await model.RefreshAsync();
                Assert.Equal(outside, model.CartridgeBackupFolder);
                model.SaveBackupFolderCommand.Execute(null);
                // After a save to the outside folder, the status refresh shows no error and a
                // non-empty backup status.
                model.RefreshSaveBackupStatusCommand.Execute(null);
                Assert.False(model.StatusIsError, model.StatusMessage);
                Assert.Equal(outside, model.CartridgeBackupFolder);
                Assert.NotEmpty(model.CartridgeBackupStatus);
            });
            // The archive setting and the backup destination are read back from the host's own
            // files.
            Assert.Equal(archives, JsonDocument.Parse(File.ReadAllText(Path.Combine(kit.Root, "archive-library.json"))).RootElement.GetProperty("SourceFolder").GetString());
            Assert.Equal(outside, new SaveBackupSettingsStore(kit.Root).Load().Destination);
        }
        finally { Directory.Delete(outside, true); }
    }

    [Fact]
    public async Task Theme_and_hub_endpoint_are_chosen_and_an_address_outside_the_rules_is_refused()
    {
        await using var kit = await KitWindow.StartHostAsync(["sharing"]);
        await KitWindow.WithViewModel(kit, async model =>
        {
            // "Blå" is not taken as a theme, so the theme stays "Mørkt" and dark.
            model.ChooseThemeCommand.Execute("Mørkt");
            model.ChooseThemeCommand.Execute("Blå");
            Assert.Equal(("Mørkt", true), (model.Theme, model.IsThemeDark));

            model.NavigateCommand.Execute("settings");
            model.ShowSettingsCategoryCommand.Execute("hub");
            Assert.True(model.IsSettingsHub);
            // Waits for the first hub status before the endpoint is changed.
            await KitWindow.Until(() => !model.HubBusy && model.HubMessage.Length > 0, "the hub status");
            // A loopback endpoint is accepted, and the catalogue is then fetched in the
            // background.
            model.HubEndpoint = "http://127.0.0.1:9/";
            await model.SaveHubCommand.ExecuteAsync(null);
            Assert.Equal("Henter Appforges katalog i baggrunden.", model.HubMessage);
            // KitWindow's proxy sends any non-loopback request to a closed loopback port, so this
            // hub cannot be contacted.
            model.HubEndpoint = "http://example.com/";
            await model.SaveHubCommand.ExecuteAsync(null);
            Assert.Equal("Cartridge Hub kunne ikke kontaktes.", model.HubMessage);
        });
        // The host still holds the loopback endpoint, because the unreachable one was not stored.
        var status = await KitWindow.SendAsync(new CartridgeRequest(1, "hub.status"));
        Assert.Equal("http://127.0.0.1:9/", status.Hub!.Endpoint);
    }
}
