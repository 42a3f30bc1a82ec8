/*
 * Runs the main window of the app. It binds a MainModel as the data context and follows the
 * model's current PlaybackService, mirroring its position, play state and volume into the player
 * controls. Button clicks become model calls through Guard, so failures reach the model's error
 * reporting rather than the dispatcher. Dispatcher timers drive the shell: a one-second clock, a
 * 250 ms overlay tick that also handles hiding and restoring for background audio, a 40 ms settle
 * timer for clicks on the video, a toast hider and a channel-number timer. A seeking flag set on a
 * seek-bar press keeps incoming position updates from moving the bar until the press is released.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using Avalonia.Threading;
using MineLin.Core;
using LibVLCSharp.Shared;

namespace MineLin.Desktop;

public partial class MainWindow : Window
{
    private readonly MainModel model;
    /// <summary>
    /// True from a pointer press on SeekBar until its release; while set, PlaybackChanged leaves
    /// SeekBar.Value alone so the drag is not overwritten by playback progress.
    /// </summary>
    private bool seeking;
    /// <summary>
    /// The PlaybackService whose PropertyChanged this window is subscribed to; only Observe
    /// replaces it, unsubscribing the old one first.
    /// </summary>
    private PlaybackService observed;
    private WindowState previousState;
    private bool closeReady;
    private bool compact;
    /// <summary>
    /// Last client size seen in the Normal state outside compact mode, refreshed on every window
    /// property change and when the window opens.
    /// </summary>
    private Size normalSize;
    private Point? gestureStart;
    private long gesturePosition;
    private double gestureVolume;
    private int gestureMode;
    private bool dragged;
    /// <summary>
    /// Number of presses collected before clickTimer fires; the tick hands it to clickGate and then
    /// resets it to 0.
    /// </summary>
    private int pressClicks;
    private string channelDigits = "";
    private readonly DispatcherTimer channelNumberTimer;
    private bool exitRequested;
    private bool closingNow;
    private TrayIcon tray;
    private readonly DispatcherTimer clockTimer;
    private readonly DispatcherTimer overlayTimer;
    private readonly DispatcherTimer clickTimer;
    private readonly DispatcherTimer toastTimer;
    private readonly PlayerChrome chrome = new(3000, 900);
    /// <summary>
    /// Turns a press count into a sequence of ClickAction values that the click timer applies in
    /// order.
    /// </summary>
    private SingleClickGate clickGate = new(250, 500);
    /// <summary>
    /// Count of open player menus. Button flyouts are counted on Opening, but VideoMenu is counted
    /// only on Opened, because its Opening handler may cancel and a cancelled menu must not be
    /// counted.
    /// </summary>
    private int openMenus;
    private bool panelScan;
    private static Cursor hiddenCursor;
    private bool fullscreen;
    private bool shellFullscreen;
    private bool compactBeforeFullscreen;
    private bool playerShown;
    private Point? lastPointer;
    private string panelPlayingKey;

    /// <summary>
    /// The parameterless form builds its own model and passes restoreAccount as true, so it also
    /// gets the tray icon and the account restore on opening.
    /// </summary>
    public MainWindow() : this(new MainModel(), true)
    {
    }

    public MainWindow(MainModel model, bool restoreAccount = false)
    {
        // Must run first, because every later line reaches named controls such as VideoSurface and
        // SeekBar.
        InitializeComponent();
        this.model = model;
        DataContext = model;
        VideoSurface.DataContext = model;
        ApplyTemplates();
        PropertyChanged += (_, _) =>
        {
            // Bounds stay empty until the first layout, and sizes read before then would be
            // meaningless.
            if (Equals(Bounds, new Rect()))
                return;
            if (WindowState == WindowState.Normal && !compact)
                normalSize = ClientSize;
            // A normal window at least 1500 px wide opens the player panel by itself; playerShown
            // stops this from repeating on each later property change.
            if (WindowState == WindowState.Normal && ClientSize.Width >= 1500 && !playerShown && !shellFullscreen && !compact)
                ShowPlayer();
        };
        channelNumberTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        channelNumberTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once for each start, so the typed digits are
            // committed a single time after 1.2 s.
            channelNumberTimer.Stop();
            OpenChannelNumber();
        };
        // Tunnel routing lets WindowKeyDown see keys before the focused control inside the video
        // surface consumes them.
        VideoSurface.AddHandler(KeyDownEvent, WindowKeyDown, RoutingStrategies.Tunnel);
        SizeChanged += (_, _) => UpdateChrome();
        // These hooks let the model ask the user through dialogs owned by this window.
        model.ChooseVersion = ChooseVersionAsync;
        model.ConfirmMeteredPlayback = ConfirmMeteredPlaybackAsync;
        clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clockTimer.Tick += (_, _) => model.UpdateClock();
        clockTimer.Start();
        model.Preferences.Changed += key =>
        {
            // Only the chrome timeout is updated for this key; the key "*" is handled the same way
            // as a theme, accent or font change.
            if (key == "controlsSeconds")
            {
                chrome.ControlsSeconds = model.Preferences.ControlsSeconds;
            }
            else if (key is "theme" or "accent" or "font" or "*")
            {
                ApplyPreferences();
            }
        };
        // Applied once here because the Changed event reports only later changes.
        ApplyPreferences();
        if (restoreAccount)
        {
            LaunchOverlay.IsVisible = model.Preferences.Bool("animation");
            Opened += (_, _) =>
            {
                LaunchOverlay.IsVisible = model.Preferences.Bool("animation", true);
                _ = RestoreAccountAsync();
            };
        }
        if (restoreAccount)
        {
            CreateTray();
        }
        Opened += (_, _) =>
        {
            // The real state and size are known only once the window has opened, so they are
            // recorded here.
            previousState = WindowState;
            normalSize = ClientSize;
            UpdateChrome();
            if (ClientSize.Width >= 1500 && !playerShown)
                ShowPlayer();
        };
        // Posted to the UI thread, so the reminder window is always created there, whichever
        // thread raises the event.
        model.ReminderDue += reminder => Dispatcher.UIThread.Post(() => OpenReminder(reminder));
        model.PropertyChanged += (_, update) =>
        {
            if (update.PropertyName == nameof(MainModel.Volume) && observed is not null)
            {
                // Keeps the current player's volume in step with the model's volume.
                observed.SetVolume(model.Volume);
            }
            if (update.PropertyName == nameof(MainModel.Error))
            {
                ShowError(model.Error);
            }
            // A new or gone player (sign-in, logout) and every change of what plays or which view
            // shows reach the window here.
            if (update.PropertyName is null or nameof(MainModel.Playback))
            {
                Observe(model.Playback);
                PlayingChanged();
                UpdateChrome();
            }
        };
        // Tunnel routing runs this before the slider's own press handling. The value comes from
        // the click position: on a 400 px bar with Maximum 7,200,000, a press at X = 100 gives
        // 1,800,000. Math.Max guards against a zero width before layout.
        SeekBar.AddHandler(PointerPressedEvent, (_, args) =>
        {
            seeking = true;
            ShowPlayer();
            chrome.Noted();
            var pointer = args.GetCurrentPoint(SeekBar);
            SeekBar.Value = Math.Clamp(pointer.Position.X / Math.Max(1, SeekBar.Bounds.Width) * SeekBar.Maximum, SeekBar.Minimum, SeekBar.Maximum);
            if (observed is not null)
            {
                observed.EnterDragging();
            }
        }, RoutingStrategies.Tunnel);
        SeekBar.AddHandler(PointerReleasedEvent, (_, _) =>
        {
            // The released value (milliseconds, the bar's range is the duration) is where playback
            // goes before dragging ends.
            observed?.Seek((long)SeekBar.Value);
            observed?.ExitDragging();
            seeking = false;
        }, RoutingStrategies.Tunnel);
        // Besides handling background audio, each tick refreshes the overlay, and it refreshes the
        // chrome as well while the windowed player is shown.
        overlayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        overlayTimer.Tick += (_, _) =>
        {
            // When the window is minimised during playback with background audio chosen in the
            // settings, the window is hidden and audio keeps playing. This check runs on every 250
            // ms tick.
            if (WindowState == WindowState.Minimized && model.Playback?.IsPlaying == true && model.Preferences.String("backgroundPlayback") == "audio")
            {
                model.Playback.SetBackgroundAudio(true);
                Hide();
            }
            // Any non-minimised state while playback is in the background means the window was
            // brought back (a window hidden by closing stays hidden until shown), so normal
            // playback is restored.
            if (IsVisible && WindowState != WindowState.Minimized && model.Playback?.BackgroundAudio == true)
            {
                RestoreWindow();
            }
            UpdateOverlay();
            if (playerShown && !fullscreen)
            {
                UpdateChrome();
            }
        };
        overlayTimer.Start();
        // The 40 ms delay lets the press count settle before the click is acted on; a drag or the
        // videoClick preference being off discards the presses.
        clickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        clickTimer.Tick += (_, _) =>
        {
            clickTimer.Stop();
            if (!dragged && model.Preferences.Bool("videoClick", true))
            {
                foreach (var action in clickGate.Clicks(pressClicks))
                {
                    // Actions run in the order the gate returns them. The first ToggleCompact ends
                    // the loop, so if the gate returns [TogglePlayback, ToggleCompact,
                    // ToggleFullscreen], the fullscreen toggle is dropped.
                    if (action == ClickAction.TogglePlayback)
                        TogglePause();
                    else if (action == ClickAction.ToggleFullscreen)
                        SetFullscreen(!fullscreen);
                    else
                        SetCompact(!compact);
                    if (action == ClickAction.ToggleCompact) break;
                }
            }
            pressClicks = 0;
        };
        toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300) };
        toastTimer.Tick += (_, _) =>
        {
            toastTimer.Stop();
            OsdToast.IsVisible = false;
        };
        foreach (var menu in new[] { TracksButton.Flyout, SettingsButton.Flyout }.OfType<MenuFlyout>())
        {
            // Creates the flyout's item list before its presenter is built on the first opening; a
            // list made later by Fill would not reach that presenter and the menu would open empty.
            menu.Items.Clear();
            // The menu is refilled on each opening, so its items always reflect the current tracks
            // or player state.
            menu.Opening += (_, _) => { openMenus += 1; Fill(menu.Items, menu == TracksButton.Flyout ? TrackItems() : PlayerItems(false)); chrome.Noted(); UpdateChrome(); };
            menu.Opened += (_, _) => UpdateChrome();
            menu.Closed += (_, _) => { MenuClosed(); chrome.Noted(); UpdateChrome(); };
        }
        // The video context menu is cancelled when there is no media player, so it never shows
        // without video.
        VideoMenu.Opening += (_, args) => { ShowPlayer(); if (model.Playback?.Player is null) args.Cancel = true; else Fill(VideoMenu.Items, PlayerItems(true)); };
        VideoMenu.Opened += (_, _) => { openMenus += 1; UpdateChrome(); };
        VideoMenu.Closed += (_, _) => { MenuClosed(); UpdateChrome(); };
        Video.SizeChanged += (_, _) => UpdateView();
        AddHandler(KeyDownEvent, WindowKeyDown, RoutingStrategies.Tunnel);
        // Closing goes through WindowClosing, which also sees the exitRequested flag set by the
        // tray's exit item.
        Closing += WindowClosing;
        // Progress is written out once the window has fully closed.
        Closed += (_, _) => model.FlushProgress();
    }

    /// <summary>
    /// Builds the tray icon and its three-item menu. Without a current Application, no tray is
    /// made.
    /// </summary>
    private void CreateTray()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }
        using var iconStream = AssetLoader.Open(new Uri("avares://MineLin/Assets/obvelix.ico"));
        tray = new TrayIcon
        {
            Icon = new WindowIcon(iconStream),
            ToolTipText = "MineLin",
            IsVisible = true
        };
        var menu = new NativeMenu();
        var open = new NativeMenuItem("Otwórz MineLin");
        open.Click += (_, _) => RestoreWindow();
        var reminders = new NativeMenuItem("Przypomnienia");
        reminders.Click += (_, _) =>
        {
            // The window is shown first, so the reminders window opens with a visible owner even
            // when the app sits in the tray.
            Show();
            new RemindersWindow(model).Show(this);
        };
        var exit = new NativeMenuItem("Zakończ");
        exit.Click += (_, _) =>
        {
            // Marks the close as a real exit before Close runs the Closing handler.
            exitRequested = true;
            Close();
        };
        menu.Items.Add(open);
        menu.Items.Add(reminders);
        menu.Items.Add(exit);
        tray.Menu = menu;
        tray.Clicked += (_, _) => RestoreWindow();
        TrayIcon.SetIcons(app, [tray]);
    }

    /// <summary>
    /// Background audio is turned off before the window reappears, so playback returns to normal
    /// mode. The tray items, a tray click and the overlay tick all come back through here.
    /// </summary>
    private void RestoreWindow()
    {
        model.Playback?.SetBackgroundAudio(false);
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void Observe(PlaybackService playback)
    {
        // Seeing the same service again does nothing, so repeated model notifications never
        // subscribe twice.
        if (ReferenceEquals(playback, observed))
        {
            return;
        }
        if (observed is not null)
            observed.PropertyChanged -= PlaybackChanged;
        observed = playback;
        // Passing null clears the video view and ends the method with no subscription.
        Video.MediaPlayer = playback?.Player;
        if (playback is null)
            return;
        // A newly observed player takes the slider's volume, then the view and icons are refreshed
        // from its state.
        playback.SetVolume(VolumeBar.Value);
        playback.PropertyChanged += PlaybackChanged;
        UpdateView();
        UpdatePlayIcon();
        UpdateVolumeIcon();
    }

    private void PlaybackChanged(object s, PropertyChangedEventArgs e)
    {
        // A null property name means that every property changed, so both the bar and the icon are
        // refreshed.
        if (!seeking && e.PropertyName is null or nameof(PlaybackService.Position))
        {
            if (s is PlaybackService value)
                SeekBar.Value = value.Position;
        }
        if (e.PropertyName is null or nameof(PlaybackService.IsPlaying))
            UpdatePlayIcon();
    }

    /// <summary>
    /// Fire-and-forget wrapper for the click handlers. Cancellations are ignored and any other
    /// exception goes to model.Unexpected, so no exception escapes into the async void.
    /// </summary>
    private async void Guard(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            model.Unexpected(error, "UI");
        }
    }

    private void LoginClick(object s, RoutedEventArgs e) => Guard(() => model.Login(false));
    private void OfflineClick(object s, RoutedEventArgs e) => Guard(() => model.Login(true));
    private void LiveClick(object s, RoutedEventArgs e) => Guard(() => model.Navigate(Section.Live, "catalog"));
    private void HomeClick(object s, RoutedEventArgs e) => Guard(() => model.Navigate(Section.Movies, "home"));
    private void ShuffleClick(object s, RoutedEventArgs e) => model.Reshuffle();
    private void RelatedClick(object s, RoutedEventArgs e)
    {
        if (s is Button { Tag: Entry entry })
            Guard(() => model.OpenRelated(entry));
    }
    private void MoviesClick(object s, RoutedEventArgs e) => Guard(() => model.Navigate(Section.Movies, "catalog"));
    private void SeriesClick(object s, RoutedEventArgs e) => Guard(() => model.Navigate(Section.Series, "catalog"));
    private void FavoritesClick(object s, RoutedEventArgs e) => Guard(() => model.Navigate(Section.Movies, "favorites"));
    private void HistoryClick(object s, RoutedEventArgs e) => Guard(() => model.Navigate(Section.Movies, "history"));
    private void RefreshClick(object s, RoutedEventArgs e) => Guard(model.Refresh);
    private void LogoutClick(object s, RoutedEventArgs e)
    {
        // The video view is detached from the player before the logout work starts.
        Video.MediaPlayer = null;
        Guard(model.Logout);
    }
    private void MoreClick(object s, RoutedEventArgs e) => model.More();
    private void PlayerClick(object s, RoutedEventArgs e) => model.ReturnToPlayer();
    private void BackClick(object s, RoutedEventArgs e) => model.Back();
    private void FavoriteClick(object s, RoutedEventArgs e) => model.ToggleFavorite();
    private void PlayDetailClick(object s, RoutedEventArgs e) => Guard(model.PlayDetail);
    /// <summary>
    /// A blank URL does nothing. Otherwise the player executable is tried at the 64-bit path, then
    /// the 32-bit path, with the URL as its single argument. If neither exists, the URL is handed
    /// to the shell. Start failures are reported like any other UI error.
    /// </summary>
    private void ExternalPlayClick(object s, RoutedEventArgs e)
    {
        var url = model.DetailExternalUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        try
        {
            var vlc = @"C:\Program Files\VideoLAN\VLC\vlc.exe";
            var vlcx86 = @"C:\Program Files (x86)\VideoLAN\VLC\vlc.exe";
            var exe = File.Exists(vlc) ? vlc : File.Exists(vlcx86) ? vlcx86 : null;
            if (exe is not null)
            {
                var info = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false };
                info.ArgumentList.Add(url);
                System.Diagnostics.Process.Start(info);
            }
            else
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
        }
        catch (Exception error)
        {
            model.Unexpected(error, "UI");
        }
    }
    private void VersionClick(object s, RoutedEventArgs e) => Guard(model.ChangeDetailVersion);
    private void SettingsClick(object s, RoutedEventArgs e) => new SettingsWindow(model).Show(this);
    private void AccountClick(object s, RoutedEventArgs e) => new AccountWindow(model).Show(this);
    private void GuideClick(object s, RoutedEventArgs e) => new GuideWindow(model).Show(this);
    private void ListsClick(object s, RoutedEventArgs e) => new WatchListsWindow(model).Show(this);
    private void ChannelListsClick(object s, RoutedEventArgs e) => new WatchListsWindow(model, null, true).Show(this);
    private void DownloadsClick(object s, RoutedEventArgs e) => new DownloadsWindow(model).Show(this);
    private void RemindersClick(object s, RoutedEventArgs e) => new RemindersWindow(model).Show(this);
    private void ProgrammeClick(object s, RoutedEventArgs e)
    {
        if (s is Button { Tag: ProgrammeMatch match })
            Guard(() => model.Play(match.Channel));
    }

    private void DownloadClick(object s, RoutedEventArgs e)
    {
        // The entry comes from the button's Tag when there is one; otherwise the entry on the open
        // detail view is used.
        var entry = (s as Button)?.Tag as Entry ?? model.DetailEntry;
        if (entry is null)
        {
            return;
        }
        Guard(async () =>
        {
            // Declining the confirmation ends the action with nothing queued.
            if (!await Dialogs.Confirm(this, "Pobierz materiał", $"{entry.Title}\n\nZapiszemy pełny plik ze źródła w pamięci aplikacji. Może zajmować wiele GB. Postęp znajdziesz w Pobrane.", "Pobierz"))
            {
                return;
            }
            try
            {
                await model.EnqueueDownload(entry);
                new DownloadsWindow(model).Show(this);
            }
            catch (SourceException error)
            {
                await Dialogs.Confirm(this, "Pobieranie", error.Message, "OK");
            }
        });
    }

    private void SaveToListClick(object s, RoutedEventArgs e)
    {
        var entry = model.DetailEntry;
        if (entry is not null)
            new WatchListsWindow(model, entry).Show(this);
    }

    private void SavePlayingToList()
    {
        // Uses the entry that is playing now, not the one on the detail view.
        var entry = model.PlayingEntry;
        if (entry is not null)
            new WatchListsWindow(model, entry).Show(this);
    }

    private void SearchClick(object s, RoutedEventArgs e) => Guard(() => model.Navigate(Section.Movies, "search"));

    private void SavedAccountSelection(object s, SelectionChangedEventArgs e)
    {
        // Only the first newly selected item counts, and it must be a SavedAccount.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is SavedAccount account)
        {
            Guard(() => model.SelectSavedAccount(account));
        }
    }
}
