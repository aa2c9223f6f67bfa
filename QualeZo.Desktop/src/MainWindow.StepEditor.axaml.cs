/*
 * Builds in code the visual for one step in a step list, instead of loading it from markup. Every
 * binding is a ReflectionBinding, resolved by name at run time against the step view model the
 * item is given as its DataContext. The exceptions are move and remove, which bind to commands on
 * the window's view model and pass the step itself as the parameter. BuildStepItem assembles a
 * marker and a card. The helpers below it create the repeated pieces: ghost buttons, field panels,
 * labels and option pickers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using QualeZo.Desktop.ViewModels;

namespace QualeZo.Desktop;

public sealed partial class MainWindow : Window
{
    // Kort for én handling i listen: markør i venstre kolonne, kortet i højre.
    private static Control BuildStepItem()
    {
        // The fixed 32-unit column leaves room for the 28-unit marker. The star column gives the
        // card the remaining width, and the bottom margin of 10 separates consecutive steps.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,*"),
            Margin = new Thickness(0, 0, 0, 10)
        };

        var marker = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            VerticalAlignment = VerticalAlignment.Top
        };
        // Binding to the resource observable rather than reading the brush once lets the marker
        // follow later changes to SoftAccentBrush.
        marker.Bind(Border.BackgroundProperty, marker.GetResourceObservable("SoftAccentBrush"));
        var markerText = new TextBlock
        {
            Text = "•",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        markerText.Bind(TextBlock.ForegroundProperty, markerText.GetResourceObservable("AccentBrush"));
        marker.Child = markerText;
        root.Children.Add(marker);

        var card = new Border { Padding = new Thickness(14) };
        Grid.SetColumn(card, 1);
        card.Classes.Add("Card");
        root.Children.Add(card);

        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        // Overskrift med titel, detalje og knapper
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(header);

        var titles = new StackPanel();
        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
        titles.Children.Add(title);
        var detail = new TextBlock { Margin = new Thickness(0, 3, 0, 0) };
        detail.Bind(TextBlock.TextProperty, new ReflectionBinding("Detail"));
        detail.Classes.Add("Secondary");
        titles.Children.Add(detail);
        header.Children.Add(titles);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        Grid.SetColumn(buttons, 1);
        header.Children.Add(buttons);

        var moveUp = CreateGhostButton("↑", "Flyt handlingen {0} op");
        // The up button is enabled only while the step reports CanMoveUp.
        moveUp.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanMoveUp"));
        BindRootCommand(moveUp, "DataContext.MoveStepUpCommand");
        buttons.Children.Add(moveUp);

        var moveDown = CreateGhostButton("↓", "Flyt handlingen {0} ned");
        moveDown.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanMoveDown"));
        BindRootCommand(moveDown, "DataContext.MoveStepDownCommand");
        buttons.Children.Add(moveDown);

        var toggle = CreateGhostButton("⌃", "Vis eller skjul handlingen {0}");
        // Expanding is handled by the step's own command, so unlike move and remove it needs no
        // root lookup and no parameter.
        toggle.Bind(Button.CommandProperty, new ReflectionBinding("ToggleExpandedCommand"));
        buttons.Children.Add(toggle);

        // Udvidet redigering
        var editor = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
        };
        // The whole editing grid is hidden unless the step's IsExpanded is true, so collapsed
        // steps show only the header.
        editor.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsExpanded"));
        content.Children.Add(editor);

        // A null visibility path means this panel is always shown and gets no top margin.
        var targetPanel = CreateFieldPanel(0, 0, null);
        var kindLabel = new TextBlock();
        kindLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("KindLabel"));
        kindLabel.Classes.Add("Secondary");
        targetPanel.Children.Add(kindLabel);
        targetPanel.Children.Add(CreateOptionPicker("TargetOptions", "SelectedTarget", "DisplayName", "Enhed eller app"));
        editor.Children.Add(targetPanel);

        var actionPanel = CreateFieldPanel(0, 1, null);
        actionPanel.Children.Add(CreateSecondaryLabel("Handling"));
        actionPanel.Children.Add(CreateOptionPicker("ActionOptions", "SelectedAction", "Name", "Handling"));
        editor.Children.Add(actionPanel);

        // The input and display panels share row 1, column 0, and each appears only when its own
        // flag is true.
        var inputPanel = CreateFieldPanel(1, 0, "ShowInput");
        inputPanel.Children.Add(CreateSecondaryLabel("Input"));
        var inputPicker = CreateOptionPicker("InputOptions", "SelectedInput", "DisplayName", "TV-input");
        // Caps the drop-down at 300 units, so a long input list scrolls instead of growing past
        // that.
        inputPicker.MaxDropDownHeight = 300;
        inputPanel.Children.Add(inputPicker);
        editor.Children.Add(inputPanel);

        var displayPanel = CreateFieldPanel(1, 0, "ShowDisplay");
        displayPanel.Children.Add(CreateSecondaryLabel("Skærm"));
        displayPanel.Children.Add(CreateOptionPicker("DisplayOptions", "SelectedDisplay", "DisplayName", "Skærm"));
        editor.Children.Add(displayPanel);

        var pathPanel = CreateFieldPanel(2, 0, "ShowCustomPath");
        // The path field spans both columns because a file path needs the full width.
        Grid.SetColumnSpan(pathPanel, 2);
        pathPanel.Children.Add(CreateSecondaryLabel("Sti til .exe"));
        var pathBox = new TextBox { PlaceholderText = "C:\\Program Files\\…\\app.exe" };
        // TextBox.Text binds two-way by default in Avalonia, so typed text is written back to
        // CustomExecutablePath.
        pathBox.Bind(TextBox.TextProperty, new ReflectionBinding("CustomExecutablePath"));
        AutomationProperties.SetName(pathBox, "Sti til programfil");
        pathPanel.Children.Add(pathBox);
        editor.Children.Add(pathPanel);

        var remove = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0),
            Content = "Fjern"
        };
        // Row 3 sits below the path panel. The remove button's top margin of 12 separates it
        // from the fields above.
        Grid.SetRow(remove, 3);
        Grid.SetColumn(remove, 0);
        remove.Classes.Add("Danger");
        // The step title fills {0}, so a step titled "TV" gets the name "Fjern handlingen TV".
        remove.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Title") { StringFormat = "Fjern handlingen {0}" });
        BindRootCommand(remove, "DataContext.RemoveStepCommand");
        editor.Children.Add(remove);

        return root;
    }

    /// <summary>
    /// Creates a narrow, 40-wide icon button whose accessible name is the step title inserted into
    /// automationFormat at {0}.
    /// </summary>
    private static Button CreateGhostButton(string content, string automationFormat)
    {
        var button = new Button { Content = content, Width = 40 };
        button.Classes.Add("Ghost");
        button.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Title") { StringFormat = automationFormat });
        return button;
    }

    /// <summary>
    /// Wires a button to a window-level command while still telling that command which step it acts
    /// on.
    /// </summary>
    private static void BindRootCommand(Button button, string commandPath)
    {
        // The command lives on the window's view model, not on the step, so it is resolved through
        // the enclosing MainWindow, whose DataContext holds these commands.
        button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath) { RelativeSource = WindowAncestor() });
        // A path-less binding yields the DataContext itself, so the command parameter is this
        // step's view model.
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
    }

    /// <summary>
    /// Places a vertical field panel in the given editor cell. Conditional panels get a 12-unit top
    /// margin and are shown only while the named property is true.
    /// </summary>
    private static StackPanel CreateFieldPanel(int row, int column, string? visibilityPath)
    {
        var panel = new StackPanel { Spacing = 6 };
        Grid.SetRow(panel, row);
        Grid.SetColumn(panel, column);
        if (visibilityPath != null)
        {
            panel.Margin = new Thickness(0, 12, 0, 0);
            panel.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
        }
        return panel;
    }

    /// <summary>
    /// Creates a fixed-text caption styled with the Secondary class.
    /// </summary>
    private static TextBlock CreateSecondaryLabel(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("Secondary");
        return label;
    }

    /// <summary>
    /// Creates a combo box bound by property names. itemsPath supplies the choices, selectedPath
    /// holds the chosen item, and displayPath picks the text shown for each item.
    /// </summary>
    private static ComboBox CreateOptionPicker(string itemsPath, string selectedPath, string displayPath, string automationName)
    {
        var picker = new ComboBox();
        picker.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(itemsPath));
        // SelectedItem binds two-way by default in Avalonia, so the user's choice is written back
        // to the step.
        picker.Bind(ComboBox.SelectedItemProperty, new ReflectionBinding(selectedPath));
        // For example, target options show each item's DisplayName, while action options show
        // Name.
        picker.DisplayMemberBinding = new ReflectionBinding(displayPath);
        AutomationProperties.SetName(picker, automationName);
        return picker;
    }
}
