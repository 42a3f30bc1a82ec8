using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace MineLin.Desktop;

internal static class Dialogs
{
    /// <summary>
    /// Resolves to true only on the confirm button; Cancel resolves to false, and closing the
    /// window another way gives the default bool.
    /// </summary>
    public static Task<bool> Confirm(Window owner, string title, string description, string action = "Usuń")
    {
        var window = new Window { Title = title, Width = 490, Height = 240, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var panel = new StackPanel { Margin = new(24), Spacing = 20 };
        panel.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var yes = new Button { Content = action }; var no = new Button { Content = "Anuluj" };
        // Close with a result completes the ShowDialog task with that value.
        yes.Click += (_, _) => window.Close(true); no.Click += (_, _) => window.Close(false);
        buttons.Children.Add(yes); buttons.Children.Add(no); panel.Children.Add(buttons); window.Content = panel;
        return window.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Resolves to the entered text, or null if the window is closed without saving.
    /// </summary>
    public static Task<string?> Name(Window owner, string initial, string title = "Zmień nazwę listy")
    {
        var window = new Window { Title = title, Width = 490, Height = 240, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var panel = new StackPanel { Margin = new(24), Spacing = 20 };
        var input = new TextBox { Text = initial, MaxLength = 60 };
        panel.Children.Add(input);
        var save = new Button { Content = "Zapisz" };
        // Blank or whitespace-only input is ignored and the dialog stays open; text longer than 60
        // characters cannot be typed in.
        save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) window.Close(input.Text); };
        panel.Children.Add(save); window.Content = panel;
        return window.ShowDialog<string?>(owner);
    }
}
