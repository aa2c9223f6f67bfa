/*
 * Builds a settings screen entirely in code. Every piece of text, visibility, enabled state and
 * command comes from a ReflectionBinding path, resolved at runtime against the inherited
 * DataContext, so a misspelled path is not caught by the compiler. InitializeComponent puts a
 * header above a single Grid cell that holds every category page. Each Build*Page method returns a
 * StackPanel whose visibility is bound to that page's flag, and it fills the panel through small
 * factory helpers. Category cards send a category string to ShowSettingsCategoryCommand, and other
 * controls call their own commands. Most bindings go through BindPath; two-way text, automation
 * names and the Selected class are bound directly.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace QualeZo.Desktop;

public sealed partial class SettingsPanel : UserControl
{
    /// <summary>
    /// Builds the settings page in code: a header with the category heading, one page per settings
    /// category and the host for the setup wizard. Every binding resolves against the inherited
    /// DataContext, the window's MainWindowViewModel; only the page whose IsSettings* flag is true
    /// is visible. SettingsRoot and SetupContent are registered in the panel's own name scope.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new StackPanel { Name = "SettingsRoot", Spacing = 18 };
        nameScope.Register("SettingsRoot", root);
        Content = root;

        // Header: back button, heading and description of the current category.
        var header = new StackPanel();
        root.Children.Add(header);
        var back = new Button
        {
            Content = "← Tilbage",
            Classes = { "Ghost" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8)
        };
        AutomationProperties.SetName(back, "Tilbage til indstillinger");
        BindPath(back, Visual.IsVisibleProperty, "!IsSettingsOverview");
        BindPath(back, Button.CommandProperty, "ShowSettingsOverviewCommand");
        header.Children.Add(back);
        var heading = new TextBlock { Classes = { "Heading" } };
        AutomationProperties.SetHeadingLevel(heading, 1);
        BindPath(heading, TextBlock.TextProperty, "SettingsHeading");
        header.Children.Add(heading);
        var description = new TextBlock
        {
            Classes = { "Secondary" },
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        BindPath(description, TextBlock.TextProperty, "SettingsDescription");
        header.Children.Add(description);

        // All pages share one cell; the category flags are mutually exclusive.
        var pages = new Grid();
        root.Children.Add(pages);
        pages.Children.Add(BuildOverviewPage());
        pages.Children.Add(BuildDestinationPage());
        pages.Children.Add(BuildWindowPage());
        pages.Children.Add(BuildTelevisionPage());
        pages.Children.Add(BuildTvDevicePage());
        pages.Children.Add(BuildTvOpenPage());
        pages.Children.Add(BuildTvClosePage());
        pages.Children.Add(BuildProfilesPage());
        pages.Children.Add(BuildLibraryPage());
        pages.Children.Add(BuildSourcesPage());
        pages.Children.Add(BuildSavesPage());
        pages.Children.Add(BuildAppPage());
        pages.Children.Add(BuildHubPage());

        // The setup wizard (CartridgeSetupPanel) is placed here by the window.
        var setupContent = new ContentControl { Name = "SetupContent" };
        nameScope.Register("SetupContent", setupContent);
        BindPath(setupContent, Visual.IsVisibleProperty, "IsSettingsSetup");
        pages.Children.Add(setupContent);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Landing page for the settings screen: a two-column grid of category cards, followed by two
    /// command cards for setup. The overview is the only page with no back button, because the
    /// header binds the back button's visibility to !IsSettingsOverview.
    /// </summary>
    private static Control BuildOverviewPage()
    {
        var page = Page("IsSettingsOverview");
        var cards = new UniformGrid { Columns = 2 };
        page.Children.Add(cards);
        cards.Children.Add(CategoryCard("Placering", "CartridgeSelectedDisplay", "destination"));
        // The window card is the only card that takes both its title and its description from the
        // view model. The title argument is null here, so CardContent binds WindowSettingsTitle,
        // and CategoryCard binds the same path as the card's automation name.
        cards.Children.Add(CategoryCard(null, "WindowSettingsDescription", "window", "WindowSettingsTitle"));
        // With no description path, this card shows the fixed text passed as descriptionText, and
        // the title stays as given.
        cards.Children.Add(CategoryCard("TV og skærm", null, "television", null, "TV-strøm, input og skærmtilstand"));
        cards.Children.Add(CategoryCard("Profiler", "CartridgeProfileName", "profiles"));
        cards.Children.Add(CategoryCard("Spilbibliotek", "CartridgeMetadataStatus", "library"));
        cards.Children.Add(CategoryCard("Gemte spil", "CartridgeSaveProfile", "saves"));
        cards.Children.Add(CategoryCard("Selmenex's Kit", "AppSettingsDescription", "app"));
        var hub = CategoryCard("Cartridge Hub", null, "hub", null, "Fælles spiloplysninger og billeder");
        // This binding on the card replaces no other visibility binding, because CategoryCard sets
        // none. As a result the hub card is present in the grid but hidden while HasHub is false.
        BindPath(hub, Visual.IsVisibleProperty, "HasHub");
        cards.Children.Add(hub);

        page.Children.Add(Subheading("Opsætning"));
        var setup = new UniformGrid { Columns = 2 };
        page.Children.Add(setup);
        // Command cards call their command with no CommandParameter, so the command receives null.
        // Category cards differ: they always pass their category string.
        setup.Children.Add(CommandCard("Opsætning", "Se dine gemte valg og tilpas Cartridges funktioner.", "ShowSetupGuideCommand"));
        setup.Children.Add(CommandCard("Mine mapper", "Placeringer til spilfiler, installerede spil og spillerdata.", "ShowSetupFoldersCommand"));
        return page;
    }

    private Control BuildDestinationPage()
    {
        var page = Page("IsSettingsDestination");
        page.Children.Add(Text("CartridgeDestinationHint"));
        // StringFormat wraps the bound value. For example, a CartridgeSelectedDisplay of "HDMI 2"
        // is shown as "Valgt skærm: HDMI 2".
        page.Children.Add(Text("CartridgeSelectedDisplay", "Valgt skærm: {0}"));
        page.Children.Add(ChoiceList("CartridgeDisplays"));
        return page;
    }

    private Control BuildWindowPage()
    {
        var page = Page("IsSettingsWindow");
        page.Children.Add(Subheading("Vinduestilstand"));
        page.Children.Add(ChoiceList("CartridgeWindowModes"));

        page.Children.Add(Subheading("Skift skærmtilstand nu"));
        var modes = new WrapPanel();
        // The three buttons share one command and differ only in their parameter string, "extend",
        // "duplicate" or "internal". That string is what ApplyCartridgeDisplayModeCommand
        // receives.
        modes.Children.Add(CommandButton("Udvid skærme", "ApplyCartridgeDisplayModeCommand", "extend"));
        modes.Children.Add(CommandButton("Dupliker skærme", "ApplyCartridgeDisplayModeCommand", "duplicate"));
        modes.Children.Add(CommandButton("Kun PC-skærm", "ApplyCartridgeDisplayModeCommand", "internal"));
        page.Children.Add(modes);

        page.Children.Add(Subheading("Lyd"));
        page.Children.Add(CommandButton("Åbn Windows' lydindstillinger", "OpenCartridgeSoundSettingsCommand"));

        // Desktop control belongs to the Sofa feature.
        var sofa = new StackPanel { Spacing = 12 };
        // The whole Sofa block hides as one unit. Everything added to this panel below disappears
        // together when HasSofa is false, while the rest of the window page stays visible.
        BindPath(sofa, Visual.IsVisibleProperty, "HasSofa");
        page.Children.Add(sofa);
        sofa.Children.Add(Subheading("Windows-styring med controller"));
        sofa.Children.Add(Text("ControllerNavigationDescription"));
        var toggle = new Button { Classes = { "Primary" }, HorizontalAlignment = HorizontalAlignment.Left };
        // The button's label is bound, not fixed, so the same button can read differently
        // depending on whether desktop control is on or off.
        BindPath(toggle, ContentControl.ContentProperty, "DesktopControlButtonLabel");
        BindPath(toggle, Button.CommandProperty, "ToggleDesktopControlCommand");
        sofa.Children.Add(toggle);
        var message = Text("DesktopControlMessage");
        // A polite live setting lets screen readers announce changes to the status message without
        // interrupting the current speech.
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
        sofa.Children.Add(message);
        sofa.Children.Add(Text("ControllerTestMessage", "Seneste controllerinput: {0}"));
        sofa.Children.Add(Subheading("Skærm under Windows-styring"));
        sofa.Children.Add(ChoiceList("CartridgeDesktopModes"));
        return page;
    }

    private static Control BuildTelevisionPage()
    {
        var page = Page("IsSettingsTelevision");
        page.Children.Add(Text("TvDestinationDescription"));
        var cards = new UniformGrid { Columns = 2 };
        page.Children.Add(cards);
        var device = CategoryCard("TV-enhed og input", "CartridgeSelectedTelevision", "tv-device");
        // Choosing a TV needs Home Assistant; the category refuses it without.
        BindPath(device, Visual.IsVisibleProperty, "HasHomeAssistant");
        cards.Children.Add(device);
        cards.Children.Add(CategoryCard("Når Cartridge åbnes på TV", "TvOpenDescription", "tv-open"));
        cards.Children.Add(CategoryCard("Når Cartridge lukkes fra TV", "TvCloseDescription", "tv-close"));
        return page;
    }

    /// <summary>
    /// Two choice lists appear one under the other, each with a line above it showing the current
    /// selection through a StringFormat.
    /// </summary>
    private Control BuildTvDevicePage()
    {
        var page = Page("IsSettingsTvDevice");
        page.Children.Add(Subheading("TV"));
        page.Children.Add(Text("CartridgeSelectedTelevision", "Valgt TV: {0}"));
        page.Children.Add(ChoiceList("CartridgeTelevisions"));
        page.Children.Add(Subheading("Input"));
        page.Children.Add(Text("CartridgeSelectedSource", "Valgt input: {0}"));
        page.Children.Add(ChoiceList("CartridgeSources"));
        return page;
    }

    private Control BuildTvOpenPage()
    {
        var page = Page("IsSettingsTvOpen");
        // The first control on the page is the TV power toggle. It is hidden without Home
        // Assistant, while the screen-mode lists below it stay visible.
        page.Children.Add(TelevisionToggle("CartridgeTurnOnLabel", "ToggleCartridgeTvOnCommand"));
        page.Children.Add(Subheading("Skærme, når pc-skærmen er tilsluttet"));
        page.Children.Add(ChoiceList("CartridgeOpenModes"));
        page.Children.Add(Subheading("Skærme uden pc-skærm"));
        page.Children.Add(ChoiceList("CartridgeOpenWithoutPcModes"));
        return page;
    }

    private Control BuildTvClosePage()
    {
        var page = Page("IsSettingsTvClose");
        page.Children.Add(TelevisionToggle("CartridgeTurnOffLabel", "ToggleCartridgeTvOffCommand"));
        page.Children.Add(Subheading("Skærme efter lukning"));
        page.Children.Add(ChoiceList("CartridgeCloseModes"));
        return page;
    }

    private Control BuildProfilesPage()
    {
        var page = Page("IsSettingsProfiles");
        // The template ignores both arguments. Each profile becomes the button that
        // CreateProfileChoiceButton builds, and the button reaches its profile through the
        // DataContext that ItemsControl sets to the item.
        var profiles = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DesktopCartridgeProfile>((_, _) => CreateProfileChoiceButton())
        };
        BindPath(profiles, ItemsControl.ItemsSourceProperty, "CartridgeProfiles");
        page.Children.Add(profiles);

        page.Children.Add(Subheading("Navn på valgt profil"));
        // Renaming takes two steps. Typing writes CartridgeProfileName straight away through the
        // two-way binding, and the separate button then runs RenameCartridgeProfileCommand.
        page.Children.Add(TextField("CartridgeProfileName", "Profilnavn", "Navn på valgt profil"));
        page.Children.Add(CommandButton("Gem navn", "RenameCartridgeProfileCommand"));

        page.Children.Add(Subheading("Ny profil"));
        // The new profile's name is held in its own property, so a name typed here does not
        // disturb the selected profile's name field above it.
        page.Children.Add(TextField("NewCartridgeProfileName", "Navn", "Navn på ny profil"));
        page.Children.Add(CommandButton("Opret profil", "CreateCartridgeProfileCommand"));
        return page;
    }

    private static Control BuildLibraryPage()
    {
        var page = Page("IsSettingsLibrary");
        page.Children.Add(Text("CartridgeMetadataStatus"));
        var refresh = CommandButton("Opdater spilbibliotek", "RefreshCartridgeLibraryCommand", primary: true);
        // The "!" prefix negates a boolean path, so the button is enabled only while
        // IsCartridgeSettingsBusy is false. This keeps a refresh from starting while another is
        // still running.
        BindPath(refresh, InputElement.IsEnabledProperty, "!IsCartridgeSettingsBusy");
        page.Children.Add(refresh);

        page.Children.Add(Subheading("ZIP-bibliotek"));
        page.Children.Add(TextField("CartridgeArchiveFolder", "Fuld sti til mappen med ZIP-filer", "Mappe til ZIP-biblioteket"));
        var archive = new WrapPanel();
        var scan = CommandButton("Gem og scan mappen", "SaveArchiveLibraryCommand");
        BindPath(scan, InputElement.IsEnabledProperty, "!IsCartridgeSettingsBusy");
        archive.Children.Add(scan);
        // Unlike the scan button, this shortcut to the folder setup stays enabled while
        // IsCartridgeSettingsBusy is true.
        archive.Children.Add(CommandButton("Mine mapper", "ShowSetupFoldersCommand"));
        page.Children.Add(archive);

        // This card is a link from the library page to the sources page. It passes the category
        // string "sources", just as the overview cards pass theirs.
        page.Children.Add(CategoryCard("Datakilder og kreditering", null, "sources", null, "Udbydere af spiloplysninger og billeder"));
        return page;
    }

    private static Control BuildSourcesPage()
    {
        // This is the only page that binds nothing except its visibility; both paragraphs are
        // fixed text.
        var page = Page("IsSettingsSources");
        page.Children.Add(new TextBlock
        {
            Text = "Spiloplysninger og billeder hentes fra Steam, RAWG, LaunchBox, MobyGames, TheGamesDB og Wikipedia. " +
                   "Hvert spil viser sine kilder med link, og oplysninger bliver ikke tilskrevet en kilde, de ikke kommer fra.",
            TextWrapping = TextWrapping.Wrap
        });
        page.Children.Add(new TextBlock
        {
            Text = "Gemte billeder og oplysninger ligger lokalt og kan bruges offline.",
            Classes = { "Secondary" },
            TextWrapping = TextWrapping.Wrap
        });
        return page;
    }

    private static Control BuildSavesPage()
    {
        var page = Page("IsSettingsSaves");
        page.Children.Add(Text("CartridgeSaveProfile"));
        page.Children.Add(Subheading("Backup"));
        // Like the other text fields, the folder path is written to CartridgeBackupFolder as the
        // user types. It is acted on only when SaveBackupFolderCommand runs.
        page.Children.Add(TextField("CartridgeBackupFolder", "Fuld sti til backup-mappen", "Backup-mappe"));
        var status = Text("CartridgeBackupStatus");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        page.Children.Add(status);
        var actions = new WrapPanel();
        actions.Children.Add(CommandButton("Gem backup-mappe", "SaveBackupFolderCommand"));
        actions.Children.Add(CommandButton("Opdater status", "RefreshSaveBackupStatusCommand"));
        page.Children.Add(actions);
        return page;
    }

    private static Control BuildAppPage()
    {
        var page = Page("IsSettingsApp");
        page.Children.Add(Subheading("Tema"));
        // The view model's Theme value fills the placeholder. The three buttons below pass
        // "System", "Lyst" or "Mørkt" to ChooseThemeCommand.
        page.Children.Add(Text("Theme", "Valgt tema: {0}"));
        var themes = new UniformGrid { Columns = 3 };
        themes.Children.Add(ThemeChoice("Følg Windows", "System", "IsThemeSystem"));
        themes.Children.Add(ThemeChoice("Lyst", "Lyst", "IsThemeLight"));
        themes.Children.Add(ThemeChoice("Mørkt", "Mørkt", "IsThemeDark"));
        page.Children.Add(themes);

        page.Children.Add(Subheading("Opdatering"));
        var update = Text("UpdateMessage");
        AutomationProperties.SetLiveSetting(update, AutomationLiveSetting.Polite);
        page.Children.Add(update);
        var actions = new WrapPanel();
        var check = CommandButton("Søg efter opdatering", "CheckForUpdateCommand");
        BindPath(check, InputElement.IsEnabledProperty, "!IsBusy");
        actions.Children.Add(check);
        var install = CommandButton("Installer opdatering", "InstallUpdateCommand", primary: true);
        // Install is shown only when UpdateAvailable is true. Both buttons are disabled while
        // IsBusy, so a check and an install cannot overlap.
        BindPath(install, Visual.IsVisibleProperty, "UpdateAvailable");
        BindPath(install, InputElement.IsEnabledProperty, "!IsBusy");
        actions.Children.Add(install);
        page.Children.Add(actions);
        return page;
    }

    private static Control BuildHubPage()
    {
        var page = Page("IsSettingsHub");
        page.Children.Add(Subheading("Adresse"));
        var endpoint = TextField("HubEndpoint", "https://…", "Adresse på Cartridge Hub");
        // The address field and both buttons are disabled together while HubBusy is true. This
        // stops the address from changing during a save or refresh.
        BindPath(endpoint, InputElement.IsEnabledProperty, "!HubBusy");
        page.Children.Add(endpoint);
        var actions = new WrapPanel();
        var save = CommandButton("Gem adresse", "SaveHubCommand", primary: true);
        BindPath(save, InputElement.IsEnabledProperty, "!HubBusy");
        actions.Children.Add(save);
        var refresh = CommandButton("Opdater fra Cartridge Hub", "RefreshHubCommand");
        BindPath(refresh, InputElement.IsEnabledProperty, "!HubBusy");
        actions.Children.Add(refresh);
        page.Children.Add(actions);
        var message = Text("HubMessage");
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
        page.Children.Add(message);
        return page;
    }

    /// <summary>
    /// Every page is a StackPanel with spacing 12, and its visibility is bound to the given flag
    /// path. An invisible control is neither measured nor drawn, so hidden pages take no space in
    /// the shared cell.
    /// </summary>
    private static StackPanel Page(string visibilityPath)
    {
        var page = new StackPanel { Spacing = 12 };
        BindPath(page, Visual.IsVisibleProperty, visibilityPath);
        return page;
    }

    private static TextBlock Subheading(string text)
    {
        var subheading = new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Level 2 places these subheadings under the level-1 category heading in the header, which
        // gives screen-reader users a nested outline.
        AutomationProperties.SetHeadingLevel(subheading, 2);
        return subheading;
    }

    private static TextBlock Text(string path, string? stringFormat = null)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // With a null stringFormat the bound value is shown as it is; otherwise it is formatted
        // into the pattern's {0}.
        BindPath(text, TextBlock.TextProperty, path, stringFormat);
        return text;
    }

    /// <summary>
    /// TextBox.Text binds two-way, so typing writes the view-model property.
    /// </summary>
    private static TextBox TextField(string path, string placeholder, string automationName)
    {
        // The field's width is held between 320 and 520 and aligned left, so it neither stretches
        // across a wide window nor becomes too narrow for a path.
        var box = new TextBox { PlaceholderText = placeholder, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 320 };
        box.Bind(TextBox.TextProperty, new ReflectionBinding(path) { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(box, automationName);
        return box;
    }

    private static Button CommandButton(string text, string commandPath, object? parameter = null, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            CommandParameter = parameter,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 8, 8)
        };
        // Only buttons created with primary set to true get the "Primary" style class; all others
        // use the default button look.
        if (primary) button.Classes.Add("Primary");
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// A card that opens a settings category. The description comes from a view-model path or, when
    /// that is null, from fixed text; the title likewise.
    /// </summary>
    private static Button CategoryCard(string? title, string? descriptionPath, string category,
        string? titlePath = null, string? descriptionText = null)
    {
        // The card stretches to fill its grid cell, and the right and bottom margins create the
        // gaps between cards in the UniformGrid.
        var card = new Button
        {
            Classes = { "CategoryCard" },
            CommandParameter = category,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 12, 12)
        };
        BindPath(card, Button.CommandProperty, "ShowSettingsCategoryCommand");
        card.Content = CardContent(title, titlePath, descriptionText, descriptionPath);
        // The automation name follows the same choice as the visible title: fixed text when title
        // is given, otherwise a binding to titlePath. When both are null the card gets no name.
        if (title is not null) AutomationProperties.SetName(card, title);
        else if (titlePath is not null) card.Bind(AutomationProperties.NameProperty, new ReflectionBinding(titlePath));
        return card;
    }

    private static Button CommandCard(string title, string description, string commandPath)
    {
        var card = new Button
        {
            Classes = { "CategoryCard" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 12, 12),
            Content = CardContent(title, null, description, null)
        };
        AutomationProperties.SetName(card, title);
        BindPath(card, Button.CommandProperty, commandPath);
        return card;
    }

    private static Control CardContent(string? title, string? titlePath, string? descriptionText, string? descriptionPath)
    {
        var texts = new StackPanel { Spacing = 6 };
        // Text is set first as a fixed value, and a path, when given, then replaces it with a
        // binding. A title of null with a titlePath of null leaves the title block empty.
        var titleText = new TextBlock { Text = title, Classes = { "CardTitle" }, TextWrapping = TextWrapping.Wrap };
        if (titlePath is not null) BindPath(titleText, TextBlock.TextProperty, titlePath);
        texts.Children.Add(titleText);
        var descriptionBlock = new TextBlock { Text = descriptionText, Classes = { "Secondary" }, TextWrapping = TextWrapping.Wrap };
        if (descriptionPath is not null) BindPath(descriptionBlock, TextBlock.TextProperty, descriptionPath);
        texts.Children.Add(descriptionBlock);
        return texts;
    }

    private ItemsControl ChoiceList(string itemsPath)
    {
        // Each call builds its own template from CreateSettingChoiceTemplate for the list's items,
        // so every choice list renders its items the same way.
        var list = new ItemsControl { ItemTemplate = CreateSettingChoiceTemplate() };
        BindPath(list, ItemsControl.ItemsSourceProperty, itemsPath);
        return list;
    }

    /// <summary>
    /// TV power toggles need Home Assistant, so they are shown only with it.
    /// </summary>
    private static Button TelevisionToggle(string labelPath, string commandPath)
    {
        var toggle = new Button { Classes = { "Choice" }, HorizontalContentAlignment = HorizontalAlignment.Left };
        BindPath(toggle, ContentControl.ContentProperty, labelPath);
        // The automation name is bound to the same path as the content. Screen readers therefore
        // read the current label rather than a fixed name.
        toggle.Bind(AutomationProperties.NameProperty, new ReflectionBinding(labelPath));
        BindPath(toggle, Button.CommandProperty, commandPath);
        BindPath(toggle, Visual.IsVisibleProperty, "HasHomeAssistant");
        return toggle;
    }

    private static Button ThemeChoice(string text, string theme, string selectedPath)
    {
        // The theme string is fixed per button and is passed to the shared ChooseThemeCommand.
        var button = new Button { Content = text, Classes = { "Choice" }, CommandParameter = theme, Margin = new Thickness(0, 0, 8, 0) };
        // The Selected class follows the theme flag, like the setting choices.
        button.BindClass("Selected", new ReflectionBinding(selectedPath), null!);
        // All three theme buttons share ChooseThemeCommand and are told apart only by
        // CommandParameter.
        BindPath(button, Button.CommandProperty, "ChooseThemeCommand");
        return button;
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, string? stringFormat = null)
    {
        // This is a one-way binding in the default mode, with an optional StringFormat. TextField
        // is the one place that binds two-way, and it does so without going through this helper.
        target.Bind(property, new ReflectionBinding(path) { StringFormat = stringFormat });
    }
}
