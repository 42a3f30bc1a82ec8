/*
 * Shows the reminders in model.Reminders.Rows as a list with one remove button per row, above a
 * notice line that reports results and errors. When both a channel and a programme are passed in,
 * a header above the list offers two buttons that call model.AddReminder with daily set to false
 * or true. The window subscribes to the store's Changed event and reloads the list through the UI
 * dispatcher, and it unsubscribes when closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MineLin.Core;

namespace MineLin.Desktop;

/// <summary>
/// Lists the saved reminders with a remove button each; opened for a broadcast, it first offers a
/// one-off or a daily reminder for it.
/// </summary>
public sealed class RemindersWindow : Window
{
    private readonly MainModel model;
    private readonly ListBox list = new();
    private readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Passing null for both channel and programme skips the add section, so this window only lists
    /// and removes reminders.
    /// </summary>
    public RemindersWindow(MainModel model) : this(model, null, null) { }

    public RemindersWindow(MainModel model, Entry? channel, Programme? programme)
    {
        this.model = model;
        Title = "Przypomnienia · MineLin";
        Width = 720; Height = 600; MinWidth = 480; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Row 0 holds the heading, which keeps the default row. Row 1 is the optional add section
        // and collapses when empty. Row 2 is the list, which takes the remaining height. Row 3 is
        // the notice.
        var root = new Grid { Margin = new Thickness(24), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), RowSpacing = 14 };
        root.Children.Add(new TextBlock { Text = "Przypomnienia", FontSize = 28, FontWeight = FontWeight.SemiBold });
        if (channel is not null && programme is not null)
        {
            var add = new StackPanel { Spacing = 8 };
            add.Children.Add(new TextBlock { Text = programme.Title, FontSize = 19, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            add.Children.Add(new TextBlock { Text = channel.Title + " · " + programme.Start.ToLocalTime().ToString("dd.MM") + " " + programme.Time, Foreground = Brushes.Gray });
            var actions = new WrapPanel { Orientation = Orientation.Horizontal };
            // Each tuple pairs a button label with the daily flag passed to AddReminder. Each
            // click handler captures its own pair.
            foreach (var (label, daily) in new[] { ("Przypomnij raz", false), ("Przypomnij codziennie o tej porze", true) })
            {
                var button = new Button { Content = label, Margin = new Thickness(0, 0, 9, 5) };
                button.Click += (_, _) =>
                {
                    // Only SourceException is caught, and its message replaces the notice. Any
                    // other exception propagates out of the handler.
                    try { model.AddReminder(channel, programme, daily); notice.Text = daily ? "Dodano codzienne przypomnienie." : "Dodano przypomnienie."; }
                    catch (SourceException error) { notice.Text = error.Message; }
                };
                actions.Children.Add(button);
            }
            add.Children.Add(actions);
            Grid.SetRow(add, 1); root.Children.Add(add);
        }
        Grid.SetRow(list, 2); root.Children.Add(list);
        Grid.SetRow(notice, 3); root.Children.Add(notice);
        // A null row yields an empty grid. A daily reminder shows only its local time, while a
        // one-off shows its date and time. The lead time is appended only when positive, so
        // LeadMinutes 10 adds " · 10 min wcześniej".
        list.ItemTemplate = new FuncDataTemplate<WatchReminder?>((row, _) =>
        {
            var panel = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(6) };
            if (row is null) return panel;
            var text = new StackPanel { Spacing = 4 };
            text.Children.Add(new TextBlock { Text = row.Title, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = row.Channel + " · " + (row.Daily ? "codziennie o " + row.Start.ToLocalTime().ToString("HH:mm") : row.Start.ToLocalTime().ToString("dd.MM HH:mm"))
                + (row.LeadMinutes > 0 ? " · " + row.LeadMinutes + " min wcześniej" : ""), Foreground = Brushes.Gray, FontSize = 12 });
            panel.Children.Add(text);
            var remove = new Button { Content = "Usuń", VerticalAlignment = VerticalAlignment.Center };
            remove.Click += (_, _) =>
            {
                // The list is not reloaded here. It refreshes only through the Changed handler.
                try { model.Reminders.Remove(row.Id); notice.Text = "Usunięto przypomnienie."; }
                catch (SourceException error) { notice.Text = error.Message; }
            };
            Grid.SetColumn(remove, 1); panel.Children.Add(remove);
            return panel;
        });
        // The store also changes when the clock fires or reschedules a reminder.
        model.Reminders.Changed += Changed;
        // Unsubscribing lets the store stop calling into this window once it is closed.
        Closed += (_, _) => model.Reminders.Changed -= Changed;
        Content = root; Reload();
    }
    /// <summary>
    /// Changed can be raised from the clock, so Reload is queued on the UI thread rather than run
    /// on the raising thread.
    /// </summary>
    private void Changed() => Dispatcher.UIThread.Post(Reload);
    private void Reload()
    {
        list.ItemsSource = model.Reminders.Rows;
        // The hint is written only for an empty list. Otherwise the last message, such as "Dodano
        // przypomnienie.", stays in the notice.
        if (model.Reminders.Rows.Count == 0) notice.Text = "Nie masz przypomnień. W programie TV wybierz audycję i kliknij Przypomnij.";
    }
}
