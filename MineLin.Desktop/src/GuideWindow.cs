/*
 * Builds a two-pane TV guide window over a shared MainModel: channels on the left; on the right a
 * heading, search box, progress text, programme list and action buttons. Picking a channel loads
 * its guide asynchronously. Typing two or more characters switches the list to model-wide matches,
 * and shorter text falls back to the picked channel's known guide. The window follows model
 * property changes for scan progress and starts a non-refreshing guide scan when opened. On close
 * it unsubscribes, stops the scan and cancels any pending channel load.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using MineLin.Core;
using System.Linq;

namespace MineLin.Desktop;

public sealed class GuideWindow : Window
{
    private readonly MainModel model;
    private readonly ListBox programmes = new();
    private readonly TextBlock heading = new() { FontSize = 21, FontWeight = FontWeight.SemiBold, Text = "Wybierz kanał" };
    private readonly TextBlock progress = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The last picked channel, used by the search fallback and by Play and Remind when the
    /// selected item is not a ProgrammeMatch.
    /// </summary>
    private Entry? selected;
    /// <summary>
    /// Replaced on every channel pick so the previous load's token is cancelled; disposed when the
    /// window closes.
    /// </summary>
    private CancellationTokenSource selection = new();
    public GuideWindow(MainModel model)
    {
        this.model = model;
        Title = "Program TV · MineLin"; Width = 1060; Height = 740; MinWidth = 780; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new Grid { ColumnDefinitions = new("260,*"), Margin = new(20), ColumnSpacing = 20 }; var channels = new ListBox { ItemsSource = model.Channels };
        root.Children.Add(channels);
        var main = new Grid { RowDefinitions = new("Auto,Auto,Auto,*,Auto"), RowSpacing = 12 }; Grid.SetColumn(main, 1); root.Children.Add(main); main.Children.Add(heading);
        var search = new TextBox { Watermark = "Szukaj emisji we wszystkich pobranych kanałach…", Text = model.Query }; Grid.SetRow(search, 1); main.Children.Add(search);
        // The length check uses trimmed text, so "ab " shows matches while "a" shows KnownGuide of
        // the picked channel, or an empty array if none was picked. Null text counts as length 0.
        search.TextChanged += (_, _) => { model.Query = search.Text ?? ""; programmes.ItemsSource = (search.Text?.Trim().Length ?? 0) >= 2 ? model.ProgrammeMatches : selected is null ? Array.Empty<Programme>() : model.KnownGuide(selected); };
        Grid.SetRow(progress, 2); main.Children.Add(progress);
        Grid.SetRow(programmes, 3); main.Children.Add(programmes);
        programmes.ItemTemplate = new FuncDataTemplate<object>((item, _) =>
        {
            // Items are ProgrammeMatch from search or Programme from a channel guide; only matches
            // append the channel title to the time line. Any other item renders as an empty panel.
            var match = item as ProgrammeMatch; var programme = match?.Programme ?? item as Programme;
            var panel = new StackPanel { Spacing = 5, Margin = new(5, 8) };
            if (programme is null) return panel;
            panel.Children.Add(new TextBlock { Text = programme.Time + (match is null ? "" : " · " + match.Channel.Title), Foreground = Brushes.Gray, FontSize = 12 });
            panel.Children.Add(new TextBlock { Text = programme.Title, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            return panel;
        });
        var actions = new WrapPanel { Orientation = Orientation.Horizontal }; Grid.SetRow(actions, 4); main.Children.Add(actions);
        // Uses the channel of a selected search match first, otherwise the picked channel, always
        // live rather than from start.
        var play = new Button { Content = "Oglądaj kanał" }; play.Click += async (_, _) => { if (programmes.SelectedItem is ProgrammeMatch match) await model.Play(match.Channel, fromStart: false, offline: false); else if (selected is not null) await model.Play(selected, fromStart: false, offline: false); }; actions.Children.Add(play);
        // A reminder needs both a channel and a programme from the current selection; otherwise a
        // hint is shown in the progress text.
        var remind = new Button { Content = "Przypomnij" }; remind.Click += (_, _) => { if (((programmes.SelectedItem as ProgrammeMatch)?.Channel ?? selected) is { } channel && ((programmes.SelectedItem as ProgrammeMatch)?.Programme ?? programmes.SelectedItem as Programme) is { } programme) new RemindersWindow(model, channel, programme).Show(this); else progress.Text = "Wybierz audycję na liście."; }; actions.Children.Add(remind);
        var rescan = new Button { Content = "Odśwież ramówkę" }; rescan.Click += async (_, _) => await model.ScanGuide(refresh: true); actions.Children.Add(rescan);
        var stop = new Button { Content = "Zatrzymaj pobieranie" }; stop.Click += (_, _) => model.CancelGuideScan(); actions.Children.Add(stop);
        // Runs after all four buttons are added, so each one gets the same spacing.
        foreach (var button in actions.Children.OfType<Button>()) button.Margin = new(0, 0, 10, 8);
        channels.SelectionChanged += async (_, _) =>
        {
            if (channels.SelectedItem is not Entry channel) return;
            // Clearing the search raises TextChanged, which already shows KnownGuide for this
            // channel because selected is assigned first. The old token is cancelled before the
            // new source replaces it.
            selected = channel; search.Text = ""; selection.Cancel(); selection.Dispose(); selection = new(); var token = selection.Token; heading.Text = channel.Title;
            // The token check after the await covers a load that finished just as another channel
            // was picked; only the latest selection's guide is shown, and not over the matches of a
            // search typed while it loaded.
            try { var guide = await model.ChannelGuide(channel, token); if (!token.IsCancellationRequested && (search.Text?.Trim().Length ?? 0) < 2) programmes.ItemsSource = guide; }
            catch (OperationCanceledException) { }
            catch (SourceException ex) { progress.Text = ex.Message; }
        };
        model.PropertyChanged += ModelChanged;
        Closed += (_, _) => { model.PropertyChanged -= ModelChanged; model.CancelGuideScan(); selection.Cancel(); selection.Dispose(); };
        // Reads model.Channels again once the scan has finished.
        Opened += async (_, _) => { await model.ScanGuide(refresh: false); channels.ItemsSource = model.Channels; };
        Content = root;
    }
    /// <summary>
    /// A null property name means every property changed, so progress is refreshed then as well.
    /// </summary>
    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName is null or nameof(model.GuideProgress)) progress.Text = model.GuideProgress; }
}
