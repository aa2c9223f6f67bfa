/*
 * Builds in code the card that shows and edits one dashboard button: a header with icon, name,
 * detail and edit/move buttons, and a settings panel below it that can be collapsed. Every control
 * binds by reflection to properties of the card's DataContext item, such as Name, IsExpanded or
 * Hidden, so the methods only build the tree and hold no state; each call returns a new set of
 * controls. Commands that change the list, such as moving, duplicating, deleting or editing, are
 * taken from the enclosing MainWindow's DataContext through RootCommand, while the expand toggle
 * uses the item's own command.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LorroVel.ModuleContracts;

namespace QualeZo.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The header is added before the settings so it sits on top; the settings stay in the tree and
    /// are only hidden through IsExpanded, so expanding a card does not rebuild anything.
    /// </summary>
    private static Control BuildDashboardButtonEditor()
    {
        var card = new Border
        {
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 8)
        };
        card.Classes.Add("Card");

        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        content.Children.Add(BuildDashboardButtonHeader());
        content.Children.Add(BuildDashboardButtonSettings());

        return card;
    }

    private static Control BuildDashboardButtonHeader()
    {
        // Column widths: a fixed 40 holds the 38-wide icon frame, the star column gives the titles
        // all leftover width so the detail text can wrap, and Auto sizes the action buttons to
        // their content.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*,Auto"),
            ColumnSpacing = 12
        };

        var iconFrame = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(10)
        };
        // GetResourceObservable keeps the background following the resource, so a theme change
        // repaints the frame without rebuilding the card.
        iconFrame.Bind(Border.BackgroundProperty, iconFrame.GetResourceObservable("SoftAccentBrush"));
        header.Children.Add(iconFrame);

        // A Grid with no rows or columns stacks the symbol and the image in one cell; the two
        // IsVisible bindings on ShowExecutableIcon are opposites, so only one shows at a time.
        var iconHost = new Grid();
        iconFrame.Child = iconHost;

        var symbol = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 18
        };
        symbol.Bind(TextBlock.TextProperty, new ReflectionBinding("IconSymbol"));
        symbol.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!ShowExecutableIcon"));
        symbol.Bind(TextBlock.ForegroundProperty, symbol.GetResourceObservable("IconAccentBrush"));
        // The icon is decorative and is kept out of the automation tree; screen readers get the
        // item through the name text and the buttons' automation names.
        AutomationProperties.SetAccessibilityView(symbol, AccessibilityView.Raw);
        iconHost.Children.Add(symbol);

        var executableIcon = new Image
        {
            Width = 26,
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        executableIcon.Bind(Image.SourceProperty, new ReflectionBinding("IconBitmap"));
        executableIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowExecutableIcon"));
        AutomationProperties.SetAccessibilityView(executableIcon, AccessibilityView.Raw);
        iconHost.Children.Add(executableIcon);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        var nameText = new TextBlock { FontWeight = FontWeight.SemiBold };
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        titles.Children.Add(nameText);

        var detailText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detailText.Bind(TextBlock.TextProperty, new ReflectionBinding("Detail"));
        detailText.Classes.Add("Secondary");
        titles.Children.Add(detailText);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
        Grid.SetColumn(actions, 2);
        header.Children.Add(actions);

        // Unlike the move buttons, this command is bound on the item itself, so it only changes
        // that card's expanded state.
        var editButton = CreateCardGhostButton("Rediger", "Rediger {0}");
        editButton.Bind(Button.CommandProperty, new ReflectionBinding("ToggleExpandedCommand"));
        actions.Children.Add(editButton);

        var moveUpButton = CreateCardGhostButton("↑", "Flyt knappen {0} op");
        moveUpButton.Width = 40;
        // Enablement comes from the item's CanMoveUp rather than from the command, so the item
        // alone decides when the button is greyed out.
        moveUpButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanMoveUp"));
        // The move commands live on the window's view model, not on the item, so the binding walks
        // up to the enclosing MainWindow; the empty binding passes the whole item as parameter.
        moveUpButton.Bind(Button.CommandProperty, RootCommand("MoveDashboardButtonUpCommand"));
        moveUpButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        actions.Children.Add(moveUpButton);

        var moveDownButton = CreateCardGhostButton("↓", "Flyt knappen {0} ned");
        moveDownButton.Width = 40;
        moveDownButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanMoveDown"));
        moveDownButton.Bind(Button.CommandProperty, RootCommand("MoveDashboardButtonDownCommand"));
        moveDownButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        actions.Children.Add(moveDownButton);

        return header;
    }

    private static Control BuildDashboardButtonSettings()
    {
        var settings = new StackPanel { Spacing = 10 };
        // Everything below the header, including the workflow buttons, is shown only while
        // IsExpanded is true.
        settings.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsExpanded"));

        // Three equal star columns share the width between the pickers, and the Auto column keeps
        // the checkbox at its natural size.
        var options = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,Auto"),
            ColumnSpacing = 10
        };
        settings.Children.Add(options);

        options.Children.Add(CreateOptionPicker("Overskrift", "SectionOptions", "SelectedSection", "Overskrift", 0));
        options.Children.Add(CreateOptionPicker("Bredde", "WidthOptions", "SelectedWidth", "Knapbredde", 1));
        options.Children.Add(CreateOptionPicker("Ikon", "IconOptions", "SelectedIcon", "Knapikon", 2));

        var hiddenCheckBox = new CheckBox
        {
            Content = "Skjul",
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetColumn(hiddenCheckBox, 3);
        // TwoWay so that ticking the box writes Hidden back to the item, not just reads it.
        hiddenCheckBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("Hidden") { Mode = BindingMode.TwoWay });
        options.Children.Add(hiddenCheckBox);

        var customIconBox = new TextBox { PlaceholderText = "mdi:star" };
        // Shown only when ShowCustomIcon is true; the placeholder shows the expected "mdi:" form
        // of the icon name.
        customIconBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowCustomIcon"));
        customIconBox.Bind(TextBox.TextProperty, new ReflectionBinding("CustomIcon") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(customIconBox, "Brugerdefineret MDI-ikon");
        settings.Children.Add(customIconBox);

        var workflowActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        // The workflow buttons are hidden while IsDefault is true, so those items offer no edit,
        // duplicate or delete.
        workflowActions.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsDefault"));
        settings.Children.Add(workflowActions);

        var editWorkflowButton = CreateCardGhostButton("Rediger navn og handlinger", "Rediger navn og handlinger for {0}");
        editWorkflowButton.Bind(Button.CommandProperty, RootCommand("EditWorkflowCommand"));
        // Edit receives only WorkflowId, whereas duplicate and delete below receive the whole
        // item, so the three root commands take parameters of different types.
        editWorkflowButton.Bind(Button.CommandParameterProperty, new ReflectionBinding("WorkflowId"));
        workflowActions.Children.Add(editWorkflowButton);

        var duplicateButton = CreateCardGhostButton("Duplikér", "Duplikér {0}");
        duplicateButton.Bind(Button.CommandProperty, RootCommand("DuplicateWorkflowCommand"));
        duplicateButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        workflowActions.Children.Add(duplicateButton);

        var deleteButton = CreateCardGhostButton("Slet", "Slet {0}");
        deleteButton.Classes.Add("Danger");
        deleteButton.Bind(Button.CommandProperty, RootCommand("DeleteWorkflowCommand"));
        deleteButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        workflowActions.Children.Add(deleteButton);

        return settings;
    }

    /// <summary>
    /// The column is set on the outer panel because the panel, not the ComboBox, is the child of
    /// the options grid; DisplayMemberBinding shows each option's Name, and the TwoWay SelectedItem
    /// binding writes the choice back to the path given in selectedPath.
    /// </summary>
    private static Control CreateOptionPicker(string label, string itemsPath, string selectedPath, string automationName, int column)
    {
        var panel = new StackPanel { Spacing = 4 };
        Grid.SetColumn(panel, column);

        var caption = new TextBlock { Text = label };
        caption.Classes.Add("Secondary");
        panel.Children.Add(caption);

        var picker = new ComboBox
        {
            DisplayMemberBinding = new ReflectionBinding("Name")
        };
        picker.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(itemsPath));
        picker.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding(selectedPath) { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(picker, automationName);
        panel.Children.Add(picker);

        return panel;
    }

    /// <summary>
    /// The automation name is bound to the item's Name through the format string, so a symbol-only
    /// button still gets a spoken name: for an item named "Kaffe", "Flyt knappen {0} op" becomes
    /// "Flyt knappen Kaffe op".
    /// </summary>
    private static Button CreateCardGhostButton(object content, string automationNameFormat)
    {
        var button = new Button { Content = content };
        button.Classes.Add("Ghost");
        button.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Name") { StringFormat = automationNameFormat });
        return button;
    }

    /// <summary>
    /// Binds to a command on the window's DataContext by name. Code-built templates have no name
    /// scope of their own, so the window is found as the nearest MainWindow ancestor, not by name.
    /// </summary>
    private static ReflectionBinding RootCommand(string commandName)
    {
        // The path is prefixed with DataContext because the source is the window itself; for
        // "EditWorkflowCommand" the binding reads MainWindow.DataContext.EditWorkflowCommand.
        return new ReflectionBinding("DataContext." + commandName) { RelativeSource = WindowAncestor() };
    }

    /// <summary>
    /// A new RelativeSource is created on each call, so no binding shares one with another.
    /// </summary>
    private static RelativeSource WindowAncestor() =>
        new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) };
}
