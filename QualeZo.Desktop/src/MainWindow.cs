/*
 * Builds the whole main window in code, without markup: a fixed-width sidebar with navigation
 * buttons and a connection footer, and a content area that holds one page per navigation target.
 * Almost every dynamic value is a ReflectionBinding resolved against the window's inherited
 * DataContext, so the view keeps no state of its own and reads page selection, labels, lists and
 * commands from the bound view model. Brushes come from named resources through BindResource, so
 * they follow resource changes instead of being fixed at build time. Three controls are registered
 * by name in a NameScope that is attached to the window only after the tree is complete.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using QualeZo.Desktop.ViewModels;

namespace QualeZo.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The window has no markup; its tree is built in code by PopulateLayout.
    /// </summary>
    private void InitializeComponent() => PopulateLayout(this);

    /// <summary>
    /// Controls are created, configured and added parent-first, and each one is registered in the
    /// local name scope as it is created; the scope is attached and sealed only at the very end.
    /// </summary>
    private static void PopulateLayout(MainWindow window)
    {
        // Collects the names Root, ContentScroller, ScrollCue and SettingsView while the tree is
        // built, so other window code can look those controls up by name once the scope is set on
        // the window.
        var nameScope = new NameScope();

        window.Name = "Root";
        nameScope.Register("Root", window);
        window.Title = "Selmenex's Kit";
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://QualeZo.Desktop/Assets/qualezo.ico")));
        // With the minimum width of 820, the fixed 220 px sidebar leaves a 600 px content column,
        // and the content grid's 30 px side margins reduce that to 540 px for page content.
        window.Width = 1080.0;
        window.Height = 720.0;
        window.MinWidth = 820.0;
        window.MinHeight = 560.0;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Two columns: the sidebar gets exactly 220 px and the content takes all remaining width
        // through the star column.
        var rootGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("220,*") };
        window.Content = rootGrid;

        // Sidebar
        var sidebar = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(16, 22, 16, 22)
        };
        // The right-only border of 1 px draws a single divider line between the sidebar and the
        // content.
        Grid.SetColumn(sidebar, 0);
        BindResource(sidebar, Border.BackgroundProperty, "SidebarBrush");
        BindResource(sidebar, Border.BorderBrushProperty, "BorderBrush");
        rootGrid.Children.Add(sidebar);

        // The brand and the navigation size to their content, and the star row takes the remaining
        // height, so the footer placed there can be pushed to the bottom.
        var sidebarGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        sidebar.Child = sidebarGrid;

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 11,
            Margin = new Thickness(7, 0, 0, 24)
        };
        sidebarGrid.Children.Add(brand);

        var logo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://QualeZo.Desktop/Assets/qualezo.png"))),
            Width = 36,
            Height = 36
        };
        // Raw access view keeps the decorative logo out of the automation tree, so screen readers
        // skip it; the brand text beside it carries the name.
        AutomationProperties.SetAccessibilityView(logo, AccessibilityView.Raw);
        brand.Children.Add(logo);

        var brandText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(brandText);
        brandText.Children.Add(new TextBlock { Text = "Selmenex's Kit", FontWeight = FontWeight.SemiBold });
        brandText.Children.Add(new TextBlock { Text = "Indstillinger og styring", Classes = { "Secondary" } });

        var navigation = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(navigation, 1);
        sidebarGrid.Children.Add(navigation);
        // Each button passes its page key as CommandParameter to the shared NavigateCommand, and
        // its bound flag toggles the Active class; for example, pressing the second button sends
        // "buttons", and the button shows as active while IsButtons is true.
        navigation.Children.Add(CreateNavButton("Oversigt", "IsOverview", "overview"));
        navigation.Children.Add(CreateNavButton("Knapper", "IsButtons", "buttons"));
        navigation.Children.Add(CreateNavButton("Enheder og apps", "IsDevices", "devices"));
        navigation.Children.Add(CreateNavButton("Historik", "IsHistory", "history"));
        navigation.Children.Add(CreateNavButton("Indstillinger", "IsSettings", "settings"));

        // Bottom alignment inside the star row pins the connection status and version to the
        // bottom edge of the sidebar, whatever the window height.
        var footer = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Spacing = 7,
            Margin = new Thickness(7, 0, 7, 0)
        };
        Grid.SetRow(footer, 2);
        sidebarGrid.Children.Add(footer);

        var connection = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        footer.Children.Add(connection);

        var connectionDot = new Ellipse { Width = 8, Height = 8 };
        // The dot's fill comes only from the success resource brush; the text beside it changes
        // with the connection detail, but the dot colour does not.
        BindResource(connectionDot, Shape.FillProperty, "SuccessBrush");
        connection.Children.Add(connectionDot);

        var connectionText = new TextBlock { Classes = { "Secondary" } };
        BindPath(connectionText, TextBlock.TextProperty, "Runtime.ConnectionDetail");
        connection.Children.Add(connectionText);

        var versionText = new TextBlock { Classes = { "Secondary" } };
        // StringFormat wraps the bound value, so a Runtime.Version of 2.1 renders as "Version
        // 2.1".
        BindPath(versionText, TextBlock.TextProperty, "Runtime.Version", "Version {0}");
        footer.Children.Add(versionText);

        // Content area
        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(30, 26, 30, 24)
        };
        // Row 0 holds the scrolling pages, and the scroll cue overlays the same row; row 1 is
        // Auto, so the status bar takes up height only while it is visible.
        Grid.SetColumn(contentGrid, 1);
        rootGrid.Children.Add(contentGrid);

        // Disabling the horizontal bar limits the content to the viewport width, which lets
        // wrapping text blocks wrap. Hidden vertical bar visibility still allows scrolling but
        // draws no bar, so the scroll cue is the only visual hint that more content exists.
        var scroller = new ScrollViewer
        {
            Name = "ContentScroller",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
        };
        Grid.SetRow(scroller, 0);
        nameScope.Register("ContentScroller", scroller);
        // The handler is attached before the scroller enters the tree, so it also receives the
        // first scroll change raised when content is measured.
        scroller.ScrollChanged += window.ContentScroller_OnScrollChanged;
        contentGrid.Children.Add(scroller);

        // All pages share this one grid cell, and the page on screen is chosen only by each page's
        // bound IsVisible flag; hidden pages stay in the tree with their bindings alive.
        var pages = new Grid();
        scroller.Content = pages;

        // Overview page
        var overview = new StackPanel { Spacing = 22 };
        BindPath(overview, Visual.IsVisibleProperty, "IsOverview");
        pages.Children.Add(overview);

        var overviewHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        overview.Children.Add(overviewHeader);

        var overviewTitles = new StackPanel();
        overviewHeader.Children.Add(overviewTitles);

        var overviewHeading = new TextBlock { Text = "Selmenex's Kit", Classes = { "Heading" } };
        // Heading levels let assistive technology navigate by heading: each page title is level 1,
        // and sub-sections such as the device list are level 2.
        AutomationProperties.SetHeadingLevel(overviewHeading, 1);
        overviewTitles.Children.Add(overviewHeading);
        overviewTitles.Children.Add(new TextBlock
        {
            Text = "Indstillinger, enheder og adgang til dit spilbibliotek.",
            Classes = { "Secondary" },
            Margin = new Thickness(0, 6, 0, 0)
        });

        // Both the label and the action come from the view model, so one button serves both states
        // of the toggle.
        var cartridgeButton = new Button
        {
            Classes = { "Primary" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 18, 0, 0)
        };
        BindPath(cartridgeButton, ContentControl.ContentProperty, "CartridgeButtonLabel");
        BindPath(cartridgeButton, Button.CommandProperty, "ToggleCartridgeCommand");
        overviewTitles.Children.Add(cartridgeButton);

        // Two equal star columns with 18 px spacing: at a 540 px content width each card gets (540
        // - 18) / 2 = 261 px. The second card keeps its column even when hidden, so the first card
        // still uses only half the width.
        var cards = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 18 };
        overview.Children.Add(cards);

        var runtimeCard = new Border { Classes = { "Card" } };
        cards.Children.Add(runtimeCard);
        var runtimeCardContent = new StackPanel();
        runtimeCard.Child = runtimeCardContent;
        runtimeCardContent.Children.Add(new TextBlock { Text = "Selmenex's Kit", Classes = { "Secondary" } });
        var runtimeDetail = new TextBlock { Classes = { "CardTitle" }, Margin = new Thickness(0, 6, 0, 0) };
        BindPath(runtimeDetail, TextBlock.TextProperty, "Runtime.ConnectionDetail");
        runtimeCardContent.Children.Add(runtimeDetail);
        runtimeCardContent.Children.Add(new TextBlock
        {
            Text = "Kører diskret i baggrunden",
            Classes = { "Secondary" },
            Margin = new Thickness(0, 5, 0, 0)
        });

        var homeAssistantCard = new Border { Classes = { "Card" } };
        Grid.SetColumn(homeAssistantCard, 1);
        // The connection card appears only while HasHomeAssistant is true; the runtime card in
        // column 0 is always shown.
        BindPath(homeAssistantCard, Visual.IsVisibleProperty, "HasHomeAssistant");
        cards.Children.Add(homeAssistantCard);
        var homeAssistantContent = new StackPanel();
        homeAssistantCard.Child = homeAssistantContent;
        homeAssistantContent.Children.Add(new TextBlock { Text = "Forbindelser", Classes = { "Secondary" } });
        homeAssistantContent.Children.Add(new TextBlock
        {
            Text = "Home Assistant",
            Classes = { "CardTitle" },
            Margin = new Thickness(0, 6, 0, 0)
        });
        var heartbeat = new TextBlock { Classes = { "Secondary" }, Margin = new Thickness(0, 5, 0, 0) };
        // The last heartbeat is formatted into a sentence by StringFormat; the value's own string
        // form is inserted at {0}.
        BindPath(heartbeat, TextBlock.TextProperty, "Runtime.LastHeartbeat", "Senest kontrolleret {0}");
        homeAssistantContent.Children.Add(heartbeat);

        // Buttons page
        var buttonsPage = new Grid();
        BindPath(buttonsPage, Visual.IsVisibleProperty, "IsButtons");
        pages.Children.Add(buttonsPage);

        var dashboard = new StackPanel { Spacing = 16 };
        // The leading "!" in the binding path negates the bound boolean, so the dashboard and the
        // editor below, bound to the same IsEditing flag, are never shown at the same time.
        BindPath(dashboard, Visual.IsVisibleProperty, "!IsEditing");
        buttonsPage.Children.Add(dashboard);

        var dashboardHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        dashboard.Children.Add(dashboardHeader);

        var dashboardTitles = new StackPanel();
        dashboardHeader.Children.Add(dashboardTitles);
        var buttonsHeading = new TextBlock { Text = "Knapper", Classes = { "Heading" } };
        AutomationProperties.SetHeadingLevel(buttonsHeading, 1);
        dashboardTitles.Children.Add(buttonsHeading);
        var buttonsDescription = new TextBlock { Classes = { "Secondary" }, Margin = new Thickness(0, 6, 0, 0) };
        BindPath(buttonsDescription, TextBlock.TextProperty, "ButtonsDescription");
        dashboardTitles.Children.Add(buttonsDescription);

        var dashboardActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(dashboardActions, 1);
        dashboardHeader.Children.Add(dashboardActions);
        var saveLayoutButton = new Button { Content = "Gem layout", Classes = { "Primary" } };
        // The enabled state comes from CanSaveLayout in addition to whatever the bound command
        // reports, so the button is usable only when both allow it.
        BindPath(saveLayoutButton, InputElement.IsEnabledProperty, "CanSaveLayout");
        BindPath(saveLayoutButton, Button.CommandProperty, "SaveDashboardLayoutCommand");
        dashboardActions.Children.Add(saveLayoutButton);

        dashboard.Children.Add(new TextBlock
        {
            Text = "Opret titler, flyt og skjul sektioner her. Vælg Rediger på en knap for at ændre dens udseende og handlinger.",
            Classes = { "Secondary" },
            TextWrapping = TextWrapping.Wrap
        });

        // Each section in DashboardSections gets its own editor control built by
        // CreateSectionEditor.
        var sections = new ItemsControl();
        BindPath(sections, ItemsControl.ItemsSourceProperty, "DashboardSections");
        // The templates call their builder lazily, so a template only creates controls when an
        // item of the matching type is shown. An item of another type does not match this
        // template.
        sections.ItemTemplate = CreateTemplate<DashboardSectionViewModel>(CreateSectionEditor);
        dashboard.Children.Add(sections);

        var addSectionButton = new Button
        {
            Content = "+ Ny titel",
            Classes = { "Ghost" },
            HorizontalAlignment = HorizontalAlignment.Left
        };
        BindPath(addSectionButton, Button.CommandProperty, "AddSectionCommand");
        dashboard.Children.Add(addSectionButton);

        var editor = new StackPanel { Spacing = 16 };
        // The editor replaces the dashboard within the buttons page while IsEditing is true;
        // cancelling or saving through the commands below is how the view model can switch back.
        BindPath(editor, Visual.IsVisibleProperty, "IsEditing");
        buttonsPage.Children.Add(editor);

        var editorHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        editor.Children.Add(editorHeader);

        var editorTitles = new StackPanel();
        editorHeader.Children.Add(editorTitles);

        var nameBox = new TextBox { FontSize = 22, FontWeight = FontWeight.SemiBold };
        // TextBox.Text binds two-way by default, so edits to the name flow straight into
        // EditingName without an explicit mode.
        BindPath(nameBox, TextBox.TextProperty, "EditingName");
        AutomationProperties.SetName(nameBox, "Knappens navn");
        editorTitles.Children.Add(nameBox);

        editorTitles.Children.Add(new TextBlock
        {
            Text = "Handlingerne køres oppefra og ned.",
            Classes = { "Secondary" },
            Margin = new Thickness(0, 5, 0, 0)
        });

        var saveHint = new TextBlock { Classes = { "Secondary" }, Margin = new Thickness(0, 5, 0, 0) };
        BindPath(saveHint, TextBlock.TextProperty, "WorkflowSaveHint");
        BindPath(saveHint, Visual.IsVisibleProperty, "HasWorkflowSaveHint");
        // A polite live setting makes screen readers announce changes to the hint after current
        // speech, without interrupting it.
        AutomationProperties.SetLiveSetting(saveHint, AutomationLiveSetting.Polite);
        editorTitles.Children.Add(saveHint);

        var editorActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(editorActions, 1);
        editorHeader.Children.Add(editorActions);

        var cancelButton = new Button { Content = "Annuller" };
        BindPath(cancelButton, Button.CommandProperty, "CancelEditingCommand");
        editorActions.Children.Add(cancelButton);

        var saveWorkflowButton = new Button { Content = "Gem knap", Classes = { "Primary" } };
        BindPath(saveWorkflowButton, InputElement.IsEnabledProperty, "CanSaveWorkflow");
        BindPath(saveWorkflowButton, Button.CommandProperty, "SaveWorkflowCommand");
        editorActions.Children.Add(saveWorkflowButton);

        var steps = new ItemsControl();
        BindPath(steps, ItemsControl.ItemsSourceProperty, "EditingSteps");
        // Step rows are listed in EditingSteps order, which is the order the hint above describes
        // for running them.
        steps.ItemTemplate = CreateTemplate<WorkflowStepViewModel>(BuildStepItem);
        editor.Children.Add(steps);

        var stepActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        editor.Children.Add(stepActions);

        var addDeviceButton = new Button { Content = "Tilføj enhed" };
        BindPath(addDeviceButton, Button.CommandProperty, "AddDeviceStepCommand");
        stepActions.Children.Add(addDeviceButton);

        var addApplicationButton = new Button { Content = "Tilføj app" };
        BindPath(addApplicationButton, Button.CommandProperty, "AddApplicationStepCommand");
        stepActions.Children.Add(addApplicationButton);

        // Devices page
        var devicesPage = new StackPanel { Spacing = 18 };
        BindPath(devicesPage, Visual.IsVisibleProperty, "IsDevices");
        pages.Children.Add(devicesPage);

        var devicesTitles = new StackPanel();
        devicesPage.Children.Add(devicesTitles);
        var devicesHeading = new TextBlock { Text = "Enheder og apps", Classes = { "Heading" } };
        AutomationProperties.SetHeadingLevel(devicesHeading, 1);
        devicesTitles.Children.Add(devicesHeading);
        var devicesDescription = new TextBlock { Classes = { "Secondary" }, Margin = new Thickness(0, 6, 0, 0) };
        BindPath(devicesDescription, TextBlock.TextProperty, "DevicesDescription");
        devicesTitles.Children.Add(devicesDescription);

        var devicesSubheading = new TextBlock { Text = "Enheder", FontWeight = FontWeight.SemiBold, FontSize = 16 };
        AutomationProperties.SetHeadingLevel(devicesSubheading, 2);
        devicesPage.Children.Add(devicesSubheading);

        var devices = new ItemsControl();
        BindPath(devices, ItemsControl.ItemsSourceProperty, "Devices");
        // Device choices are shown as cards built by BuildHomeAssistantCard, one per item in
        // Devices.
        devices.ItemTemplate = CreateTemplate<DesktopTargetChoice>(BuildHomeAssistantCard);
        devicesPage.Children.Add(devices);

        // A border with only a 1 px top edge acts as a horizontal rule between the device list and
        // the apps section.
        var separator = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 12, 0, 0)
        };
        BindResource(separator, Border.BorderBrushProperty, "BorderBrush");
        devicesPage.Children.Add(separator);

        var applicationsToggle = new Button
        {
            Classes = { "Ghost" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        BindPath(applicationsToggle, ContentControl.ContentProperty, "ApplicationsToggleLabel");
        BindPath(applicationsToggle, Button.CommandProperty, "ToggleApplicationsCommand");
        devicesPage.Children.Add(applicationsToggle);

        var applicationsPanel = new StackPanel { Spacing = 12 };
        // The apps list stays collapsed until ApplicationsExpanded is true, which the toggle
        // button above drives through its command.
        BindPath(applicationsPanel, Visual.IsVisibleProperty, "ApplicationsExpanded");
        devicesPage.Children.Add(applicationsPanel);

        var applicationCount = new TextBlock { Classes = { "Secondary" } };
        BindPath(applicationCount, TextBlock.TextProperty, "ApplicationCount", "Apps på denne PC: {0}");
        applicationsPanel.Children.Add(applicationCount);

        var applicationSearch = new TextBox { PlaceholderText = "Søg efter navn, udgiver eller version" };
        // The explicit two-way binding sends each keystroke into ApplicationSearch, and the list
        // below binds to FilteredApplications rather than to the full set.
        applicationSearch.Bind(TextBox.TextProperty, new ReflectionBinding("ApplicationSearch") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(applicationSearch, "Søg i installerede apps");
        applicationsPanel.Children.Add(applicationSearch);

        var applications = new ItemsControl();
        BindPath(applications, ItemsControl.ItemsSourceProperty, "FilteredApplications");
        applications.ItemTemplate = CreateTemplate<ApplicationRowViewModel>(BuildDetailRow);
        applicationsPanel.Children.Add(applications);

        // History page
        var historyPage = new StackPanel { Spacing = 18 };
        BindPath(historyPage, Visual.IsVisibleProperty, "IsHistory");
        pages.Children.Add(historyPage);

        var historyTitles = new StackPanel();
        historyPage.Children.Add(historyTitles);
        var historyHeading = new TextBlock { Text = "Historik", Classes = { "Heading" } };
        AutomationProperties.SetHeadingLevel(historyHeading, 1);
        historyTitles.Children.Add(historyHeading);
        historyTitles.Children.Add(new TextBlock
        {
            Text = "Hvad der er sket, fortalt i almindeligt sprog.",
            Classes = { "Secondary" },
            Margin = new Thickness(0, 6, 0, 0)
        });

        var history = new ItemsControl();
        BindPath(history, ItemsControl.ItemsSourceProperty, "History");
        // History entries are rendered as cards built by BuildEntryCard, one per
        // DesktopHistoryItem.
        history.ItemTemplate = CreateTemplate<DesktopHistoryItem>(BuildEntryCard);
        historyPage.Children.Add(history);

        // Settings page
        var settingsView = new SettingsPanel { Name = "SettingsView" };
        nameScope.Register("SettingsView", settingsView);
        BindPath(settingsView, Visual.IsVisibleProperty, "IsSettings");
        pages.Children.Add(settingsView);

        // Scroll cue
        var scrollCue = new Border
        {
            Name = "ScrollCue",
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12, 4, 12, 4),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1)
        };
        // Sharing row 0 with the scroller, and being added after it, places the cue on top of the
        // scrolled content at the bottom left. It starts hidden, and nothing in this builder shows
        // it; only code that finds it by name can change that.
        Grid.SetRow(scrollCue, 0);
        nameScope.Register("ScrollCue", scrollCue);
        BindResource(scrollCue, Border.BackgroundProperty, "RaisedBrush");
        BindResource(scrollCue, Border.BorderBrushProperty, "BorderBrush");
        AutomationProperties.SetAccessibilityView(scrollCue, AccessibilityView.Raw);
        scrollCue.Child = new TextBlock { Text = "↓  Mere nedenfor", Classes = { "Secondary" } };
        contentGrid.Children.Add(scrollCue);

        // Status message
        var statusBar = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 12, 0, 0)
        };
        // Row 1 of the content grid sits below the scroller, so a visible status message never
        // covers page content.
        Grid.SetRow(statusBar, 1);
        BindResource(statusBar, Border.BackgroundProperty, "PanelBrush");
        BindResource(statusBar, Border.BorderBrushProperty, "BorderBrush");
        BindPath(statusBar, Visual.IsVisibleProperty, "HasStatusMessage");
        // The Error class is added while StatusIsError is true and removed when it is false,
        // letting styles change the bar's look without a second control.
        statusBar.BindClass("Error", new ReflectionBinding("StatusIsError"), null);
        contentGrid.Children.Add(statusBar);

        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        statusBar.Child = statusGrid;

        var statusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(statusText, TextBlock.TextProperty, "StatusMessage");
        // Status text changes are announced politely to screen readers, because the bar can appear
        // while the user is focused elsewhere.
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);
        statusGrid.Children.Add(statusText);

        var dismissButton = new Button { Content = "Luk", Classes = { "Ghost" } };
        Grid.SetColumn(dismissButton, 1);
        AutomationProperties.SetName(dismissButton, "Luk statusbesked");
        // Dismissing goes through the view model command, and the bar hides only when
        // HasStatusMessage turns false.
        BindPath(dismissButton, Button.CommandProperty, "DismissStatusCommand");
        statusGrid.Children.Add(dismissButton);

        // The scope is attached only after every Register call, and Complete runs last because a
        // completed NameScope accepts no further registrations.
        NameScope.SetNameScope(window, nameScope);
        nameScope.Complete();
    }

    private static Button CreateNavButton(string text, string activePath, string page)
    {
        // The page key travels as the CommandParameter, so one NavigateCommand serves every
        // navigation button.
        var button = new Button { Content = text, CommandParameter = page, Classes = { "Nav" } };
        // BindClass with a null anchor toggles the Active class from the named boolean path on the
        // view model.
        button.BindClass("Active", new ReflectionBinding(activePath), null);
        BindPath(button, Button.CommandProperty, "NavigateCommand");
        return button;
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, string? stringFormat = null)
    {
        // Passing null as StringFormat leaves the value unformatted; a non-null format such as
        // "Version {0}" is applied to the bound value.
        target.Bind(property, new ReflectionBinding(path) { StringFormat = stringFormat });
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // GetResourceObservable resolves the key from the control's position in the tree and
        // pushes a new value whenever that resource changes, so the brush follows resource updates
        // after construction.
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Every item gets a fresh control tree from the builder, because one control cannot sit in two
    /// places in the tree. The template matches only items of type T.
    /// </summary>
    private static FuncDataTemplate<T> CreateTemplate<T>(Func<Control> build)
    {
        // The lambda ignores both the item and the name scope FuncDataTemplate supplies, so a
        // builder gets no item argument; the data a built control shows has to come from bindings
        // to the DataContext the items control assigns to each item's container.
        return new FuncDataTemplate<T>((_, _) => build());
    }
}
