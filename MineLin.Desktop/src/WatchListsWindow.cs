/*
 * Shows a window for managing watch lists in one of two modes. Without an entry it browses lists:
 * choosing one calls SelectWatchList and closes the window, and each list also gets rename and
 * delete buttons. With an entry, each button toggles that entry's membership on a list and the
 * window stays open. Every change rebuilds the whole content through Refresh. The channels flag
 * decides whether channel lists or title lists are shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MineLin.Core;
using System;
using System.Linq;
using System.Threading.Tasks;
using Panel = Avalonia.Controls.Panel;

namespace MineLin.Desktop;

public sealed class WatchListsWindow : Window
{
    private readonly MainModel model;
    /// <summary>
    /// Holds the result of model.ListTarget, not the entry that was passed in, so membership checks
    /// and toggles act on that mapped target.
    /// </summary>
    private readonly Entry? entry;
    private readonly StackPanel body = new() { Spacing = 12, Margin = new(24) };
    private bool channels;
    public WatchListsWindow(MainModel model, Entry? entry = null, bool channels = false)
    {
        this.model = model;
        this.entry = entry is null ? null : model.ListTarget(entry);
        // The parameter `entry` shadows the field here, so the Section check reads the entry as
        // passed in: a Live entry always forces channel lists, whatever `channels` says.
        this.channels = entry?.Section == Section.Live || channels;
        Title = entry is null ? "Twoje listy · MineLin" : "Zapisz na liście · MineLin";
        Width = 590; Height = 620; MinWidth = 420; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer { Content = body };
        Refresh();
    }

    private void Refresh()
    {
        // Refresh builds everything again from scratch, so every button's closure reads the
        // current model state at the time it is rebuilt.
        body.Children.Clear();
        body.Children.Add(new TextBlock { Text = entry?.Title ?? "Twoje listy", FontSize = 25, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (entry is null)
        {
            var kind = new ComboBox { ItemsSource = new[] { "Filmy i seriale", "Kanały TV" }, SelectedIndex = channels ? 1 : 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            // The handler is attached after SelectedIndex is set, so the initial selection does
            // not trigger an extra Refresh.
            kind.SelectionChanged += (_, _) => { channels = kind.SelectedIndex == 1; Refresh(); };
            body.Children.Add(kind);
            Add(channels ? "Wszystkie kanały" : "Moja lista", async () =>
            {
                // A null list selects the default list for the current kind.
                await model.SelectWatchList(null, channels);
                Close();
            });
        }
        else
        {
            // The check mark comes from IsFavorite because the default list is tracked as
            // favorites.
            Add((model.IsFavorite(entry) ? "✓ " : "") + "Moja lista", () => { model.ToggleDefaultList(entry); Refresh(); return Task.CompletedTask; });
        }

        foreach (var list in model.WatchLists.Where(x => x.Channels == channels))
        {
            // The count shows list.Entries.Count at the time of the last Refresh.
            Add((entry != null && model.IsOnList(list, entry) ? "✓ " : "") + list.Name + " (" + list.Entries.Count + ")", async () =>
            {
                if (entry is null)
                {
                    await model.SelectWatchList(list, channels);
                    Close();
                }
                else
                {
                    model.ChangeListMembership(list, entry);
                    Refresh();
                }
            });
            if (entry is null)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                var rename = new Button { Content = "Zmień nazwę" };
                var delete = new Button { Content = "Usuń listę" };
                rename.Click += async (_, _) =>
                {
                    var name = await Dialogs.Name(this, list.Name, "Zmień nazwę listy");
                    // A null name skips the rename. A SourceException from the model is shown in a
                    // dialog, and the list is left as it was.
                    if (name != null)
                    {
                        try { model.RenameWatchList(list, name); Refresh(); }
                        catch (SourceException ex) { await Dialogs.Confirm(this, "Nazwa listy", ex.Message, "OK"); }
                    }
                };
                delete.Click += async (_, _) =>
                {
                    if (await Dialogs.Confirm(this, "Usunąć listę?", "Usuniesz listę „" + list.Name + "”. Tytuły nadal będą dostępne w katalogu.", "Usuń"))
                    {
                        model.DeleteWatchList(list);
                        Refresh();
                    }
                };
                row.Children.Add(rename); row.Children.Add(delete);
                body.Children.Add(row);
            }
        }
        // Offered only when browsing channel lists. The manager opens as a separate window owned
        // by this one.
        if (channels && entry is null) Add("Zmień kolejność kanałów", () => { new ChannelManagerWindow(model).Show(this); return Task.CompletedTask; });

        body.Children.Add(new Separator());
        var name = new TextBox { Watermark = "Nazwa nowej listy", MaxLength = 60 };
        body.Children.Add(name);
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Add("Utwórz listę", async () =>
        {
            try
            {
                // Null text is passed as an empty string, so the model makes the decision about
                // empty names. Any SourceException message goes into the message block below.
                var list = model.CreateWatchList(name.Text ?? "", channels, entry);
                if (entry is null) { await model.SelectWatchList(list, channels); Close(); }
                else Refresh();
            }
            catch (SourceException ex) { message.Text = ex.Message; }
        });
        body.Children.Add(message);
        if (entry != null) body.Children.Add(new TextBlock { Text = "Tytuł może należeć do kilku list. Wersje jakościowe są traktowane jako jeden tytuł.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.Gray });
    }

    /// <summary>
    /// Adds a full-width, left-aligned button. Its handler awaits the action, so an exception that
    /// is not caught inside the action escapes from the click handler.
    /// </summary>
    private void Add(string label, Func<Task> action)
    {
        var b = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        b.Click += async (_, _) => await action();
        body.Children.Add(b);
    }
}
