/*
 * Drives the player's side overlay panel, builds the rows of the player's menus and turns key
 * presses into player actions. OpenPanel, TogglePanel and ClosePanel first change the panel state
 * held by chrome, then ApplyPanel copies that state onto page visibility, tab highlighting and
 * focus. The panelScan flag links OpenPanel's background guide scan to ApplyPanel, which cancels
 * that scan if the panel closes while it is still running. The menu builders are iterators, so
 * they read the model each time they are enumerated. WindowKeyDown filters key presses in stages:
 * off-player screens, text boxes, panel lists, channel digits, and finally the PlayerShortcuts
 * mapping.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using MineLin.Core;

namespace MineLin.Desktop;

public partial class MainWindow
{
    // --- Side panel (overlay): channels, the playing channel's programme and the
    //     active series' episodes.

    internal void OpenPanel(string tab)
    {
        // chrome must change first, because ApplyPanel reads chrome.Panel to decide what to show.
        chrome.OpenPanel(tab);
        ApplyPanel();
        OverlayActivity();

        if (tab == "channels")
        {
            // Refresh before selecting, because SelectPlayingChannel searches model.PanelChannels.
            model.RefreshPanelChannels();
            SelectPlayingChannel();
            PanelChannelList.Focus();
            // A scan that is already running is not started again, and panelScan is then left
            // unchanged.
            if (!model.GuideBusy)
            {
                // Set before the scan starts, so ApplyPanel can cancel the scan if the panel is
                // closed during the await.
                panelScan = true;
                Guard(async () =>
                {
                    await model.ScanGuide();
                    // The panel's own scan is over, so closing the panel no longer cancels one.
                    panelScan = false;
                    // The panel may have been closed or switched to another tab during the scan,
                    // so the list is refreshed only while the channels tab is still showing.
                    if (chrome.Panel == "channels")
                    {
                        model.RefreshPanelChannels();
                        SelectPlayingChannel();
                    }
                });
            }
        }
        else if (tab == "guide")
        {
            Guard(() => model.ShowPanelGuide());
        }
        else if (tab == "episodes")
        {
            // Highlight and show the episode being played.
            PanelEpisodeList.SelectedItem = model.PanelEpisodes.FirstOrDefault(r => r.Playing);
            // SelectedItem is null when no episode is marked Playing, and then there is nothing to
            // scroll to.
            if (PanelEpisodeList.SelectedItem is { } playing)
                PanelEpisodeList.ScrollIntoView(playing);
            PanelEpisodeList.Focus();
        }
    }

    private void TogglePanel(string tab)
    {
        // Asking for the tab that is already open closes it; any other tab, or a closed panel,
        // opens the requested tab.
        if (chrome.Panel == tab)
        {
            ClosePanel();
            return;
        }
        OpenPanel(tab);
    }

    private void ClosePanel()
    {
        chrome.ClosePanel();
        ApplyPanel();
    }

    private void ApplyPanel()
    {
        var tab = chrome.Panel;
        // A null tab means the panel is closed. A tab name other than the three known ones shows
        // the panel with no page visible.
        SidePanel.IsVisible = tab is not null;
        ChannelsPage.IsVisible = tab == "channels";
        GuidePage.IsVisible = tab == "guide";
        PanelEpisodeList.IsVisible = tab == "episodes";
        ChannelsTab.Classes.Set("active", tab == "channels");
        GuideTab.Classes.Set("active", tab == "guide");
        EpisodesTab.Classes.Set("active", tab == "episodes");
        if (tab is null)
        {
            // A closed panel hands the keyboard back to the player.
            VideoSurface.Focus();
            // Only a scan that this panel started is cancelled. A scan started elsewhere keeps
            // running.
            if (panelScan)
            {
                panelScan = false;
                model.CancelGuideScan();
            }
        }
    }

    private void SelectPlayingChannel()
    {
        // When no channel is playing, the null result clears the selection.
        var playing = model.PanelChannels.FirstOrDefault(r => r.Playing);
        PanelChannelList.SelectedItem = playing;
        if (playing is not null) PanelChannelList.ScrollIntoView(playing);
    }

    // --- Menu items ------------------------------------------------------------

    private static void Fill(ItemCollection items, IEnumerable<Control> rows)
    {
        // Clearing first replaces any previous rows, so rebuilding a menu does not stack old
        // entries.
        items.Clear();
        foreach (var row in rows) items.Add(row);
    }

    private static MenuItem Item(string header, Action action, string? gesture = null, bool enabled = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        // In Avalonia, InputGesture only shows the key as a hint beside the header. The keys
        // themselves are handled in WindowKeyDown.
        if (gesture is not null) item.InputGesture = KeyGesture.Parse(gesture);
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Disabled, so the row works as an unclickable label that separates groups.
    /// </summary>
    private static MenuItem Heading(string text) => new()
    {
        Header = text,
        IsEnabled = false,
        FontWeight = FontWeight.SemiBold
    };

    /// <summary>Subtitles and audio track picker.</summary>
    private IEnumerable<Control> TrackItems()
    {
        // Tracks with Id -1 are dropped. With no playback the list is empty, so only the "brak"
        // heading appears.
        var subtitles = (model.Playback?.SubtitleTracks ?? []).Where(t => t.Id != -1).ToList();
        if (subtitles.Count == 0)
        {
            yield return Heading("Napisy · brak");
        }
        else
        {
            if (SubtitleDelay.HasOverride)
                yield return Heading("Napisy · " + (SubtitleDelay.Label ?? ""));
            // The Alt+Z hint is shown only when a subtitle delay override is active.
            yield return Item("Napisy · wyłączone",
                () => Guard(() => model.SubtitleOff()),
                SubtitleDelay.HasOverride ? "Alt+Z" : null);
            for (var index = 0; index < subtitles.Count; index++)
            {
                var track = subtitles[index];
                var item = new MenuItem
                {
                    Header = Track(track, TrackLanguage.ProbablyPolish(track.Name) ? "Napisy" : "Napisy?",
                        $"Napisy {index + 1}"),
                    ToggleType = MenuItemToggleType.Radio,
                    GroupName = "sub",
                    IsChecked = track.Id == model.Playback!.CurrentSubtitle
                };
                // track is declared inside the loop, so each click handler captures its own track.
                item.Click += (_, _) => Guard(() => model.SubtitleTrack(track));
                yield return item;
            }
            // If subtitleDialog is null, clicking this item does nothing.
            yield return Item("Dostosuj opóźnienie…", () => subtitleDialog?.Show());
        }

        var audio = (model.Playback?.AudioTracks ?? []).Where(t => t.Id != -1).ToList();
        // The audio section appears only when there is a real choice, meaning two or more tracks.
        if (audio.Count > 1)
        {
            yield return new Separator();
            yield return Heading("Dźwięk");
            for (var index = 0; index < audio.Count; index++)
            {
                var track = audio[index];
                var item = new MenuItem
                {
                    Header = Track(track, "Polski", $"Ścieżka {index + 1}"),
                    ToggleType = MenuItemToggleType.Radio,
                    GroupName = "audio",
                    IsChecked = track.Id == model.Playback!.CurrentAudio
                };
                item.Click += (_, _) => Guard(() => model.AudioTrack(track));
                yield return item;
            }
        }
    }

    /// <summary>The player's context menu and three-dot button.</summary>
    internal IEnumerable<Control> PlayerItems(bool context)
    {
        // Read once, so every row of a single enumeration is built from the same playback state.
        var playback = model.Playback;
        var live = model.PlayingLive;

        // The right-click menu (context true) gets playback, navigation, seek and track rows. The
        // three-dot button gets only the shared rows after this block.
        if (context)
        {
            yield return Item(playback?.IsPlaying == true ? "Pauza" : "Odtwórz", TogglePause, "Space");
            yield return new Separator();

            if (live)
            {
                yield return Item("Następny kanał", () => Guard(() => model.ChangeChannel(1)), "PageUp");
                yield return Item("Poprzedni kanał", () => Guard(() => model.ChangeChannel(-1)), "PageDown");
                // The last-channel row is disabled when there is no previous channel to return to.
                yield return Item("Ostatni kanał", () => Guard(() => model.LastChannel()), "Back", model.HasLastChannel);
                yield return Item("Lista kanałów", () => OpenPanel("channels"), "Enter");
                yield return Item("Program kanału", () => OpenPanel("guide"), "G");
                yield return new Separator();
            }
            else if (model.PlayingSeries)
            {
                yield return Item("Następny odcinek", () => Guard(() => model.PlayNextItem()), "Shift+N", model.HasNextItem);
                yield return Item("Poprzedni odcinek", () => Guard(() => model.PlayPreviousItem()), "Shift+P", model.HasPreviousItem);
                yield return Item("Odcinki", () => OpenPanel("episodes"), "Enter");
                yield return new Separator();
            }

            // If playback is null or cannot seek, the seek rows and their separator are left out.
            if (playback?.CanSeek == true)
            {
                yield return Item("Przewiń wstecz", () => Seek(-1), "Left");
                yield return Item("Przewiń dalej", () => Seek(1), "Right");
                yield return new Separator();
            }

            // Right-click only; inline, the subtitle and audio radios would swamp
            // every other action.
            var tracks = new MenuItem { Header = "Napisy i dźwięk" };
            // The track rows go into a nested submenu instead of the top level.
            foreach (var row in TrackItems()) tracks.Items.Add(row);
            yield return tracks;
            yield return new Separator();
        }

        // Alternative versions of the playing entry, when there are several.
        var versions = model.PlayingVersions;
        // The version group is built only when the playing entry has at least two versions.
        if (versions.Count > 1)
        {
            var group = new MenuItem { Header = "Wersja · " + MainModel.VersionLabel(model.PlayingEntry) };
            foreach (var version in versions)
            {
                var item = new MenuItem
                {
                    Header = MainModel.VersionLabel(version),
                    ToggleType = MenuItemToggleType.Radio,
                    GroupName = "version",
                    IsChecked = version.Key == model.PlayingEntry?.Key
                };
                item.Click += (_, _) => Guard(() => model.SwitchVersion(version));
                group.Items.Add(item);
            }
            yield return group;
            yield return new Separator();
        }

        yield return Item("Informacje o obrazie", ToggleInfo, "I");
        yield return Item("Zapisz na liście…", SavePlayingToList);
        yield return Item(live ? "Połącz ponownie z kanałem" : "Od początku", () => Guard(() => model.Restart()));
        // The button menu gets the last-channel row here, because the context menu already listed
        // it in its live section.
        if (!context && live)
            yield return Item("Ostatni kanał", () => Guard(() => model.LastChannel()), "Back", model.HasLastChannel);

        if (context)
        {
            yield return new Separator();
            yield return Item(compact ? "Duże okno" : "Mini-okno", Compact);
            yield return Item(fullscreen ? "Zamknij pełny ekran" : "Pełny ekran", Fullscreen, "F");
        }

        // "Zatrzymaj odtwarzanie" is the last row in both menus.
        yield return Item("Zatrzymaj odtwarzanie", () => Guard(() => model.Stop()));
    }

    // --- Keyboard ------------------------------------------------------------

    private static string KeyName(Key key) => key switch
    {
        Key.Enter => "Enter",
        Key.PageUp => "PageUp",
        Key.PageDown => "PageDown",
        Key.Back => "Back",
        Key.Escape => "Escape",
        _ => key.ToString()
    };

    /// <summary>
    /// The checks run in order, and each one can end the handling. Because of this, a key typed
    /// into a text box or a navigation key inside the panel never reaches the player shortcuts.
    /// </summary>
    private void WindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Away from the player only F11, Escape and Enter in the login box are
        // handled; the player shortcuts would have nothing to act on.
        if (!model.ShowPlayer)
        {
            if (e.Key == Key.F11)
            {
                Fullscreen();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape leaves shell fullscreen first, and only otherwise navigates back.
                if (shellFullscreen) Fullscreen();
                else model.Back();
                e.Handled = true;
            }
            else if (FocusManager?.GetFocusedElement() is TextBox && e.Key == Key.Enter && !model.LoggedIn)
            {
                // Enter in a text box triggers login only while the user is logged out.
                Guard(() => model.Login());
                e.Handled = true;
            }
            return;
        }

        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Control and Alt count as the same modifier for the shortcut mapping.
        var ctrlOrAlt = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Alt);

        // A visible text box owns the keyboard, so typing does not trigger player
        // shortcuts.
        if (e.Source is TextBox textBox && textBox.IsEffectivelyVisible)
        {
            // Escape closes the panel.
            if (e.Key == Key.Escape)
            {
                // Escape in any visible text box closes the panel, even when the box is not the
                // panel's search field.
                ClosePanel();
                e.Handled = true;
            }
            else if (textBox == PanelSearch && e.Key == Key.Enter && model.PanelChannels.FirstOrDefault() is { } first)
            {
                // Enter in the search box plays the first channel in the filtered list.
                PlayFromPanel(first.Entry);
                e.Handled = true;
            }
            else if (textBox == PanelSearch && e.Key == Key.Down && model.PanelChannels.Count > 0)
            {
                // SelectedIndex is -1 when nothing is selected. Max(0, …) makes Down move to the
                // first row, while an existing selection is kept.
                PanelChannelList.SelectedIndex = Math.Max(0, PanelChannelList.SelectedIndex);
                PanelChannelList.Focus();
                e.Handled = true;
            }
            // All other keys are left to the text box.
            return;
        }

        // An open panel's lists handle their own navigation keys.
        if (InPanel(e.Source)
            && e.Key is Key.Enter or Key.Space or Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Up or Key.Down)
            return;

        var live = model.PlayingLive;
        if (live && !ctrlOrAlt)
        {
            // KeyName gives stable names for keys whose enum values share aliases, for example
            // Enter. Other keys use their enum name. A negative result means the key is not a
            // digit.
            var digit = PlayerShortcuts.Digit(KeyName(e.Key));
            if (digit >= 0)
            {
                // The typed number holds at most four digits. After "1234", pressing 5 starts over
                // with "5".
                channelDigits = (channelDigits.Length >= 4 ? "" : channelDigits) + digit;
                ChannelNumberPreview.Text = channelDigits;
                ChannelNumberHost.IsVisible = true;
                // Stop then Start restarts the countdown, so it is measured from the most recent
                // digit.
                channelNumberTimer.Stop();
                channelNumberTimer.Start();
                e.Handled = true;
                return;
            }
        }

        var action = PlayerShortcuts.Map(KeyName(e.Key), live, shift, ctrlOrAlt);
        if (action == PlayerAction.None) return;
        // Escape does not count as overlay activity.
        if (action != PlayerAction.Escape) OverlayActivity();

        switch (action)
        {
            case PlayerAction.TogglePause: TogglePause(); break;
            case PlayerAction.SeekBack: Seek(-1); break;
            case PlayerAction.SeekForward: Seek(1); break;
            case PlayerAction.VolumeUp: ChangeVolume(1); break;
            case PlayerAction.VolumeDown: ChangeVolume(-1); break;
            case PlayerAction.Mute: ToggleMute(); break;
            case PlayerAction.Fullscreen: Fullscreen(); break;
            case PlayerAction.Subtitles: ToggleSubtitles(); break;
            case PlayerAction.Info: ToggleInfo(); break;
            case PlayerAction.ChannelUp: Guard(() => model.ChangeChannel(1)); break;
            case PlayerAction.ChannelDown: Guard(() => model.ChangeChannel(-1)); break;
            case PlayerAction.Next: Guard(() => model.PlayNextItem()); break;
            case PlayerAction.Previous: Guard(() => model.PlayPreviousItem()); break;
            case PlayerAction.LastChannel: Guard(() => model.LastChannel()); break;
            case PlayerAction.ListPanel:
                // Without a player list, the key is still marked as handled but does nothing.
                if (model.HasPlayerList) TogglePanel(ListTab);
                break;
            case PlayerAction.GuidePanel:
                TogglePanel("guide");
                break;
            case PlayerAction.Escape:
                // chrome.Escape chooses one step from the info overlay's visibility and the
                // fullscreen state. ClosePanel only calls ApplyPanel, so it relies on
                // chrome.Escape having cleared the panel itself.
                switch (chrome.Escape(QualityInfo.IsVisible, fullscreen))
                {
                    case EscapeStep.ClosePanel: ApplyPanel(); break;
                    case EscapeStep.CloseInfo: ToggleInfo(); break;
                    case EscapeStep.ExitFullscreen: ExitFullscreen(true); break;
                    default: model.Back(); break;
                }
                break;
        }
        // Reached for every mapped action, so none of them passes on to other handlers.
        e.Handled = true;
    }
}
