/*
 * Plays Entry items through one LibVLC engine and player and exposes the playback state to UI
 * bindings. Create builds the engine on a worker thread. Play swaps in new media built with
 * options from the stored preferences. Engine events are posted to the UI thread, where they
 * update Status and the track lists and raise Started, Failed or Finished. A 500 ms timer polls
 * position, length, playing state and seekability, applies a pending resume point and retries
 * track discovery. Engine log lines supply the hardware-decoding and deinterlace details for
 * QualityReport. Shutdown stops everything and releases the native objects once any running
 * transition ends.
 */
using System.Globalization;
using System.ComponentModel;
using MineLin.Core;
using LibVLCSharp.Shared;
using Avalonia.Threading;

namespace MineLin.Desktop;

/// <summary>
/// Wraps one LibVLC engine and player for the UI; public state changes are raised through
/// PropertyChanged, and the transition semaphore serialises Play, Stop, fault classification, the
/// quality report and shutdown.
/// </summary>
public sealed class PlaybackService : INotifyPropertyChanged, IDisposable
{
    private readonly LibVLC engine;
    private Media? media;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Set once, in Shutdown. Dispatch, Tick and the public calls check it so nothing touches the
    /// player after release begins.
    /// </summary>
    private volatile bool disposed;
    /// <summary>
    /// The single shutdown task, guarded by closeGate. Later Shutdown or Dispose calls get this
    /// same task back.
    /// </summary>
    private Task? closing;
    private readonly Lock closeGate = new();
    private readonly SemaphoreSlim transition = new(1, 1);
    /// <summary>
    /// Milliseconds to jump to once playback runs and is seekable; 0 means nothing is pending.
    /// </summary>
    private long pendingResume;
    private AppPreferences? preferences;
    /// <summary>
    /// The subtitle track to restore when subtitles are toggled back on; -1 means none has been
    /// remembered.
    /// </summary>
    private int lastSubtitle = -1;
    /// <summary>
    /// Written from the engine's log callback and read by QualityReport, hence volatile; Play
    /// clears both fields for each new entry.
    /// </summary>
    private volatile string? hardware;
    private volatile VideoQuality.DeinterlaceState? deinterlace;
    /// <summary>
    /// Last size reported by SetView; used only for the quality report text.
    /// </summary>
    private double viewWidth, viewHeight;
    /// <summary>
    /// Last known source picture size. Source keeps the previous value when the engine has no
    /// dimensions yet.
    /// </summary>
    private (uint Width, uint Height, uint SarNumerator, uint SarDenominator)? sourceSize;
    /// <summary>
    /// Counts timer ticks spent re-reading tracks while no audio track is known. Capped at 10,
    /// which is about five seconds at 500 ms.
    /// </summary>
    private int trackRetries;
    private bool dragging;
    public MediaPlayer Player { get; }
    public Entry? Entry { get; private set; }
    public long Position { get; private set; }
    public long Duration { get; private set; }
    public bool IsPlaying { get; private set; }
    public bool CanSeek { get; private set; }
    public bool BackgroundAudio { get; private set; }
    /// <summary>
    /// Ignored after disposal or when nothing is loaded; Play resets it to false for each new
    /// entry.
    /// </summary>
    public void SetBackgroundAudio(bool enabled)
    {
        if (!disposed && Entry != null) BackgroundAudio = enabled;
    }
    public string Status { get; private set; } = "Gotowy";
    public string PauseLabel => IsPlaying ? "Pauza" : "Wznów";
    /// <summary>
    /// Example: Position 65000 and Duration 0 gives "1:05 / NA ŻYWO", because a zero length is
    /// shown as a live stream.
    /// </summary>
    public string TimeLabel => Format(Position) + " / " + (Duration > 0 ? Format(Duration) : "NA ŻYWO");
    public string PositionLabel => Format(Position);
    public string DurationLabel => Duration > 0 ? Format(Duration) : "";
    public static string FormatTime(long ms) => Format(Math.Max(0, ms));
    /// <summary>
    /// Empty while playing, while the status is the playing text, or when no entry is loaded;
    /// otherwise the status itself becomes the visible notice.
    /// </summary>
    public string Notice => IsPlaying || Status == "Odtwarzanie" || Entry == null ? "" : Status;
    public bool HasNotice => Notice.Length > 0;
    public bool IsMuted { get; private set; }
    public void ToggleMute()
    {
        if (disposed) return;
        IsMuted = !IsMuted;
        Player.Mute = IsMuted;
        Changed(nameof(IsMuted));
    }
    public int CurrentAudio => disposed ? -1 : Player.AudioTrack;
    public int CurrentSubtitle => disposed ? -1 : Player.Spu;
    /// <summary>
    /// Example with tracks [-1 off, 3, 5] and track 5 active: the first call remembers 5 and
    /// switches subtitles off; the next call selects 5 again. If nothing was remembered, the first
    /// real track (3) is chosen. Returns null when the only track is "off".
    /// </summary>
    public TrackChoice? ToggleSubtitles()
    {
        if (disposed) return null;
        var tracks = SubtitleTracks.Where(t => t.Id != -1).ToArray();
        if (tracks.Length == 0) return null;
        if (Player.Spu != -1)
        {
            lastSubtitle = Player.Spu;
            Player.SetSpu(-1);
            return SubtitleTracks.FirstOrDefault(t => t.Id == -1) ?? new TrackChoice(-1, "Napisy wyłączone");
        }
        var selected = tracks.FirstOrDefault(t => t.Id == lastSubtitle) ?? tracks[0];
        Player.SetSpu(selected.Id);
        return selected;
    }
    /// <summary>
    /// Anonymous snapshot for diagnostics. The attached-window check reads the native handle field
    /// that matches the current operating system.
    /// </summary>
    internal object DiagnosticStats() => new
    {
        VideoDecoded = media?.Statistics.DecodedVideo ?? 0,
        AudioDecoded = media?.Statistics.DecodedAudio ?? 0,
        displayedPictures = media?.Statistics.DisplayedPictures ?? 0,
        nativeWindowAttached = OperatingSystem.IsWindows() ? Player.Hwnd != 0 : OperatingSystem.IsMacOS() ? Player.NsObject != 0 : Player.XWindow != 0
    };
    public IReadOnlyList<TrackChoice> AudioTracks { get; private set; } = Array.Empty<TrackChoice>();
    public IReadOnlyList<TrackChoice> SubtitleTracks { get; private set; } = Array.Empty<TrackChoice>();
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? ProgressTick;
    public event Action? Finished;
    public event Action? Started;
    public event Action<PlaybackFault>? Failed;
    /// <summary>
    /// Engine and player are built on a worker thread. If the player constructor throws, the engine
    /// is disposed before the exception propagates.
    /// </summary>
    public static async Task<PlaybackService> Create()
    {
        var options = VideoQuality.EngineOptions();
        var (engine, player) = await Task.Run(() =>
        {
            CoreInitialize();
            var vlc = new LibVLC(options);
            try { return (vlc, new MediaPlayer(vlc)); }
            catch { vlc.Dispose(); throw; }
        });
        return new PlaybackService(engine, player);
    }
    private string lastTimeLabel = "";
    private PlaybackService(LibVLC engine, MediaPlayer player)
    {
        this.engine = engine;
        Player = player;
        Player.Volume = 80;
        Player.EnableMouseInput = false;
        Player.EnableKeyInput = false;
        engine.Log += EngineLog;
        // Preferences are reapplied on every start, so the playback rate follows the section of
        // the entry now playing.
        Player.Playing += (_, _) => Dispatch(() =>
        {
            Status = "Odtwarzanie";
            if (preferences is not null) Configure(preferences);
            RefreshTracks();
            NotifyAll();
            Started?.Invoke();
        });
        Player.EncounteredError += (_, _) => Dispatch(() =>
        {
            Status = "Nie udało się odtworzyć materiału. Spróbuj ponownie lub wybierz inną pozycję.";
            NotifyAll();
            // Fault returns null while a transition holds the semaphore, and then Failed is not
            // raised for this error.
            if (Fault() is { } fault) Failed?.Invoke(fault);
        });
        Player.EndReached += (_, _) => Dispatch(() =>
        {
            Status = "Koniec materiału";
            NotifyAll();
            Finished?.Invoke();
        });
        // Track lists are re-read whenever elementary streams appear or disappear.
        Player.ESAdded += (_, _) => Dispatch(RefreshTracks);
        Player.ESDeleted += (_, _) => Dispatch(RefreshTracks);
        timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => Tick();
        timer.Start();
    }
    internal static void CoreInitialize()
    {
        // On Windows the bundled DLLs must sit in libvlc/win-x64, and a missing one fails early
        // with a clear message. Elsewhere null is passed, so LibVLCSharp chooses the library
        // location.
        var directory = Path.Combine(AppContext.BaseDirectory, "libvlc", OperatingSystem.IsWindows() ? "win-x64" : "");
        if (OperatingSystem.IsWindows() &&
            (!File.Exists(Path.Combine(directory, "libvlc.dll")) || !File.Exists(Path.Combine(directory, "libvlccore.dll"))))
            throw new DllNotFoundException("Brak dołączonych bibliotek VLC dla Windows.");
        LibVLCSharp.Shared.Core.Initialize(OperatingSystem.IsWindows() ? directory : null);
    }
    private void Dispatch(Action action)
    {
        // Disposal is checked twice: once before posting and again when the action runs, since
        // Shutdown can start in between.
        if (!disposed) Dispatcher.UIThread.Post(() => { if (!disposed) action(); });
    }
    /// <summary>
    /// Waits on the transition semaphore, so Play, Stop, Fault, QualityReport and Shutdown never
    /// overlap. A token cancelled during the wait throws before the semaphore is taken.
    /// </summary>
    public async Task Play(Entry entry, long resume, CancellationToken token = default)
    {
        await transition.WaitAsync(token);
        try
        {
        if (disposed) return;
        // Per-entry state is cleared before loading, so the report and subtitle retry logic never
        // show data from the previous entry.
        BackgroundAudio = false;
        Status = "Łączenie ze źródłem…";
        Entry = entry;
        trackRetries = 0;
        hardware = null;
        deinterlace = null;
        sourceSize = null;
        NotifyAll();
        // Stopping the player and creating the media run off the UI thread.
        await Task.Run(() =>
        {
            Player.Stop();
            // The address is parsed before the old media is released, so a malformed one leaves
            // the field holding live media.
            var address = new Uri(entry.Url);
            media?.Dispose();
            media = new Media(engine, address);
            foreach (var option in MediaOptions(preferences)) media.AddOption(option);
        }, token);
        // Cancellation after the media is built still leaves it in the field; the finally block
        // releases the semaphore either way.
        token.ThrowIfCancellationRequested();
        if (disposed) return;
        // The resume point is not applied here; Tick seeks to it once the player reports playing
        // and seekable.
        pendingResume = resume;
        Position = 0;
        Duration = 0;
        if (!Player.Play(media)) Status = "Nie udało się uruchomić odtwarzania.";
        NotifyAll();
        }
        finally { transition.Release(); }
    }
    /// <summary>
    /// Clears Entry, which makes Notice empty and stops Pause from acting until the next Play.
    /// </summary>
    public async Task Stop()
    {
        await transition.WaitAsync();
        try
        {
            if (disposed) return;
            await Task.Run(Player.Stop);
            Entry = null;
            pendingResume = 0;
            Position = 0;
            Duration = 0;
            IsPlaying = false;
            Status = "Zatrzymano";
            NotifyAll();
        }
        finally { transition.Release(); }
    }
    public void Pause()
    {
        if (Entry == null) return;
        // LibVLC's Pause toggles between paused and playing.
        Player.Pause();
    }
    /// <summary>
    /// Example: Seek(90000) with Length 60000 lands on 60000. A negative length turns the upper
    /// bound into 0, so the seek goes to the start.
    /// </summary>
    public void Seek(long milliseconds) { if (Player.IsSeekable) Player.Time = Math.Clamp(milliseconds, 0, Math.Max(0, Player.Length)); }
    /// <summary>
    /// While the seek bar is dragged, Position is not moved under the pointer.
    /// </summary>
    public void EnterDragging() => dragging = true;
    public void ExitDragging() => dragging = false;
    /// <summary>
    /// Values outside 0–100 are clamped and fractions truncated, so 80.7 becomes 80.
    /// </summary>
    public void SetVolume(double volume) => Player.Volume = (int)Math.Clamp(volume, 0, 100);
    public void Audio(TrackChoice? choice) { if (choice != null) Player.SetAudioTrack(choice.Id); }
    /// <summary>
    /// Remembers the currently active track before switching, so ToggleSubtitles can restore it
    /// later.
    /// </summary>
    public void Subtitles(TrackChoice? choice) { if (choice != null) { if (Player.Spu != -1) lastSubtitle = Player.Spu; Player.SetSpu(choice.Id); } }
    /// <summary>
    /// Missing settings fall back to defaults. With null settings the buffer is 1500, audio "pl",
    /// no subtitle language, and size 19, because the switch on a null string hits the default arm.
    /// </summary>
    internal static string[] MediaOptions(AppPreferences? settings)
    {
        var buffer = int.TryParse(settings?.String("buffer", "1500"), out var value) ? value : 1500;
        var audio = settings?.String("audioLanguage", "pl") ?? "pl";
        // A subtitle language is requested only when the subtitles flag is true.
        var subtitleLanguage = settings?.Bool("subtitles") == true ? settings.String("subtitleLanguage", "pl") : null;
        // The preference value "0.04" maps to 25 and "0.07" to 14; any other value, including
        // "0.0533", maps to 19.
        var subtitleSize = settings?.String("subtitleSize", "0.0533") switch { "0.04" => 25, "0.07" => 14, _ => 19 };
        return VideoQuality.MediaOptions(buffer, audio, subtitleLanguage, subtitleSize);
    }
    /// <summary>
    /// Stores the settings for the next MediaOptions and Playing event, and clears any forced
    /// aspect ratio, scale and crop so the picture is shown whole.
    /// </summary>
    public void Configure(AppPreferences settings)
    {
        preferences = settings;
        Player.AspectRatio = null;
        Player.Scale = 0;
        Player.CropGeometry = "";
        // Live entries always play at rate 1. Otherwise the value is parsed with invariant culture
        // and clamped: "3" becomes 2, and unparsable text becomes 1.
        var speed = Entry?.Section == Section.Live ? 1f :
            float.TryParse(settings.String("speed", "1"), CultureInfo.InvariantCulture, out var value) ? Math.Clamp(value, 0.5f, 2) : 1f;
        Player.SetRate(speed);
    }

    public void SetView(double width, double height)
    {
        if (disposed) return;
        viewWidth = width;
        viewHeight = height;
    }
    /// <summary>
    /// The first video track is taken, then replaced by the one whose Id matches the active video
    /// track. Engine errors are swallowed and the cached size is returned instead.
    /// </summary>
    private (uint Width, uint Height, uint SarNumerator, uint SarDenominator)? Source()
    {
        var current = media;
        if (current is null) return null;
        try
        {
            var active = Player.VideoTrack;
            VideoTrack? video = null;
            foreach (var track in current.Tracks)
                if (track.TrackType == TrackType.Video && (video == null || track.Id == active))
                    video = track.Data.Video;
            sourceSize = video is { Width: > 0, Height: > 0 } v
                ? (v.Width, v.Height, v.SarNum, v.SarDen)
                : sourceSize;
        }
        catch (VLCException)
        {
        }
        return sourceSize;
    }
    /// <summary>
    /// Null lines and lines of 300 characters or more are ignored. A line that yields a hardware
    /// adapter returns early, so it is never also tested for deinterlace state.
    /// </summary>
    private void EngineLog(object? sender, LogEventArgs e)
    {
        var message = e.Message;
        if (message is null || message.Length >= 300) return;
        if (message.Contains("hardware decoding"))
        {
            var adapter = VideoQuality.ParseHardwareLog(message);
            if (adapter is not null) { hardware = adapter; return; }
        }
        if (message.Contains("is_needed"))
        {
            var state = VideoQuality.ParseDeinterlaceLog(message);
            if (state is not null) deinterlace = state;
        }
    }
    /// <summary>
    /// Builds a multi-line text report of source size, frame rate, codec, deinterlace, decoding
    /// mode, view size and frame statistics.
    /// </summary>
    public string QualityReport()
    {
        if (disposed || Entry is null) return "Brak odtwarzanego materiału.";
        // As in Fault, Wait(0) does not block: while a Play or Stop holds the semaphore, media may
        // be in the middle of being replaced or disposed, so only the status is reported.
        if (!transition.Wait(0)) return Status;
        try
        {
        var lines = new List<string>();
        var source = Source();
        MediaTrack? videoTrack = null;
        try
        {
            foreach (var item in media?.Tracks ?? Array.Empty<MediaTrack>())
                if (item.TrackType == TrackType.Video && (videoTrack == null || item.Id == Player.VideoTrack)) videoTrack = item;
        }
        catch (VLCException) { }
        VideoTrack? video = videoTrack?.Data.Video;
        // SAR is shown only when it is known and not square, for example 64:45; a 1:1 ratio is
        // omitted.
        lines.Add(source is { } s
            ? $"Źródło: {s.Width}×{s.Height} px" + (s.SarNumerator > 0 && s.SarNumerator != s.SarDenominator ? $" · SAR {s.SarNumerator}:{s.SarDenominator}" : "") +
              " · " + (video is { FrameRateNum: > 0 } track ? VideoQuality.FrameRate(track.FrameRateNum, track.FrameRateDen) : "?") + " kl./s"
            : "Źródło: brak informacji o obrazie (jeszcze się ładuje?)");
        if (videoTrack is { } v)
            lines.Add("Kodek: " + VideoQuality.Fourcc(v.Codec) + (media?.CodecDescription(TrackType.Video, v.Codec) is { Length: > 0 } id ? " · " + id : ""));
        lines.Add("Przeplot: " + (deinterlace is { } d ? (d.Needed ? "wykryty · filtr Yadif 2x włączony automatycznie" : "nie wykryto · bez filtra") : "brak danych z dekodera"));
        lines.Add("Dekodowanie (automatyczne): " + (hardware is { } h ? "sprzętowe · " + h : "programowe (VLC nie zgłosił dekodera sprzętowego)"));
        lines.Add($"Widok: {viewWidth:0}×{viewHeight:0} px · cały obraz w proporcjach źródła, jakość dostawcy bez ograniczeń");
        if (media is { } current)
        {
            var stats = current.Statistics;
            lines.Add($"Klatki: wyświetlone {stats.DisplayedPictures} · zgubione {stats.LostPictures} · zdekodowane {stats.DecodedVideo}");
            lines.Add($"Przepływ wejściowy: {stats.InputBitrate * 8000:0} kb/s · uszkodzone pakiety: {stats.DemuxCorrupted}");
        }
        return string.Join('\n', lines);
        }
        finally { transition.Release(); }
    }
    /// <summary>
    /// Runs every 500 ms on the UI thread. Each property is raised only when its value actually
    /// changes, to limit binding churn.
    /// </summary>
    private void Tick()
    {
        if (disposed) return;
        var time = Math.Max(0, Player.Time);
        var length = Math.Max(0, Player.Length);
        var playing = Player.IsPlaying;
        var canSeek = Entry?.Section is not Section.Live && Player.IsSeekable;
        // While the seek bar is dragged, the polled time is discarded rather than queued.
        if (!dragging && time != Position) { Position = time; Changed(nameof(Position)); }
        if (length != Duration) { Duration = length; Changed(nameof(Duration)); }
        var label = TimeLabel;
        // The three label properties are raised together, and only when the combined text changes.
        if (label != lastTimeLabel) { lastTimeLabel = label; Changed(nameof(TimeLabel)); Changed(nameof(PositionLabel)); Changed(nameof(DurationLabel)); }
        if (playing != IsPlaying) { IsPlaying = playing; Changed(nameof(IsPlaying)); Changed(nameof(PauseLabel)); Changed(nameof(Notice)); Changed(nameof(HasNotice)); }
        if (canSeek != CanSeek) { CanSeek = canSeek; Changed(nameof(CanSeek)); }
        // Uses the IsPlaying value updated just above, so the seek happens on the first tick that
        // sees playback running.
        if (pendingResume > 0 && IsPlaying && Player.IsSeekable)
        {
            Player.Time = pendingResume;
            pendingResume = 0;
        }
        // Some streams report tracks late, so they are re-read on up to 10 ticks while no audio
        // track is known.
        if (IsPlaying && AudioTracks.Count == 0 && trackRetries < 10)
        {
            trackRetries++;
            RefreshTracks();
        }
        ProgressTick?.Invoke();
    }
    private void Changed(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    /// <summary>
    /// Track -1 of the subtitle list is given a fixed "off" label. Each list is replaced and raised
    /// only when it differs from the current one by SequenceEqual.
    /// </summary>
    private void RefreshTracks()
    {
        var audio = Player.AudioTrackDescription.Select(x => new TrackChoice(x.Id, x.Name)).ToArray();
        var subtitles = Player.SpuDescription.Select(x => new TrackChoice(x.Id, x.Id == -1 ? "Napisy wyłączone" : x.Name)).ToArray();
        if (!audio.SequenceEqual(AudioTracks)) { AudioTracks = audio; Changed(nameof(AudioTracks)); }
        if (!subtitles.SequenceEqual(SubtitleTracks)) { SubtitleTracks = subtitles; Changed(nameof(SubtitleTracks)); }
    }
    /// <summary>
    /// One hour or more uses h:mm:ss, so 3725000 ms gives "1:02:05"; shorter times use m:ss, so
    /// 65000 ms gives "1:05".
    /// </summary>
    private static string Format(long ms) => ms >= 3600000 ? TimeSpan.FromMilliseconds(ms).ToString(@"h\:mm\:ss") : TimeSpan.FromMilliseconds(ms).ToString(@"m\:ss");
    /// <summary>
    /// A null property name signals that every property may have changed.
    /// </summary>
    private void NotifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    /// <summary>
    /// Does not block. While a transition runs it returns null; with no media loaded it reports a
    /// transmission fault; otherwise it classifies from bytes read against frames decoded.
    /// </summary>
    private PlaybackFault? Fault()
    {
        if (!transition.Wait(0)) return null;
        try
        {
            return media is null
                ? PlaybackFault.Transmission
                : LiveReconnectPolicy.Classify(media.Statistics.DemuxReadBytes, media.Statistics.DecodedVideo + media.Statistics.DecodedAudio);
        }
        finally { transition.Release(); }
    }
    public void Dispose() => Shutdown();
    /// <summary>
    /// The lock makes concurrent calls share one task. Disposal is flagged and the timer stopped
    /// right away; the native release then waits for any running Play or Stop to finish.
    /// </summary>
    public Task Shutdown()
    {
        lock (closeGate)
        {
            if (closing is not null) return closing;
            disposed = true;
            timer.Stop();
            return closing = Task.Run(async () =>
            {
                await transition.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The player is stopped and released before the media and the engine it was
                    // created from.
                    Player.Stop();
                    Player.Dispose();
                    media?.Dispose();
                    media = null;
                    engine.Dispose();
                }
                finally { transition.Release(); }
            });
        }
    }
}
