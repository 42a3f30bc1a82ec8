/*
 * Builds one row of the episode list as a two-column grid, a fixed 64-wide label column in the
 * accent colour and a wrapping title column, with the row's own item kept in its Tag for the tap
 * handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace MineLin.Desktop
{
    public partial class MainWindow : Window
    {
        Control BuildEpisodeRow()
        {
            // The transparent background makes the whole row hit-testable, so a tap on empty space
            // between the texts still counts.
            var panel = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("64,*"),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 3, 0, 3)
            };
            // Direct and Bubble together catch taps on the grid itself and taps rising from either
            // text block.
            panel.AddHandler(InputElement.TappedEvent, PanelEpisodeTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // A path-less binding gives Tag the row's whole data context.
            panel.Bind(Control.TagProperty, new Avalonia.Data.Binding());

            var label = new TextBlock { FontWeight = FontWeight.SemiBold };
            label.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Label"));
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("AppAccentBrush"));
            panel.Children.Add(label);

            var title = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Title"));
            title.BindClass("playing", new Avalonia.Data.Binding("Playing"), null!);
            panel.Children.Add(title);

            return panel;
        }
    }
}
