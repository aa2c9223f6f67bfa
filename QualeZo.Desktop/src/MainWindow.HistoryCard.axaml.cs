/*
 * Builds an entry card whose four text blocks bind by property name to Title, Description,
 * TechnicalDetails and Time on the card's inherited DataContext, so the static method returns an
 * empty layout that fills in once a data item is assigned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace QualeZo.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each call returns a fresh control tree, so separate cards share no controls or state.
    /// </summary>
    private static Control BuildEntryCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(16, 13, 16, 13)
        };
        card.Classes.Add("Card");

        // The star column gives the text stack all remaining width so description and details can
        // wrap, while the Auto column shrinks to the time's width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        card.Child = grid;

        var texts = new StackPanel();
        grid.Children.Add(texts);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var description = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("Secondary");
        texts.Children.Add(description);

        var technicalDetails = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        technicalDetails.Bind(TextBlock.TextProperty, new Binding("TechnicalDetails"));
        technicalDetails.Classes.Add("Secondary");
        texts.Children.Add(technicalDetails);

        var time = new TextBlock();
        // Column 1 places the time at the right edge; the text stack stays in the default column
        // 0.
        Grid.SetColumn(time, 1);
        time.Bind(TextBlock.TextProperty, new Binding("Time"));
        time.Classes.Add("Secondary");
        grid.Children.Add(time);

        return card;
    }
}
