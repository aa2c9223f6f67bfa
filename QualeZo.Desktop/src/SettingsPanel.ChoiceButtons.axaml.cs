/*
 * Builds in code the buttons that the settings panel shows for each choice. A data template makes
 * one setting-choice button per item, and a second builder makes a simpler profile button. Each
 * button binds its text and selected state to its item. Its command binds to a command on the
 * panel's DataContext, reached through the SettingsRoot element, and the item itself is passed as
 * the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace QualeZo.Desktop;

public sealed partial class SettingsPanel : UserControl
{
    /// <summary>
    /// The template ignores its item and namespace arguments and returns a new button each time.
    /// All bindings on the button resolve later against the item, which becomes its DataContext.
    /// </summary>
    private IDataTemplate CreateSettingChoiceTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateSettingChoiceButton());

    /// <summary>
    /// The command lives on the panel's DataContext, not the item's, so the binding reaches it
    /// through the element named SettingsRoot. Code-built templates have no name scope of their
    /// own, so the element is looked up in the panel's name scope and used as the binding source.
    /// </summary>
    private ReflectionBinding BindToSettingsRoot(string path) => new(path)
    {
        Source = this.FindControl<Control>("SettingsRoot"),
    };

    private Button CreateSettingChoiceButton()
    {
        var button = new Button();
        button.Classes.Add("Choice");
        // Adds or removes the Selected style class as the item's Selected value changes, so styles
        // can mark the chosen button.
        button.BindClass("Selected", new ReflectionBinding("Selected"), null!);
        button.Margin = new Thickness(0, 0, 0, 8);
        button.Bind(AutomationProperties.NameProperty, new ReflectionBinding("AccessibleName"));
        button.Bind(Button.CommandProperty, BindToSettingsRoot("DataContext.ChooseCartridgeSettingCommand"));
        // A path-less binding resolves to the DataContext itself, so the command receives the
        // whole item.
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 14,
        };
        button.Content = grid;

        var labels = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(labels);

        var name = new TextBlock();
        labels.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        name.FontWeight = FontWeight.SemiBold;
        name.TextWrapping = TextWrapping.Wrap;

        var detail = new TextBlock();
        labels.Children.Add(detail);
        detail.Bind(TextBlock.TextProperty, new ReflectionBinding("Detail"));
        detail.Classes.Add("Secondary");
        // Hiding the detail line when HasDetail is false keeps items without detail from getting
        // an empty line plus the stack's 4-pixel spacing.
        detail.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasDetail"));
        detail.TextWrapping = TextWrapping.Wrap;

        var selectedMark = new TextBlock();
        grid.Children.Add(selectedMark);
        // Column 1 is Auto-sized, so the mark takes only its own width and the labels fill the
        // star column.
        Grid.SetColumn(selectedMark, 1);
        selectedMark.Text = "VALGT";
        selectedMark.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Selected"));
        selectedMark.FontSize = 11;
        selectedMark.FontWeight = FontWeight.Bold;
        // Binding to the resource observable rather than reading it once lets the brush follow
        // later changes to IconAccentBrush.
        selectedMark.Bind(TextBlock.ForegroundProperty, selectedMark.GetResourceObservable("IconAccentBrush"));
        selectedMark.VerticalAlignment = VerticalAlignment.Center;

        return button;
    }

    private Button CreateProfileChoiceButton()
    {
        var button = new Button();
        button.Classes.Add("Choice");
        button.Bind(Button.ContentProperty, new ReflectionBinding("Name"));
        button.Margin = new Thickness(0, 0, 0, 8);
        // Uses the same pattern as the setting button, with the item passed to the profile
        // command.
        button.Bind(Button.CommandProperty, BindToSettingsRoot("DataContext.SelectCartridgeProfileCommand"));
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        return button;
    }
}
