/*
 * Drives the real MainWindow in the headless Avalonia session from KitWindow, against a host
 * started by KitWindow.StartHostAsync. The first test walks every page and settings category
 * through the view model's navigation commands, and VisibleHeadings checks that only the expected
 * heading shows. The second test answers the setup wizard by raising a button click, then asks the
 * host over its command pipe whether the step was recorded. The third sets the static App hooks
 * before WithDesktopApp starts the App as Program.Main does, and resets them in finally so they do
 * not carry over to other tests.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorroVel;
using Microsoft.Extensions.DependencyInjection;
using QualeZo.Contracts;
using QualeZo.Desktop;
using QualeZo.Desktop.ViewModels;
using QualeZo.Windows;

namespace Kit.Tests.Kit;

/// <summary>The window itself: its pages, the setup wizard, and the App started as Program.Main starts it.</summary>
[Collection(KitHostCollection.Name)]
public sealed class KitAppTests
{
    /// <summary>
    /// Returns the text of each TextBlock with the Heading class that is effectively visible, so
    /// headings on hidden pages are not counted. The result is in visual-tree order.
    /// </summary>
    private static IReadOnlyList<string?> VisibleHeadings(Window window)
    {
        // Layout and queued dispatcher jobs run first, so a command that was just executed has
        // reached the visual tree before the tree is walked.
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        return window.GetVisualDescendants().OfType<TextBlock>()
            .Where(text => text.Classes.Contains("Heading") && text.IsEffectivelyVisible).Select(text => text.Text).ToArray();
    }

    /// <summary>
    /// Walks the logical tree, which holds the controls placed as content.
    /// </summary>
    private static IEnumerable<Button> Buttons(Control root) => root.GetLogicalDescendants().OfType<Button>();

    [Fact]
    public async Task Every_page_of_the_window_opens_and_the_overview_reaches_cartridge()
    {
        // Four modules, a remembered TV and the device catalogue published next give the pages
        // devices and displays to show.
        await using var kit = await KitWindow.StartHostAsync(["home-assistant", "sharing", "sofa", "store"], prepare: KitButtonsTests.RememberTelevision);
        await KitButtonsTests.PublishDevicesAsync(kit);
        await KitWindow.WithViewModel(kit, async model =>
        {
            var window = new MainWindow { DataContext = model };
            window.Show();
            try
            {
                // The window opens on the overview, so its heading is the only one visible.
                Assert.Equal(["Selmenex's Kit"], VisibleHeadings(window));
                Assert.Contains("0.2.0", model.Runtime.Version);
                // In this host the cartridge toggle fails. The failure must show in StatusMessage,
                // and the panel must stay closed.
                await model.ToggleCartridgeCommand.ExecuteAsync(null);
                Assert.Equal("Cartridge kunne ikke ændres: cartridge_missing", model.StatusMessage);
                Assert.False(model.IsCartridgeOpen);
                model.ToggleApplicationsCommand.Execute(null);
                // After each navigation exactly one heading may be visible, the page's own. A
                // second heading would mean an earlier page stayed visible.
                foreach (var (page, heading) in new[] { ("buttons", "Knapper"), ("devices", "Enheder og apps"), ("history", "Historik") })
                {
                    model.NavigateCommand.Execute(page);
                    Assert.Equal([heading], VisibleHeadings(window));
                }
                model.NavigateCommand.Execute("buttons");
                // A new workflow in the first section, plus an application step, puts step editors
                // on screen.
                model.NewWorkflowCommand.Execute(model.DashboardSections[0]);
                model.AddApplicationStepCommand.Execute(null);
                // Called only to run layout and flush jobs before the ComboBoxes are counted.
                VisibleHeadings(window);
                Assert.True(window.GetVisualDescendants().OfType<ComboBox>().Count(box => box.IsEffectivelyVisible) >= 4);
                model.NavigateCommand.Execute("settings");
                Assert.Equal(["Indstillinger"], VisibleHeadings(window));
                // Each settings category is shown in turn, and the only visible heading must equal
                // the view model's SettingsHeading for it.
                foreach (var category in new[] { "destination", "window", "television", "tv-device", "tv-open", "tv-close", "profiles", "library", "sources", "saves", "app", "hub" })
                {
                    model.ShowSettingsCategoryCommand.Execute(category);
                    Assert.Equal(category, model.SettingsCategory);
                    Assert.Equal([model.SettingsHeading], VisibleHeadings(window));
                }
            }
            finally { window.Close(); }
        });
    }

    [Fact]
    public async Task The_setup_wizard_shows_the_hosts_next_step_and_sends_the_answer()
    {
        await using var kit = await KitWindow.StartHostAsync();
        await KitWindow.WithViewModel(kit, async model =>
        {
            var window = new MainWindow { DataContext = model };
            window.Show();
            try
            {
                // Opening the guide shows a CartridgeSetupPanel. The wait ends once some text in
                // the panel starts with "Trin 1 af".
                model.ShowSetupGuideCommand.Execute(null);
                var panel = await WaitForPanelAsync(window, "Trin 1 af");
                // The host's setup.status reply names the next step, which is the question the
                // panel should be asking.
                var first = (await KitWindow.SendAsync(new CartridgeRequest(1, "setup.status"))).Setup!.State.NextStep!;
                Assert.Contains(CartridgeSetupPresentation.Question(first), Texts(panel));
                // The click on "Tilføj senere" is raised directly as a routed event. Single throws
                // unless the panel holds exactly one such button.
                Buttons(panel).Single(button => button.Content as string == "Tilføj senere").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await WaitForPanelAsync(window, "Trin 2 af");
                // Skipping moves the panel to step 2, and the host now lists the first step as
                // completed.
                Assert.Contains(first, (await KitWindow.SendAsync(new CartridgeRequest(1, "setup.status"))).Setup!.State.Completed);
                // The folders shortcut switches Settings to the folders category, and the setup
                // panel must then offer "Fortsæt opsætningen".
                model.ShowSetupFoldersCommand.Execute(null);
                Assert.Equal("folders", model.SettingsCategory);
                await WaitForPanelAsync(window, "Fortsæt opsætningen");
            }
            finally { window.Close(); }
        });

        // Returns TextBlock texts followed by the button contents. A button whose content is not a
        // string yields null.
        static IEnumerable<string?> Texts(Control root) =>
            root.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text)
                .Concat(Buttons(root).Select(button => button.Content as string));

        static async Task<CartridgeSetupPanel> WaitForPanelAsync(MainWindow window, string text)
        {
            CartridgeSetupPanel? panel = null;
            // The panel is looked up again on each poll, so the panel returned is the one that
            // matched. SingleOrDefault throws if two panels exist.
            await KitWindow.Until(() => (panel = window.GetLogicalDescendants().OfType<CartridgeSetupPanel>().SingleOrDefault()) is not null
                && Texts(panel).Any(item => item?.StartsWith(text, StringComparison.Ordinal) == true), text);
            // Until returns only after the condition held, so panel is set here. A timeout throws
            // instead.
            return panel!;
        }
    }

    [Fact]
    public async Task The_app_as_started_by_the_program_shows_the_data_status_applies_the_theme_is_hidden_by_a_workflow_and_exits_for_an_update()
    {
        // With Agent:Mode set to live, the agent command handler below runs the workflow.
        await using var kit = await KitWindow.StartHostAsync(["home-assistant"],
            settings: new Dictionary<string, string?> { ["Agent:Mode"] = "live" });
        // Program.Main sets the hooks and starts the desktop lifetime; the App builds the window.
        // Its ExitRequested stops the host; here it stays pending, so the lifetime is not shut down
        // under the test.
        var exit = new TaskCompletionSource();
        App.Backend = kit.Services.GetRequiredService<WindowsDesktopBackend>();
        App.StartHidden = false;
        App.OpenDataStatusAfterRestart = true;
        // While this returns text, an exit request is refused and the text is shown.
        App.ExitBlockReason = () => "Et spil installeres. Vent, til det er færdigt.";
        // TrySetResult tolerates a repeated exit request. The returned task never completes.
        App.ExitRequested = () => { exit.TrySetResult(); return new TaskCompletionSource().Task; };
        try
        {
            await KitWindow.WithDesktopApp(async (app, window) =>
            {
                var model = (MainWindowViewModel)window.DataContext!;
                Assert.True(window.IsVisible);
                // After a restart that finished a data task the window opens on the folders.
                Assert.Equal(("settings", "folders", false), (model.CurrentPage, model.SettingsCategory, App.OpenDataStatusAfterRestart));
                model.ChooseThemeCommand.Execute("Mørkt");
                // The theme's Danish name maps to the application's Dark theme variant.
                Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);

                // A button whose step closes the Kit hides the window through KitWindowControl.
                var workflow = new ApplicationProfile(ApplicationProfileStore.CreateId(), "Skjul Kit",
                    [new ApplicationProfileAction(ApplicationTargetType.Kit, "kit", ApplicationTargetAction.Close)]);
                // The workflow must be stored before the command names its Id.
                await kit.Services.GetRequiredService<ApplicationProfileStore>().SaveAsync(workflow);
                var publisher = new Published();
                await kit.Services.GetRequiredService<AgentCommandHandler>().HandleApplicationAsync(
                    new ApplicationCommand(4, Guid.NewGuid(), "execute_application_action", workflow.Id, "kit", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(1)),
                    publisher, new AgentIdentity("0.2.0", Guid.NewGuid(), TimeProvider.System), default);
                // Published keeps only the detail code of the application result. "kit_hidden"
                // confirms the Close step was carried out.
                Assert.Equal("kit_hidden", publisher.Detail);
                Assert.False(window.IsVisible);

                // An update asks the App to exit: refused while an installation runs (the window
                // shows why), then carried out.
                App.RequestExitForUpdate();
                // The refused exit brings the window back into view, so waiting for IsVisible
                // shows that the refusal arrived.
                await KitWindow.Until(() => window.IsVisible, "the refused exit");
                Assert.Equal("Et spil installeres. Vent, til det er færdigt.", model.StatusMessage);
                // With no block reason, the second request reaches ExitRequested. WaitAsync throws
                // if that takes longer than ten seconds.
                App.ExitBlockReason = null;
                App.RequestExitForUpdate();
                await exit.Task.WaitAsync(TimeSpan.FromSeconds(10));
            });
        }
        finally
        {
            (App.Backend, App.StartHidden, App.OpenDataStatusAfterRestart, App.ExitBlockReason, App.ExitRequested) = (null, true, false, null, null);
        }
    }

    /// <summary>
    /// A publisher that discards every status and records the detail code of the last application
    /// result.
    /// </summary>
    private sealed class Published : IAgentPublisher
    {
        public string? Detail { get; private set; }
        public Task StatusAsync(AgentStatus status, CancellationToken ct) => Task.CompletedTask;
        public Task ResultAsync(AgentResult result, CancellationToken ct) => Task.CompletedTask;
        public Task ApplicationStatusAsync(ApplicationStatus status, CancellationToken ct) => Task.CompletedTask;
        public Task ApplicationResultAsync(ApplicationResult result, CancellationToken ct) { Detail = result.DetailCode; return Task.CompletedTask; }
    }
}
