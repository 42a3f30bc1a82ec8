/*
 * Shows the model's channels in a list and lets the user reorder them, with buttons that move the
 * selected entry one step up or down or to a typed 1-based position through model.MoveChannel.
 * After every change, Reload rebinds the list and restores the selection by Key. The selection
 * handler copies the selected channel's place into the position box so the two stay in step.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using MineLin.Core;

namespace MineLin.Desktop;

public sealed class ChannelManagerWindow : Window
{
    private readonly MainModel model;
    private readonly ListBox list = new();
    /// <summary>
    /// Holds a 1-based position; Reload sets Maximum to the channel count, never below 1.
    /// </summary>
    private readonly NumericUpDown position = new() { Minimum = 1, Maximum = 10_000, Value = 1, Width = 110 };

    public ChannelManagerWindow(MainModel model)
    {
        this.model = model;
        Title = "Kolejność kanałów · MineLin"; Width = 740; Height = 650; MinWidth = 560; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new Grid { Margin = new Thickness(24), RowDefinitions = new("Auto,Auto,*,Auto"), RowSpacing = 15 };
        panel.Children.Add(new TextBlock { Text = "Kolejność kanałów", FontSize = 26, FontWeight = FontWeight.SemiBold });
        var help = new TextBlock { Text = model.ActiveChannelListLabel + "\nWłasna kolejność nadaje kanałom numery 1, 2, 3…", TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(help, 1); panel.Children.Add(help);
        Grid.SetRow(list, 2); panel.Children.Add(list);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        Grid.SetRow(actions, 3); panel.Children.Add(actions);
        AddButton(actions, "Wyżej", () => Move(-1)); AddButton(actions, "Niżej", () => Move(1));
        actions.Children.Add(position);
        AddButton(actions, "Przenieś na pozycję", () =>
        {
            // The box is 1-based and MoveChannel takes an index, so position 3 becomes 2, and an
            // empty box counts as 1.
            if (list.SelectedItem is Entry selected) { model.MoveChannel(selected, (int)(position.Value ?? 1) - 1); Reload(selected.Key); }
        });
        // The provider-order reset is offered only when the active list label is exactly this
        // text.
        if (model.ActiveChannelListLabel == "Wszystkie kanały") AddButton(actions, "Kolejność dostawcy", () => { model.ResetChannelOrder(); Reload(); });
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is Entry selected) position.Value = model.Channels.ToList().FindIndex(x => x.Key == selected.Key) + 1;
        };
        Reload(); Content = panel;
    }

    private void Move(int delta)
    {
        if (list.SelectedItem is Entry selected)
        {
            // The index is looked up by Key in the current channel order, so moving up from
            // position 4 (index 3) asks MoveChannel for index 2.
            var index = model.Channels.ToList().FindIndex(x => x.Key == selected.Key);
            model.MoveChannel(selected, index + delta); Reload(selected.Key);
        }
    }

    private void Reload(string? selected = null)
    {
        list.ItemsSource = model.Channels; position.Maximum = Math.Max(1, model.Channels.Count);
        // Selection is restored by Key, so a channel the model no longer lists leaves nothing
        // selected.
        if (selected is not null) list.SelectedItem = model.Channels.FirstOrDefault(x => x.Key == selected);
    }

    private static void AddButton(WrapPanel panel, string label, Action action)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 8) };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }
}
