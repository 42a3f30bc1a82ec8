/*
 * Builds a modal picker that lists each entry as a button showing its version label and title.
 * Clicking a button closes the window with that entry as the dialog result, and the cancel button
 * closes it with null. The panel sits inside a scroll viewer, so long lists stay reachable at the
 * minimum size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MineLin.Core;

namespace MineLin.Desktop;

public sealed class VersionWindow : Window
{
    public VersionWindow(IReadOnlyList<Entry> options)
    {
        Title = "Wybierz wersję · MineLin";
        Width = 560; Height = 480; MinWidth = 420; MinHeight = 280;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Wybierz wersję", FontSize = 25, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Zachowamy wybór dla tego tytułu lub kanału. Każda wersja zachowuje własny postęp.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray });
        foreach (var entry in options)
        {
            var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            var row = new StackPanel { Spacing = 5 };
            row.Children.Add(new TextBlock { Text = VariantIndex.VersionLabel(entry), FontWeight = FontWeight.SemiBold });
            // Falls back to the display title when the raw title is empty, so no row shows a blank
            // subtitle.
            row.Children.Add(new TextBlock { Text = entry.RawTitle.Length > 0 ? entry.RawTitle : entry.Title, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray });
            button.Content = row;
            // Each handler captures its own loop entry, so the result matches the clicked row.
            button.Click += (_, _) => Close(entry);
            panel.Children.Add(button);
        }
        var cancel = new Button { Content = "Anuluj", HorizontalAlignment = HorizontalAlignment.Right };
        // A null result tells the caller that no version was chosen.
        cancel.Click += (_, _) => Close(null);
        panel.Children.Add(cancel);
        Content = new ScrollViewer { Content = panel };
    }
}
