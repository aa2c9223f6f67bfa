/*
 * Builds two item layouts in code: a card that marks an item as coming from Home Assistant, and a
 * detail row showing an image or a fallback glyph. Each call returns a new control tree. Its text
 * and icon come from reflection bindings on the inherited DataContext, so the item must expose
 * Name and Secondary, or Name, Detail, Icon and HasIcon. A misspelled property name is not caught
 * at compile time; it only leaves the value empty at runtime. Brushes come from
 * GetResourceObservable, so colors follow resource changes such as a theme switch instead of being
 * fixed when the tree is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace QualeZo.Desktop;

public sealed partial class MainWindow : Window
{
    private static Control BuildHomeAssistantCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(16, 13, 16, 13)
        };
        card.Classes.Add("Card");

        // The columns are a fixed 46-pixel slot for the 40-pixel icon box, a star column for the
        // name and secondary text that takes the leftover width, and an Auto column sized to the
        // source label.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("46,*,Auto"),
            ColumnSpacing = 12
        };
        card.Child = grid;

        var iconBox = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(10)
        };
        iconBox.Bind(Border.BackgroundProperty, iconBox.GetResourceObservable("SoftAccentBrush"));
        grid.Children.Add(iconBox);

        var glyph = new TextBlock
        {
            Text = "▣",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 20
        };
        glyph.Bind(TextBlock.ForegroundProperty, glyph.GetResourceObservable("IconAccentBrush"));
        // The Raw view keeps the decorative glyph out of the automation tree, so screen readers
        // announce only the text.
        AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
        iconBox.Child = glyph;

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        // With no DataContext the binding has nothing to resolve, and the name stays empty.
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        texts.Children.Add(name);

        var secondary = new TextBlock();
        secondary.Bind(TextBlock.TextProperty, new ReflectionBinding("Secondary"));
        secondary.Classes.Add("Secondary");
        texts.Children.Add(secondary);

        var source = new TextBlock
        {
            Text = "Home Assistant",
            VerticalAlignment = VerticalAlignment.Center
        };
        source.Classes.Add("Secondary");
        Grid.SetColumn(source, 2);
        grid.Children.Add(source);

        return card;
    }

    private static Control BuildDetailRow()
    {
        var row = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 0, 0, 6)
        };
        row.Bind(Border.BackgroundProperty, row.GetResourceObservable("PanelBrush"));

        // The two columns are a 42-pixel slot holding the 36-pixel icon box, and a star column for
        // the text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("42,*"),
            ColumnSpacing = 12
        };
        row.Child = grid;

        var iconBox = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8)
        };
        iconBox.Bind(Border.BackgroundProperty, iconBox.GetResourceObservable("RaisedBrush"));
        grid.Children.Add(iconBox);

        // Both the image and the glyph sit in this grid's single cell. Their opposite visibility
        // bindings ensure only one is shown at a time.
        var iconGrid = new Grid();
        iconBox.Child = iconGrid;

        var image = new Image
        {
            Width = 26,
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        image.Bind(Image.SourceProperty, new ReflectionBinding("Icon"));
        image.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasIcon"));
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
        iconGrid.Children.Add(image);

        var glyph = new TextBlock
        {
            Text = "▣",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The leading "!" negates HasIcon. The glyph therefore appears only when there is no icon
        // to show.
        glyph.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasIcon"));
        glyph.Bind(TextBlock.ForegroundProperty, glyph.GetResourceObservable("SecondaryTextBrush"));
        AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
        iconGrid.Children.Add(glyph);

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        texts.Children.Add(name);

        var detail = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // Wrapping lets a long detail grow the row's height instead of being clipped at the star
        // column's width.
        detail.Bind(TextBlock.TextProperty, new ReflectionBinding("Detail"));
        detail.Classes.Add("Secondary");
        texts.Children.Add(detail);

        return row;
    }
}
