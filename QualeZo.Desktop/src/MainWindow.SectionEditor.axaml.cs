/*
 * Builds, in code rather than markup, the editor for one dashboard section: a header row with an
 * editable title, a hide checkbox and up/down buttons, then the section's button editors and two
 * action buttons. Every value comes from a reflection binding resolved at runtime against the
 * control's DataContext, so one tree shape serves whichever section object it is given. Commands
 * are read from the window's DataContext, and each one receives the section itself as its
 * parameter, so one window-level command handles every section.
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
using QualeZo.Desktop.ViewModels;

namespace QualeZo.Desktop {
    public sealed partial class MainWindow : Window {

        /// <summary>
        /// Static and takes no section, so every binding below stays unresolved until the host
        /// assigns a DataContext to the returned panel.
        /// </summary>
        private static Control CreateSectionEditor() {
            StackPanel section = new StackPanel();
            section.Spacing = 10;
            section.Margin = new Thickness(0, 4, 0, 12);

            Grid header = new Grid();
            section.Children.Add(header);
            // The star column takes whatever width the auto column, sized to the tools panel,
            // leaves over, so the title box stretches and the tools stay at their natural width.
            header.ColumnDefinitions = new ColumnDefinitions() {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            };
            header.ColumnSpacing = 8;

            TextBox title = new TextBox();
            header.Children.Add(title);
            // Two-way, so typing writes straight back to Name, and the automation names formatted
            // from Name below change with it.
            title.Bind(TextBox.TextProperty, new ReflectionBinding("Name") {
                Mode = BindingMode.TwoWay,
            });
            title.FontWeight = FontWeight.SemiBold;
            title.FontSize = 16;
            title.Padding = new Thickness(10, 6, 10, 6);
            title.PlaceholderText = "Overskrift";
            AutomationProperties.SetName(title, "Sektionens overskrift");
            AutomationProperties.SetHelpText(title, "Rediger navnet og vælg Gem layout for at gemme.");

            StackPanel tools = new StackPanel();
            header.Children.Add(tools);
            Grid.SetColumn(tools, 1);
            tools.Orientation = Orientation.Horizontal;
            tools.Spacing = 4;

            CheckBox hidden = new CheckBox();
            tools.Children.Add(hidden);
            hidden.Content = "Skjul titel og knapper";
            hidden.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("Hidden") {
                Mode = BindingMode.TwoWay,
            });
            hidden.VerticalAlignment = VerticalAlignment.Center;
            hidden.Margin = new Thickness(0, 0, 8, 0);
            // Formatting the section name into the accessible names lets screen readers tell apart
            // the identical controls repeated for each section.
            hidden.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Name") {
                StringFormat = "Skjul sektionen {0}",
            });

            Button moveUp = new Button();
            tools.Children.Add(moveUp);
            moveUp.Classes.Add("Ghost");
            moveUp.Content = "↑";
            moveUp.Width = 40;
            // Enabling follows CanMoveUp directly, separate from whatever the command itself
            // reports, so the button greys out for the first section.
            moveUp.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanMoveUp"));
            moveUp.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Name") {
                StringFormat = "Flyt sektionen {0} op",
            });
            // The command lives on the window's view model, not on the section, so it is reached
            // through the enclosing MainWindow; outside a MainWindow the button has no command.
            moveUp.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.MoveSectionUpCommand") {
                RelativeSource = WindowAncestor(),
            });
            // A binding with no path yields the DataContext itself, so the command is handed this
            // section object.
            moveUp.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            Button moveDown = new Button();
            tools.Children.Add(moveDown);
            moveDown.Classes.Add("Ghost");
            moveDown.Content = "↓";
            moveDown.Width = 40;
            // Same pattern as moving up, driven by CanMoveDown so the last section cannot move
            // further down.
            moveDown.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanMoveDown"));
            moveDown.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Name") {
                StringFormat = "Flyt sektionen {0} ned",
            });
            moveDown.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.MoveSectionDownCommand") {
                RelativeSource = WindowAncestor(),
            });
            moveDown.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            ItemsControl buttons = new ItemsControl();
            section.Children.Add(buttons);
            buttons.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Buttons"));
            // Both template arguments are ignored; each DashboardButtonViewModel gets a freshly
            // built editor, and its bindings resolve against that item, not the section.
            buttons.ItemTemplate = new FuncDataTemplate<DashboardButtonViewModel>((_, _) => BuildDashboardButtonEditor());

            Button newButton = new Button();
            section.Children.Add(newButton);
            newButton.Classes.Add("Ghost");
            newButton.HorizontalAlignment = HorizontalAlignment.Left;
            newButton.Content = "+ Ny knap";
            newButton.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Name") {
                StringFormat = "Opret ny knap under {0}",
            });
            // Passing the section as parameter tells the window-level command which section the
            // new button belongs under.
            newButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.NewWorkflowCommand") {
                RelativeSource = WindowAncestor(),
            });
            newButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            Button removeEmpty = new Button();
            section.Children.Add(removeEmpty);
            removeEmpty.Classes.Add("Ghost");
            removeEmpty.Classes.Add("Danger");
            removeEmpty.HorizontalAlignment = HorizontalAlignment.Left;
            removeEmpty.Content = "Slet tom titel";
            // Shown only while IsEmpty is true, so this removal is offered only for sections with
            // nothing in them.
            removeEmpty.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsEmpty"));
            removeEmpty.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Name") {
                StringFormat = "Slet den tomme sektion {0}",
            });
            removeEmpty.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.RemoveEmptySectionCommand") {
                RelativeSource = WindowAncestor(),
            });
            removeEmpty.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            // The panel is returned without a parent, so the caller places it in the visual tree.
            return section;
        }
    }
}
