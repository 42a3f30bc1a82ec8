using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using MineLin.Core;

namespace MineLin.Desktop;

public partial class MainWindow
{
    // Built when asked for, on the player playing now; null without a player.
    private SubtitleDelayDialog? subtitleDialog => model.Playback is null ? null : new(this, model);

    /// <summary>
    /// Brings the layout in line with the model (player or browser) and the overlay and cursor in
    /// line with the chrome state.
    /// </summary>
    private void UpdateChrome()
    {
        ApplyLayout();
        ApplyChrome();
    }

    /// <summary>
    /// The overlay tick: hides the overlay and cursor once idle, unless something pins them, and
    /// brings back the video's overlay window after the main window was hidden.
    /// </summary>
    private void UpdateOverlay()
    {
        EnsureOverlayWindow();
        if (model.ShowPlayer && chrome.Tick(Environment.TickCount64, OverlayPinned()))
            ApplyChrome();
    }

    /// <summary>
    /// The view shows the error itself (bound to HasError); over the picture the controls come up
    /// with it.
    /// </summary>
    private void ShowError(string error)
    {
        if (error.Length > 0)
            OverlayActivity();
    }

    private void SetFullscreen(bool on)
    {
        if (on != fullscreen)
            Fullscreen();
    }

    private void SetCompact(bool on)
    {
        if (on != compact)
            Compact();
    }

    /// <summary>
    /// Shows the player view when the model is in player mode, with its overlay.
    /// </summary>
    private void ShowPlayer()
    {
        ApplyLayout();
        OverlayActivity();
    }

    /// <summary>
    /// Signs the last account in again while the launch overlay covers the window.
    /// </summary>
    private async Task RestoreAccountAsync()
    {
        try
        {
            await model.RestoreAccount();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            model.Unexpected(error, "UI");
        }
        finally
        {
            LaunchOverlay.IsVisible = false;
        }
    }

    /// <summary>
    /// A due reminder brings the window back and offers to switch to its channel.
    /// </summary>
    private void OpenReminder(WatchReminder reminder)
    {
        RestoreWindow();
        Guard(async () =>
        {
            if (await Dialogs.Confirm(this, "Przypomnienie", $"{reminder.Title}\n{reminder.Channel} · {reminder.Start.ToLocalTime():HH:mm}", "Oglądaj"))
                await model.OpenReminder(reminder);
        });
    }

    private void OpenChannelNumber()
    {
        ChannelNumberHost.IsVisible = false;
        var digits = channelDigits;
        channelDigits = "";
        if (int.TryParse(digits, out var number))
            Guard(() => model.ChannelNumber(number));
    }

    private async Task<Entry?> ChooseVersionAsync(IReadOnlyList<Entry> options)
        => await new VersionWindow(options).ShowDialog<Entry?>(this);

    private Task<bool> ConfirmMeteredPlaybackAsync(string message)
        => Dialogs.Confirm(this, "Sieć z limitem danych", message, "Odtwórz");

    /// <summary>
    /// Closing the window while watching follows the backgroundPlayback preference (mini window,
    /// or sound in the background); otherwise the "background" preference keeps the application
    /// in the tray. The tray's Zakończ, and every other close, shuts the model down first and then
    /// lets the window close.
    /// </summary>
    private async void WindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (closeReady)
            return;
        e.Cancel = true;
        if (closingNow)
            return;
        if (!exitRequested && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            var watching = model.Playback is { Entry: not null };
            var choice = model.Preferences.String("backgroundPlayback");
            if (watching && choice == "pip" && !compact)
            {
                SetCompact(true);
                return;
            }
            if (watching && choice == "audio")
            {
                model.Playback!.SetBackgroundAudio(true);
                Hide();
                return;
            }
            if (model.Preferences.Bool("background") && tray is not null)
            {
                if (watching)
                    Guard(model.Stop);
                Hide();
                return;
            }
        }
        closingNow = true;
        try
        {
            await model.Shutdown();
        }
        catch (Exception error)
        {
            ErrorLog.Write(error, "Shutdown");
        }
        closeReady = true;
        Close();
    }

    /// <summary>
    /// A track's menu name: LibVLC's own name without its "Track N - " part, polish for a
    /// track that is probably Polish, fallback for a track with no name.
    /// </summary>
    private static string Track(TrackChoice track, string polish, string fallback)
    {
        var name = Regex.Replace(track.Name, @"^Track \d+( - )?", "").Trim(' ', '[', ']');
        return name.Length == 0 ? fallback : TrackLanguage.ProbablyPolish(name) ? polish : name;
    }
}
