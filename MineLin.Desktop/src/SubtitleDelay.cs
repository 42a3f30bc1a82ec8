/*
 * Holds the subtitle delay set for the current LibVLC player and offers a small window to change
 * it. The dialog's spin box starts from the stored value. Each change goes through Set, which
 * converts milliseconds to the microseconds that SetSpuDelay takes, and keeps the value only when
 * the player accepts it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LibVLCSharp.Shared;

namespace MineLin.Desktop;

/// <summary>
/// The subtitle timing the user set for the playing material. LibVLC keeps it per played input
/// (in microseconds), so a new material starts again without one.
/// </summary>
internal static class SubtitleDelay
{
    public static long Milliseconds { get; private set; }
    /// <summary>
    /// A delay of exactly zero counts as no override, so Label then gives null.
    /// </summary>
    public static bool HasOverride => Milliseconds != 0;
    /// <summary>For example "+0,5 s" or "−1,2 s"; null without an override.</summary>
    public static string? Label => HasOverride
        ? (Milliseconds > 0 ? "+" : "−") + (Math.Abs(Milliseconds) / 1000d).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")) + " s"
        : null;

    public static void Set(MediaPlayer? player, long milliseconds)
    {
        // The stored value changes only when a player exists and SetSpuDelay returns true; with no
        // player, or a refused call, Milliseconds keeps its old value. Example: 500 ms is sent as
        // 500000.
        if (player?.SetSpuDelay(milliseconds * 1000) == true) Milliseconds = milliseconds;
    }

    /// <summary>
    /// Only forgets the stored value; the player's own delay is not touched here.
    /// </summary>
    public static void Clear() => Milliseconds = 0;
}

/// <summary>The "Dostosuj opóźnienie…" window: moves the playing material's subtitles in 0,1 s steps.</summary>
internal sealed class SubtitleDelayDialog(Window owner, MainModel model)
{
    public void Show()
    {
        var window = new Window
        {
            Title = "Opóźnienie napisów · MineLin", Width = 380, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Shows seconds as a decimal: a stored 1500 ms appears as 1.5.
        var value = new NumericUpDown
        {
            Value = SubtitleDelay.Milliseconds / 1000m, Increment = 0.1m, Minimum = -60, Maximum = 60,
            FormatString = "0.0", HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // A cleared field (null) counts as 0. Seconds times 1000 are truncated to whole
        // milliseconds, so one 0.1 step is 100 ms. The player is looked up on each change, so the
        // delay reaches whatever is playing at that moment.
        value.ValueChanged += (_, e) => SubtitleDelay.Set(model.Playback?.Player, (long)((e.NewValue ?? 0) * 1000));
        var reset = new Button { Content = "Wyzeruj" };
        // Setting Value raises ValueChanged, so the reset reaches the player through the handler
        // above.
        reset.Click += (_, _) => value.Value = 0;
        var close = new Button { Content = "Zamknij", IsDefault = true };
        close.Click += (_, _) => window.Close();
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = "Opóźnienie napisów", FontSize = 20, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Przesunięcie w sekundach: wartość dodatnia pokazuje napisy później, ujemna wcześniej.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(value);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { reset, close } });
        window.Content = panel;
        // Show(owner) opens the window without blocking the owner, so the player stays usable
        // while it is open.
        window.Show(owner);
    }
}
