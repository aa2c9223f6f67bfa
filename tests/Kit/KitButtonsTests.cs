/*
 * Exercises the Buttons and Devices pages through MainWindowViewModel commands against a host from
 * KitWindow.StartHostAsync, then checks what the host stored and published. Two helpers, also used
 * by the other Kit tests, prepare the host. RememberTelevision writes a known-display file into
 * the host root before start. PublishDevicesAsync stores a Home Assistant catalogue with one wake
 * target and one media player. Assertions placed after WithViewModel read dashboard.json,
 * applications.json or a fresh ApplicationProfileStore. They therefore check what reached disk,
 * not the view model's state.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QualeZo.Contracts;
using QualeZo.Desktop;
using QualeZo.Windows;

namespace Kit.Tests.Kit;

/// <summary>The Buttons and Devices pages: dashboard layout, workflows, devices and apps, history.</summary>
[Collection(KitHostCollection.Name)]
public sealed class KitButtonsTests
{
    /// <summary>A TV remembered by the host (switched off now), a PC to wake and a TV to control.</summary>
    internal static void RememberTelevision(string root) =>
        File.WriteAllText(Path.Combine(root, "known-displays.json"),
            """[{"Id":"tv1","Name":"LG TV","Width":3840,"Height":2160,"IsTelevision":true}]""");

    /// <summary>
    /// The sources are given as Netflix, HDMI 2, HDMI 1. The workflow test expects the editor to
    /// list them sorted.
    /// </summary>
    internal static Task PublishDevicesAsync(KitHost kit) =>
        kit.Services.GetRequiredService<HomeAssistantEnvironmentStore>().UpdateAsync(new HomeAssistantEnvironmentCatalog(4, "r1",
            DateTimeOffset.UtcNow, [new HomeAssistantWakeTarget("pc", "Wake on LAN Kontor", "button.kontor_wol", "button")],
            [new HomeAssistantMediaTarget("tv", "Stue-TV", "media_player.stue", ["Netflix", "HDMI 2", "HDMI 1"])]));

    /// <summary>
    /// Parses a file under the host root. A missing file or invalid JSON throws.
    /// </summary>
    private static JsonElement Stored(KitHost kit, string file) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(kit.Root, file))).RootElement;

    [Fact]
    public async Task Dashboard_layout_is_saved_and_published_and_a_duplicate_heading_is_refused()
    {
        await using var kit = await KitWindow.StartHostAsync();
        await KitWindow.WithViewModel(kit, async model =>
        {
            // A fresh host has one section, later found by the name Genveje, which holds one
            // button for the cartridge.
            var shortcuts = Assert.Single(model.DashboardSections);
            var cartridge = Assert.Single(shortcuts.Buttons);
            // The new section Stue is appended and then moved to the top, so Genveje becomes
            // second.
            model.AddSectionCommand.Execute(null);
            var living = model.DashboardSections[1];
            living.Name = "Stue";
            model.MoveSectionUpCommand.Execute(living);
            // The first button of the second section moves to the end of the first.
            model.MoveDashboardButtonUpCommand.Execute(cartridge);
            // The button gets full width and a TV icon. Genveje, now empty, is hidden.
            cartridge.SelectedWidth = cartridge.WidthOptions.Single(option => option.Id == "full");
            cartridge.SelectedIcon = cartridge.IconOptions.Single(option => option.Id == "mdi:television");
            shortcuts.Hidden = true;
            await model.SaveDashboardLayoutCommand.ExecuteAsync(null);
            // The status message is passed as the assertion text, so a failure shows why the save
            // was refused.
            Assert.False(model.StatusIsError, model.StatusMessage);
            // The empty Genveje section is removed, and the layout is saved with Stue alone.
            model.RemoveEmptySectionCommand.Execute(model.DashboardSections.Single(section => section.Name == "Genveje"));
            await model.SaveDashboardLayoutCommand.ExecuteAsync(null);

            model.AddSectionCommand.Execute(null);
            // " stue " counts as the same name as Stue, so the save is refused with an "eget navn"
            // message. The layout stays dirty, and the file keeps only Stue.
            model.DashboardSections[^1].Name = " stue ";
            await model.SaveDashboardLayoutCommand.ExecuteAsync(null);
            Assert.True(model.StatusIsError);
            Assert.Contains("eget navn", model.StatusMessage);
            Assert.True(model.IsLayoutDirty);
        });
        var stored = Stored(kit, "dashboard.json");
        Assert.Equal(["Stue"], stored.GetProperty("Sections").EnumerateArray().Select(section => section.GetProperty("Name").GetString()));
        // The publication holds one entry, the cartridge button, now in group Stue with full
        // width, the TV icon, and not hidden.
        var published = Assert.Single(kit.Services.GetRequiredService<IDashboardPublication>().PublishedLayout());
        Assert.Equal(("steam_machine_application_cartridge", "Stue", "full", "mdi:television", false),
            (published.Id, published.Group, published.Width, published.Icon, published.Hidden));
    }

    [Fact]
    public async Task Workflows_are_created_edited_duplicated_and_deleted_and_an_empty_name_is_refused()
    {
        // The published catalogue and the remembered TV give the steps targets and a display.
        await using var kit = await KitWindow.StartHostAsync(["home-assistant"], prepare: RememberTelevision);
        await PublishDevicesAsync(kit);
        await KitWindow.WithViewModel(kit, async model =>
        {
            var section = Assert.Single(model.DashboardSections);
            model.NewWorkflowCommand.Execute(section);
            // A new workflow starts with one step, set to power_on for the wake target.
            var wake = Assert.Single(model.EditingSteps);
            Assert.Equal(("button.kontor_wol", "power_on"), (wake.SelectedTarget!.Id, wake.SelectedAction!.Id));
            // A name of only spaces disables saving and shows a hint instead.
            model.EditingName = " ";
            Assert.False(model.SaveWorkflowCommand.CanExecute(null));
            Assert.Equal("Skriv et navn til knappen.", model.WorkflowSaveHint);

            model.EditingName = "Film";
            model.AddDeviceStepCommand.Execute(null);
            var television = model.EditingSteps[1];
            television.SelectedTarget = television.TargetOptions.Single(target => target.Name == "Stue-TV");
            // The input list starts with an empty id, followed by the catalogue's sources in
            // sorted order.
            Assert.Equal(["", "HDMI 1", "HDMI 2", "Netflix"], television.InputOptions.Select(input => input.Id));
            television.SelectedInput = television.InputOptions.Single(input => input.Id == "HDMI 1");
            model.AddApplicationStepCommand.Execute(null);
            var open = model.EditingSteps[2];
            // Choosing the Cartridge target selects the remembered display tv1 on its own.
            open.SelectedTarget = open.TargetOptions.Single(target => target.Kind == DesktopTargetKind.Cartridge);
            Assert.Equal("tv1", open.SelectedDisplay!.Id);
            // Steps start as [wake, tv, open]. Moving open up gives [wake, open, tv]. Moving wake
            // down gives [open, wake, tv]. Removing wake leaves [open, tv].
            model.MoveStepUpCommand.Execute(open);
            model.MoveStepDownCommand.Execute(wake);
            model.RemoveStepCommand.Execute(wake);
            await model.SaveWorkflowCommand.ExecuteAsync(null);
            Assert.False(model.StatusIsError, model.StatusMessage);

            var button = section.Buttons.Single(item => item.Name == "Film");
            // Editing loads the saved workflow back with its two steps.
            await model.EditWorkflowCommand.ExecuteAsync(button.WorkflowId);
            Assert.Equal(2, model.EditingSteps.Count);
            model.EditingName = "Filmaften";
            await model.SaveWorkflowCommand.ExecuteAsync(null);
            // The duplicate takes the name with " – kopi" appended.
            await model.DuplicateWorkflowCommand.ExecuteAsync(model.DashboardSections[0].Buttons.Single(item => item.Name == "Filmaften"));
            Assert.Equal(["Filmaften", "Filmaften – kopi"], model.Workflows.Select(workflow => workflow.Name));
            await model.DeleteWorkflowCommand.ExecuteAsync(model.DashboardSections[0].Buttons.Single(item => item.Name == "Filmaften – kopi"));
            Assert.False(model.StatusIsError, model.StatusMessage);
            // The description joins the steps with an arrow and gives the TV step's source after a
            // dot.
            Assert.Equal("Åbn Cartridge på Stue-TV → Tænd Stue-TV · HDMI 1", Assert.Single(model.Workflows).Description);
        });
        // A fresh store reads back what the host wrote to applications.json.
        var workflow = Assert.Single(new ApplicationProfileStore(kit.Services.GetRequiredService<IConfiguration>()).List());
        // Only the Cartridge step keeps the display id, and only the TV step keeps the source.
        Assert.Equal("Filmaften", workflow.Name);
        Assert.Equal([(ApplicationTargetType.Cartridge, ApplicationTargetAction.Open, "tv1", null), (ApplicationTargetType.MediaPlayer, ApplicationTargetAction.PowerOn, null, "HDMI 1")],
            workflow.Actions.Select(action => (action.TargetType, action.Action, action.LocalDisplayId, action.Source)));
        var id = workflow.Id;
        // The workflow's dashboard entry id is the prefix followed by the workflow id.
        Assert.Contains(kit.Services.GetRequiredService<IDashboardPublication>().PublishedLayout(), entry => entry.Id == "steam_machine_application_" + id);
        // After the copy was deleted, two buttons remain in dashboard.json.
        Assert.Equal(2, Stored(kit, "dashboard.json").GetProperty("Buttons").GetArrayLength());
    }

    [Fact]
    public async Task Devices_apps_and_history_come_from_home_assistant_and_the_command_journal()
    {
        await using var kit = await KitWindow.StartHostAsync(["home-assistant"]);
        await PublishDevicesAsync(kit);
        var journal = kit.Services.GetRequiredService<CommandJournal>();
        // Two journal entries are claimed and completed, one succeeded and one failed, each with
        // its detail code.
        var (slept, failed) = (Guid.NewGuid(), Guid.NewGuid());
        await journal.ClaimAsync(slept, "sleep", DateTimeOffset.UtcNow, default);
        await journal.CompleteAsync(slept, "succeeded", "s3_requested", DateTimeOffset.UtcNow, default);
        await journal.ClaimAsync(failed, "start_continue", DateTimeOffset.UtcNow, default);
        await journal.CompleteAsync(failed, "failed", "display_not_found", DateTimeOffset.UtcNow, default);
        await KitWindow.WithViewModel(kit, async model =>
        {
            // Devices come from the catalogue. The wake target appears as Kontor.
            Assert.Equal([("Kontor", DesktopTargetKind.Computer), ("Stue-TV", DesktopTargetKind.MediaPlayer)],
                model.Devices.Select(device => (device.Name, device.Kind)));
            Assert.Equal(2, model.ApplicationCount);
            model.ToggleApplicationsCommand.Execute(null);
            // Typing a search term keeps the list expanded and narrows it to the single matching
            // application.
            model.ApplicationSearch = "indstil";
            Assert.True(model.ApplicationsExpanded);
            Assert.Equal("Cartridge-indstillinger", Assert.Single(model.FilteredApplications).Name);

            model.NavigateCommand.Execute("history");
            // A refresh loads the journal into History. Items are sorted by title because the
            // assertion does not depend on their order.
            await model.RefreshAsync();
            Assert.Equal([("Computeren gik i slumretilstand", false), ("Kunne ikke finde den valgte skærm", true)],
                model.History.Select(item => (item.Title, item.Failed)).OrderBy(item => item.Title));
        });
    }
}
