/*
 * Builds the item templates and items panel used to show video items as clickable buttons in
 * MainWindow lists. BuildVodCard makes a poster-and-title card and BuildRelatedItem makes a
 * single-line title row. The data templates call these builders, so each data item gets its own
 * controls. Each button carries its bound item in Tag and sends clicks to RelatedClick, so both
 * layouts share one click path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace MineLin.Desktop
{
    public partial class MainWindow : Window
    {
        IDataTemplate CreateVodCardTemplate()
        {
            // Both template arguments are ignored, and a new control tree is built for each item.
            // The bindings then resolve against the DataContext that the items control assigns.
            return new FuncDataTemplate<object>((_, _) => BuildVodCard());
        }

        static ITemplate<Panel?> CreateHorizontalItemsPanel()
        {
            // The factory returns a new StackPanel on each call, so every list gets its own panel
            // instance.
            return new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });
        }

        IDataTemplate CreateRelatedItemTemplate()
        {
            return new FuncDataTemplate<object>((_, _) => BuildRelatedItem());
        }

        Control BuildVodCard()
        {
            var button = new Button
            {
                Width = 155,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 14, 8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Binding to the resource observable keeps the background in step with any later
            // change to the AppCardBrush resource.
            button.Bind(Button.BackgroundProperty, button.GetResourceObservable("AppCardBrush"));
            // A path-less Binding puts the whole data item in Tag, which lets the shared click
            // handler tell which item was picked.
            button.Bind(Button.TagProperty, new Binding());
            button.AddHandler(Button.ClickEvent, RelatedClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var panel = new StackPanel();

            var poster = new Poster { Height = 205 };
            // Items shown with this card are expected to expose Poster and Title properties.
            poster.Bind(Poster.UrlProperty, new Binding("Poster"));
            panel.Children.Add(poster);

            var title = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 48,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(10)
            };
            // MaxHeight limits a wrapped title to the lines that fit within 48 units, so long
            // titles don't stretch the card.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            button.Content = panel;
            return button;
        }

        Control BuildRelatedItem()
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 4),
                Background = new SolidColorBrush(Color.FromUInt32(0x1FFFFFFF))
            };
            button.Bind(Button.TagProperty, new Binding());
            button.AddHandler(Button.ClickEvent, RelatedClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var title = new TextBlock
            {
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The title stays on one line and is cut with an ellipsis, unlike the wrapping card
            // title.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            button.Content = title;
            return button;
        }
    }
}
