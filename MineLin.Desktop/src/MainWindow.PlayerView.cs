/*
 * Turns user input in the main window into player actions and keeps the player's look in step with
 * the view model. Button, tap, key and pointer handlers read the Entry, ChannelRow, EpisodeRow or
 * Programme from the sender's Tag and pass it to the model, mostly through Guard. Pointer handlers
 * on the video surface share gesture fields: press sets gestureStart, gesturePosition and
 * gestureVolume, move picks gestureMode and updates volume, and release seeks or changes channel
 * and then clears them. Compact, Fullscreen and ExitFullscreen share the compact, fullscreen,
 * shellFullscreen, previousState and normalSize fields and call each other to leave one mode
 * before entering another. ApplyLayout and ApplyChrome then bring the controls in line with
 * model.ShowPlayer and the chrome state.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using MineLin.Core;

namespace MineLin.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Unknown theme values fall back to dark, and unknown accents fall back to lime.
    /// </summary>
    private void ApplyPreferences()
    {
        if (Application.Current is not { } application) return;
        application.RequestedThemeVariant = model.Preferences.String("theme", "dark") switch
        {
            "light" => ThemeVariant.Light,
            "system" => ThemeVariant.Default,
            _ => ThemeVariant.Dark
        };

        // The palette is chosen from the actual variant read after the request is set, so with
        // "system" it follows whichever variant the application resolved to.
        var light = application.ActualThemeVariant == ThemeVariant.Light;
        var palette = new[]
        {
            ("AppBackgroundBrush", light ? "#F4F6F9" : "#0B0E12"),
            ("AppNavBrush", light ? "#FFFFFF" : "#10161F"),
            ("AppCardBrush", light ? "#FFFFFF" : "#151E2A"),
            ("AppForegroundBrush", light ? "#17202C" : "#F4F7FB"),
            ("AppMutedBrush", light ? "#536278" : "#A7B3C4"),
            ("AppBorderBrush", light ? "#D3DBE5" : "#253143"),
            ("AppAccentBrush", model.Preferences.String("accent", "lime") switch
            {
                "blue" => "#7DBEFF",
                "orange" => "#FFBA78",
                _ => "#B9ED69"
            })
        };
        // Each key is overwritten with a new brush, so calling this again replaces the previous
        // palette rather than adding to it.
        foreach (var (key, value) in palette)
            application.Resources[key] = new SolidColorBrush(Color.Parse(value));

        // The font preference is a scale over a 14 pt base read with the invariant culture: "1.25"
        // gives 17.5, while a value that fails to parse, such as "abc", leaves 14.
        FontSize = 14d * (double.TryParse(model.Preferences.String("font", "1.0"),
            CultureInfo.InvariantCulture, out var scale) ? scale : 1d);
    }

    private void EntryClick(object? s, RoutedEventArgs e)
    {
        // A button whose Tag holds no Entry is ignored.
        if (s is Button { Tag: Entry entry })
            Guard(() => model.Open(entry));
    }

    private void CardHover(object? s, PointerEventArgs e)
    {
        // Hover and keyboard focus both set the hero, so keyboard navigation previews cards the
        // same way the mouse does.
        if (s is Button { Tag: Entry entry })
            model.SetHero(entry);
    }

    private void CardFocus(object? s, RoutedEventArgs e)
    {
        if (s is Button { Tag: Entry entry })
            model.SetHero(entry);
    }

    private void HeroOpenClick(object? s, RoutedEventArgs e) => Guard(model.OpenHero);

    private void EpisodeClick(object? s, RoutedEventArgs e)
    {
        if (s is Button { Tag: Entry entry })
            Guard(() => model.Play(entry));
    }

    private void LiveSelection(object? s, SelectionChangedEventArgs e)
    {
        // Only the first newly selected item is played, and a pure deselection, with nothing
        // added, does nothing.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is Entry entry)
            Guard(() => model.Play(entry));
    }

    private void PreviousItemClick(object? s, RoutedEventArgs e) => Guard(model.PlayPreviousItem);
    private void NextItemClick(object? s, RoutedEventArgs e) => Guard(model.PlayNextItem);
    private void PauseClick(object? s, RoutedEventArgs e) => TogglePause();
    private void RestartClick(object? s, RoutedEventArgs e) => Guard(model.Restart);
    private void FollowingClick(object? s, RoutedEventArgs e) => Guard(model.PlayFollowingEpisode);
    private void StayClick(object? s, RoutedEventArgs e) => model.DismissFollowingEpisode();
    private void RewindClick(object? s, RoutedEventArgs e) => Seek(-1);
    private void ForwardClick(object? s, RoutedEventArgs e) => Seek(1);
    private void MuteClick(object? s, RoutedEventArgs e) => ToggleMute();
    private void DismissErrorClick(object? s, RoutedEventArgs e) => model.DismissError();

    private void VolumeChanged(object? s, RangeBaseValueChangedEventArgs e)
    {
        // If either model or its playback is missing, the handler returns without touching volume
        // or icon.
        if (model?.Playback is not { } playback) return;
        playback.SetVolume(e.NewValue);
        // Raising the slider while muted unmutes, but lowering it keeps the mute on.
        if (playback.IsMuted && e.NewValue > e.OldValue)
            playback.ToggleMute();
        UpdateVolumeIcon();
    }

    private void FullscreenClick(object? s, RoutedEventArgs e) => Fullscreen();
    private void CompactClick(object? s, RoutedEventArgs e) => Compact();

    private void ListClick(object? s, RoutedEventArgs e) => TogglePanel(ListTab);
    private void ChannelsTabClick(object? s, RoutedEventArgs e) => OpenPanel("channels");
    private void GuideTabClick(object? s, RoutedEventArgs e) => OpenPanel("guide");
    private void ClosePanelClick(object? s, RoutedEventArgs e) => ClosePanel();
    private void GuidePreviousChannelClick(object? s, RoutedEventArgs e) => Guard(() => model.MovePanelGuide(-1));
    private void GuideNextChannelClick(object? s, RoutedEventArgs e) => Guard(() => model.MovePanelGuide(1));

    /// <summary>
    /// The guide is shown again only after watching has finished.
    /// </summary>
    private void GuideWatchClick(object? s, RoutedEventArgs e) => Guard(async () =>
    {
        await model.WatchPanelGuide();
        await model.ShowPanelGuide(null);
    });

    private void GuideRemindClick(object? s, RoutedEventArgs e)
    {
        // A reminder window opens only when the button carries a programme and the panel guide has
        // a current channel.
        if (s is Button { Tag: Programme programme } && model.PanelGuideChannel is { } channel)
            new RemindersWindow(model, channel, programme).Show(this);
    }

    /// <summary>
    /// Marking context requests as handled stops them from travelling further up from the side
    /// panel.
    /// </summary>
    private void SidePanelContextRequested(object? s, ContextRequestedEventArgs e) => e.Handled = true;

    private void PanelChannelTapped(object? s, TappedEventArgs e)
    {
        if (s is Control { Tag: ChannelRow channel })
        {
            // The tap is marked handled before playing so it goes no further up the tree.
            e.Handled = true;
            PlayFromPanel(channel.Entry);
        }
    }

    private void PanelEpisodeTapped(object? s, TappedEventArgs e)
    {
        if (s is Control { Tag: EpisodeRow row })
        {
            e.Handled = true;
            PlayFromPanel(row.Entry);
        }
    }

    private void PanelListKeyDown(object? s, KeyEventArgs e)
    {
        // Only Enter on a list box acts, and a selection that is neither row type returns early,
        // leaving the key unhandled.
        if (e.Key != Key.Enter || s is not ListBox list) return;
        if (list.SelectedItem is ChannelRow channel) PlayFromPanel(channel.Entry);
        else if (list.SelectedItem is EpisodeRow row) PlayFromPanel(row.Entry);
        else return;
        e.Handled = true;
    }

    private void PlayFromPanel(Entry entry) => Guard(() => model.Play(entry));

    /// <summary>
    /// Returns early when the playing key is unchanged, so repeated notifications for the same
    /// material keep the subtitle delay and the panel selection as they are.
    /// </summary>
    private void PlayingChanged()
    {
        var playingKey = model.PlayingEntry?.Key;
        if (playingKey == panelPlayingKey) return;
        panelPlayingKey = playingKey;
        // A new material starts without the subtitle timing set for the one before.
        SubtitleDelay.Clear();
        // Only the panel that is currently open is refreshed to match the new material.
        if (chrome.Panel == "channels")
        {
            model.RefreshPanelChannels();
            SelectPlayingChannel();
        }
        else if (chrome.Panel == "guide")
        {
            Guard(() => model.ShowPanelGuide(null));
        }
        else if (chrome.Panel == "episodes"
                 && model.PanelEpisodes.FirstOrDefault(r => r.Playing) is { } row)
        {
            PanelEpisodeList.SelectedItem = row;
            PanelEpisodeList.ScrollIntoView(row);
        }
    }

    /// <summary>
    /// Toggles the small always-on-top window. Player fullscreen is left first without restoring
    /// compact, and shell fullscreen is left through Fullscreen, so compact never stacks on a
    /// fullscreen state.
    /// </summary>
    private void Compact()
    {
        if (fullscreen) ExitFullscreen(false);
        else if (shellFullscreen) Fullscreen();
        compact = !compact;
        if (compact)
        {
            // The normal size is saved on entry so that leaving compact can restore it.
            normalSize = new Size(Width, Height);
            MinWidth = 320;
            MinHeight = 240;
            Width = 520;
            Height = 320;
            Topmost = true;
        }
        else
        {
            // Taken before the sizes change, as each change records the current size anew.
            var size = normalSize;
            MinWidth = 920;
            MinHeight = 620;
            Width = size.Width;
            Height = size.Height;
            Topmost = false;
        }
        // Volume, time and seek controls are hidden in compact mode, and the side panel narrows
        // from 380 to 260.
        VolumeBar.IsVisible = TimeInfo.IsVisible = SeekButtons.IsVisible = !compact;
        SidePanel.Width = compact ? 260 : 380;
        ToolTip.SetTip(CompactButton, compact ? "Duże okno" : "Mini-okno nad innymi aplikacjami");
        ApplyLayout();
    }

    /// <summary>
    /// Each property is written only when it differs from the current value. The enter and leave
    /// steps after the playerShown check run once per change of model.ShowPlayer.
    /// </summary>
    private void ApplyLayout()
    {
        var showPlayer = model.ShowPlayer;
        // The navigation column is shown only outside the player and outside shell fullscreen, and
        // its width goes to 0 whenever it is hidden.
        var showNav = !showPlayer && !shellFullscreen;
        if (NavigationPanel.IsVisible != showNav)
        {
            NavigationPanel.IsVisible = showNav;
            ShellGrid.ColumnDefinitions[0].Width = new GridLength(showNav ? 190 : 0);
        }
        var margin = showPlayer ? default : new Thickness(26, 23);
        if (ContentGrid.Margin != margin) ContentGrid.Margin = margin;
        if (ShellStatus.IsVisible == showPlayer) ShellStatus.IsVisible = !showPlayer;
        if (showPlayer == playerShown) return;
        playerShown = showPlayer;
        if (showPlayer)
        {
            // Entering the player counts as activity, so the overlay starts visible and the video
            // surface takes keyboard focus.
            chrome.Activity(Environment.TickCount64);
            ApplyChrome();
            VideoSurface.Focus();
        }
        else
        {
            chrome.Reset();
            ApplyChrome();
            ApplyPanel();
            QualityInfo.IsVisible = false;
            // Leaving the player cancels a guide scan started from the panel.
            if (panelScan)
            {
                panelScan = false;
                model.CancelGuideScan();
            }
        }
    }

    /// <summary>
    /// Walks up from the event source towards VideoSurface and returns false if it passes any
    /// overlay control. A source that is not a Visual, or lies outside the surface, also gives true
    /// because the walk simply ends.
    /// </summary>
    private bool OnPicture(object? source)
    {
        for (var visual = source as Visual; visual is not null && visual != VideoSurface; visual = visual.GetVisualParent())
            if (ReferenceEquals(visual, TopBar) || ReferenceEquals(visual, BottomBar)
                || ReferenceEquals(visual, EndCard) || ReferenceEquals(visual, SidePanel)
                || ReferenceEquals(visual, QualityInfo) || ReferenceEquals(visual, ErrorToast))
                return false;
        return true;
    }

    private bool InPanel(object? source)
        => source is Visual visual
           && (ReferenceEquals(visual, SidePanel) || SidePanel.IsVisualAncestorOf(visual));

    private void VideoTapped(object? s, TappedEventArgs e)
    {
        // Ignores the tap that ends a double press, one that ended a drag, one on an overlay
        // control, or one with nothing loaded. Otherwise it records the click time and starts
        // clickTimer, which a following double press stops.
        if (pressClicks > 1 || dragged || !OnPicture(e.Source) || model.Playback?.Entry is null) return;
        clickGate.Click(Environment.TickCount64);
        clickTimer.Start();
    }

    private void VideoPointerPressed(object? s, PointerPressedEventArgs e)
    {
        OverlayActivity();
        pressClicks = e.ClickCount;
        dragged = false;
        if (!OnPicture(e.Source)) return;
        if (!InPanel(e.Source))
            VideoSurface.Focus();
        // Only the left button goes on to double-click handling or gestures.
        if (!e.GetCurrentPoint(VideoSurface).Properties.IsLeftButtonPressed) return;
        if (e.ClickCount >= 2)
        {
            // A double press always toggles fullscreen, but it toggles pause only when
            // clickGate.DoubleClick agrees.
            if (clickGate.DoubleClick(Environment.TickCount64)) TogglePause();
            clickTimer.Stop();
            Fullscreen();
            e.Handled = true;
            return;
        }
        // Gestures are on unless the preference is false. The pointer is captured so that move and
        // release keep arriving here during a drag.
        if (!model.Preferences.Bool("gestures", true)) return;
        gestureStart = e.GetPosition(VideoSurface);
        gesturePosition = model.Playback?.Position ?? 0;
        gestureVolume = VolumeBar.Value;
        gestureMode = 0;
        e.Pointer.Capture(VideoSurface);
    }

    private void VideoPointerMoved(object? s, PointerEventArgs e)
    {
        var point = e.GetPosition(VideoSurface);
        // The chrome is updated only after the pointer has moved more than 3 px, measured as the
        // sum of the X and Y distances, which filters out jitter. It is also reapplied while a
        // cursor is set, so a hidden cursor can come back.
        if (lastPointer is not { } previous || Math.Abs(point.X - previous.X) + Math.Abs(point.Y - previous.Y) > 3)
        {
            lastPointer = point;
            if (chrome.PointerMoved(Environment.TickCount64) || VideoSurface.Cursor is not null)
                ApplyChrome();
        }
        if (gestureStart is not { } start) return;
        var delta = point - start;
        // The gesture direction is fixed once, after more than 12 px on either axis: mode 1 is
        // horizontal seeking and mode 2 is vertical volume.
        if (gestureMode == 0 && Math.Max(Math.Abs(delta.X), Math.Abs(delta.Y)) > 12)
        {
            gestureMode = Math.Abs(delta.X) > Math.Abs(delta.Y) ? 1 : 2;
            dragged = true;
        }
        if (gestureMode == 2)
            VolumeBar.Value = Math.Clamp(gestureVolume - delta.Y * 100 / Math.Max(100, VideoSurface.Bounds.Height), 0, 100);
    }

    private void VideoPointerReleased(object? s, PointerReleasedEventArgs e)
    {
        // A horizontal drag across the whole width seeks by the duration, capped at 600000. For
        // example, a 250 px drag right on a 1000 px surface during a 3600000 ms item adds 0.25 ×
        // 600000 = 150000.
        if (gestureStart is { } start && gestureMode == 1)
        {
            var delta = e.GetPosition(VideoSurface).X - start.X;
            if (model.Playback is { CanSeek: true } playback)
                playback.Seek(gesturePosition + (long)(delta / Math.Max(1, VideoSurface.Bounds.Width)
                    * Math.Min(playback.Duration, 600_000)));
            else if (model.PlayingLive && Math.Abs(delta) > Math.Max(80, VideoSurface.Bounds.Width * 0.12))
                Guard(() => model.ChangeChannel(delta < 0 ? 1 : -1));
        }
        gestureStart = null;
        gestureMode = 0;
        // Only the surface's own capture is released: dropping a panel row's capture cancels its Tapped.
        if (ReferenceEquals(e.Pointer.Captured, VideoSurface)) e.Pointer.Capture(null);
    }

    private void VideoPointerExited(object? s, PointerEventArgs e)
    {
        chrome.PointerLeft();
        lastPointer = null;
        ApplyChrome();
    }

    private void VideoWheel(object? s, PointerWheelEventArgs e)
    {
        // Only the sign of the wheel delta is used, so each wheel event steps the volume once
        // whatever its size.
        if (e.Delta.Y == 0) return;
        ChangeVolume(Math.Sign(e.Delta.Y));
        e.Handled = true;
    }

    private void SeekBarPointerMoved(object? s, PointerEventArgs e)
    {
        // Hides the preview when seeking is impossible or the duration is unknown.
        if (model.Playback is not { CanSeek: true, Duration: > 0 } playback)
        {
            SeekPreview.IsVisible = false;
            return;
        }
        var x = e.GetPosition(SeekBar).X;
        var width = Math.Max(1, SeekBar.Bounds.Width);
        SeekPreviewText.Text = PlaybackService.FormatTime((long)(Math.Clamp(x / width, 0, 1) * playback.Duration));
        SeekPreview.IsVisible = true;
        // The preview is measured first so that DesiredSize is current when it is positioned. Its
        // left edge is clamped inside the bar: on a 400 px bar with x = 390 and a 60 px preview,
        // 360 is clamped to 340.
        SeekPreview.Measure(Size.Infinity);
        Canvas.SetLeft(SeekPreview, Math.Clamp(x - SeekPreview.DesiredSize.Width / 2, 0, Math.Max(0, width - SeekPreview.DesiredSize.Width)));
    }

    private void SeekBarPointerExited(object? s, PointerEventArgs e) => SeekPreview.IsVisible = false;

    /// <summary>
    /// A second call undoes the first. If only the application shell is shown, the player is
    /// reopened when something is loaded; otherwise the whole shell goes fullscreen with its
    /// navigation hidden. Player fullscreen first leaves compact and remembers it.
    /// </summary>
    private void Fullscreen()
    {
        if (fullscreen) { ExitFullscreen(); return; }
        if (shellFullscreen) { shellFullscreen = false; WindowState = previousState; ApplyLayout(); return; }
        // Do pełnego ekranu wchodzi sam odtwarzacz: jeśli okno jest pokazane poza nim,
        // wracamy do wcześniej otwartego materiału zamiast pokazywać puste tło aplikacji.
        if (!model.ShowPlayer && model.Playback?.Entry is not null) model.ReturnToPlayer();
        if (!model.ShowPlayer)
        {
            previousState = WindowState;
            shellFullscreen = true;
            WindowState = WindowState.FullScreen;
            ApplyLayout();
            return;
        }
        compactBeforeFullscreen = compact;
        if (compact) Compact();
        previousState = WindowState;
        fullscreen = true;
        WindowState = WindowState.FullScreen;
        FullscreenIcon.IconName = "FullscreenExit";
        ToolTip.SetTip(FullscreenButton, "Zamknij pełny ekran (F, Esc)");
        OverlayActivity();
        VideoSurface.Focus();
    }

    private void ExitFullscreen(bool restoreCompact = true)
    {
        if (!fullscreen) return;
        fullscreen = false;
        // A saved state that was itself FullScreen falls back to Normal, so exiting always leaves
        // fullscreen.
        WindowState = previousState == WindowState.FullScreen ? WindowState.Normal : previousState;
        FullscreenIcon.IconName = "Fullscreen";
        ToolTip.SetTip(FullscreenButton, "Pełny ekran (F, F11, dwuklik)");
        // Compact comes back only if it was on before fullscreen and the player is still shown.
        if (restoreCompact && compactBeforeFullscreen && model.ShowPlayer) Compact();
        compactBeforeFullscreen = false;
    }

    internal bool IsFullscreenPlayer => fullscreen;
    internal PlayerChrome Chrome => chrome;
    internal bool KeepOverlay { get; set; }
    internal void ShowOverlay()
    {
        chrome.Activity(Environment.TickCount64);
        ApplyChrome();
    }
    internal void ClosePlayerPanel() => ClosePanel();

    /// <summary>
    /// VideoSurface may sit in a separate top-level window. That window is shown, owned by this
    /// one, only while the main window is visible, not minimized and showing the player.
    /// </summary>
    private void EnsureOverlayWindow()
    {
        if (!IsVisible || WindowState == WindowState.Minimized || !model.ShowPlayer) return;
        if (TopLevel.GetTopLevel(VideoSurface) is Window { } top && top != this && !top.IsVisible)
            top.Show(this);
    }

    internal bool OverlayWindowVisible
        => TopLevel.GetTopLevel(VideoSurface) is Window { } top && top.IsVisible && PlayerOverlay.IsEffectivelyVisible;

    /// <summary>
    /// Reports where the video surface is hosted and how its overlay looks, as an anonymous object.
    /// </summary>
    internal object? OverlayDiagnostics()
    {
        var root = TopLevel.GetTopLevel(VideoSurface);
        return new { separateWindow = root != this, topLevel = root?.GetType().Name, topLevelVisible = root?.IsVisible, topLevelBounds = root?.Bounds.ToString(), topLevelPosition = (root as Window)?.Position.ToString(), overlayVisible = PlayerOverlay.IsEffectivelyVisible, surfaceBounds = VideoSurface.Bounds.ToString() };
    }

    private void OverlayActivity()
    {
        // chrome.Activity reports whether anything changed, and ApplyChrome runs only then.
        if (model.ShowPlayer && chrome.Activity(Environment.TickCount64))
            ApplyChrome();
    }

    private void ApplyChrome()
    {
        var show = chrome.OverlayVisible && model.ShowPlayer;
        if (PlayerOverlay.IsVisible != show) PlayerOverlay.IsVisible = show;
        // The hidden cursor is created once and reused, and the reference check avoids setting the
        // same cursor again.
        var cursor = chrome.CursorHidden && model.ShowPlayer ? hiddenCursor ??= new Cursor(StandardCursorType.None) : null;
        if (!ReferenceEquals(VideoSurface.Cursor, cursor)) VideoSurface.Cursor = cursor;
    }

    /// <summary>
    /// The overlay stays pinned while requested, while seeking, while a menu is open, while the
    /// pointer is over either bar, or while loaded playback is paused. It is not pinned when there
    /// is no playback.
    /// </summary>
    private bool OverlayPinned() => KeepOverlay || seeking || openMenus > 0
                                          || TopBar.IsPointerOver || BottomBar.IsPointerOver
                                          || model.Playback is { IsPlaying: false };

    private void MenuClosed()
    {
        // The counter never drops below zero, even if more menus close than opened.
        openMenus = Math.Max(0, openMenus - 1);
        VideoSurface.Focus();
    }

    private void ToggleInfo()
    {
        QualityInfo.IsVisible = !QualityInfo.IsVisible;
        if (QualityInfo.IsVisible)
            QualityText.Text = model.Playback?.QualityReport() ?? "Brak odtwarzanego materiału.";
    }

    private void UpdateView()
    {
        // Logical bounds are converted to device pixels. For example, 800 wide at scaling 1.5
        // gives 1200.
        var scale = RenderScaling;
        model.Playback?.SetView(Video.Bounds.Width * scale, Video.Bounds.Height * scale);
    }

    private void UpdatePlayIcon()
    {
        var playing = model.Playback?.IsPlaying == true;
        PlayPauseIcon.IconName = playing ? "Pause" : "PlayArrow";
    }

    private void UpdateVolumeIcon()
    {
        // Muted or zero volume shows the off icon, values below 50 show the low icon, and anything
        // else shows the high icon. The tooltip depends only on the mute state.
        VolumeIcon.IconName = model.Playback?.IsMuted == true || VolumeBar.Value <= 0
            ? "VolumeOff" : VolumeBar.Value < 50 ? "VolumeDown" : "VolumeUp";
        ToolTip.SetTip(MuteButton, model.Playback?.IsMuted == true ? "Włącz dźwięk (M)" : "Wycisz (M)");
    }

    private void TogglePause()
    {
        if (model.Playback is not { Entry: not null } playback) return;
        // The state is read before Pause is called, because the toast wording treats Pause as a
        // toggle.
        var resuming = !playback.IsPlaying;
        playback.Pause();
        Toast(resuming ? "Odtwarzanie" : "Pauza");
    }

    private void Seek(int direction)
    {
        if (model.Playback is { CanSeek: true } playback)
        {
            // Positions are in milliseconds, so a SeekStep of 10000 seeks by ten seconds and shows
            // "+ 10 s".
            playback.Seek(playback.Position + direction * model.SeekStep);
            Toast((direction < 0 ? "− " : "+ ") + (model.SeekStep / 1000) + " s");
        }
    }

    private void ChangeVolume(int direction)
    {
        // Each step moves the volume by 5.
        VolumeBar.Value = PlayerShortcuts.Volume(VolumeBar.Value, direction, 5);
        Toast("Głośność " + VolumeBar.Value.ToString("0") + "%");
    }

    private void ToggleMute()
    {
        if (model.Playback is not { } playback) return;
        playback.ToggleMute();
        UpdateVolumeIcon();
        Toast(playback.IsMuted ? "Wyciszono" : "Głośność " + VolumeBar.Value.ToString("0") + "%");
    }

    private void ToggleSubtitles()
    {
        var track = model.Playback?.ToggleSubtitles();
        // A null track means the material has no subtitles, and Id -1 means subtitles were
        // switched off.
        Toast(track is null ? "Brak napisów w tym materiale" : track.Id == -1 ? "Napisy wyłączone" : "Napisy: " + track.Name);
    }

    private void Toast(string text)
    {
        OsdToastText.Text = text;
        OsdToast.IsVisible = true;
        // Stopping before starting restarts the countdown, so each new toast gets the full display
        // time.
        toastTimer.Stop();
        toastTimer.Start();
    }

    /// <summary>
    /// Live playback opens the channels tab, and anything else opens the episodes tab.
    /// </summary>
    private string ListTab => model.PlayingLive ? "channels" : "episodes";
}
