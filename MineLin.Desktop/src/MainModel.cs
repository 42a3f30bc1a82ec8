/*
 * Holds the desktop UI state for a streaming catalog: signing in and out, browsing live channels,
 * movies and series, filtering and paging the visible items, showing a title's detail with seasons
 * and related titles, and reacting to player events. Catalog rows are fetched per section into
 * catalogs, turned into cached VariantIndex objects that group versions of the same title, and
 * then filtered, sorted and paged into Items by Filter, which many actions end by calling.
 * Navigation, detail loads, refreshes and live reconnects each take a token from a cancellation
 * source that the next operation of the same kind cancels. After each await, the code checks that
 * token, or checks that the account is unchanged, before it writes shared state. Bindings are told
 * of changes through Changed for one property and All for every property.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Avalonia.Threading;
using MineLin.Core;

namespace MineLin.Desktop;

public sealed partial class MainModel : INotifyPropertyChanged, IDisposable
{
    private readonly FrogClient client;
    private readonly AccountStore accountStore;
    private readonly ISecretStore secrets;
    private readonly NetworkPolicy network;
    private readonly DisplayAwake displayAwake = new();
    /// <summary>
    /// Sections listed here get their next Navigate fetch with the refresh flag set, because Remove
    /// returns true only once per added section and clears it in the same call.
    /// </summary>
    private readonly HashSet<Section> forceRefresh = [];
    /// <summary>
    /// Guide cache keyed by the local date as yyyy-MM-dd, a bar and the channel Id, so yesterday's
    /// lists are simply not found after midnight; Logout clears it.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<Programme>> guideData = [];
    /// <summary>
    /// Lets only one guide request run at a time; ChannelGuide checks the cache again after
    /// entering, so two callers asking for the same channel cause a single fetch.
    /// </summary>
    private readonly SemaphoreSlim guideGate = new(1, 1);
    /// <summary>
    /// Held by Logout and Shutdown while the player is torn down, so the two never shut the same
    /// PlaybackService down at once.
    /// </summary>
    private readonly SemaphoreSlim playbackGate = new(1, 1);
    private readonly PlaybackDataEstimate dataEstimate = new();
    private readonly PlaybackSleepTimer sleepTimer = new();
    private readonly LiveReconnectPolicy liveReconnect = new();
    private readonly SourceCheckLimiter sourceChecks = new();
    /// <summary>
    /// Replaced by CancelReconnect at each live recovery; cancelling it cuts short the pending
    /// delay in RecoverLive, so an older recovery cannot restart the stream after a newer one or
    /// after Stop.
    /// </summary>
    private CancellationTokenSource reconnect = new();
    private IReadOnlyList<Entry> playingVersions = [];
    /// <summary>
    /// Date string of the last ScanGuide that visited every channel; a second scan on the same day
    /// returns at once unless a refresh is asked for.
    /// </summary>
    private string? scannedDay;
    private CancellationTokenSource guideScan = new();
    /// <summary>
    /// Generation counter raised by CancelGuideScan; a scan remembers the value it started with and
    /// only clears GuideBusy or writes GuideProgress while the value still matches, so a cancelled
    /// scan cannot overwrite the state of a newer one.
    /// </summary>
    private int guideScanRun;
    public ObservableCollection<Entry> PostPlaybackTitles { get; } = [];

    /// <summary>
    /// Raw rows per section exactly as the client returned them; the list reference itself is what
    /// indexes compares to decide whether a cached index is stale.
    /// </summary>
    private readonly Dictionary<Section, IReadOnlyList<Entry>> catalogs = [];
    private readonly Dictionary<string, SeriesDetails> seriesInfo = [];
    /// <summary>
    /// Each cached VariantIndex is stored with the raw list it was built from; when catalogs holds
    /// a different list for the section, Rows and PrepareIndexes rebuild the index.
    /// </summary>
    private readonly Dictionary<Section, (IReadOnlyList<Entry> raw, VariantIndex index)> indexes = [];
    /// <summary>
    /// Detail entries left through OpenRelated, so Back can return to them; OpenRelated keeps at
    /// most eight.
    /// </summary>
    private readonly Stack<Entry> relatedHistory = new();
    /// <summary>
    /// Random per model instance and added to shuffleEpoch as the seed for shuffled sorting and for
    /// suggestions, so a random order stays the same across refilters until Reshuffle raises the
    /// epoch.
    /// </summary>
    private readonly ulong discoverySeed = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
    private ulong shuffleEpoch;
    private CancellationTokenSource navigation = new();
    /// <summary>
    /// Debounce source for search typing; each ScheduleFilter call cancels the wait started by the
    /// previous keystroke.
    /// </summary>
    private CancellationTokenSource filterDelay = new();
    /// <summary>
    /// The "Wszystkie" group stands for no category filter; Filter skips the category test when
    /// group holds it or is empty.
    /// </summary>
    private string username = "", password = "", query = "", sort = "Domyślne", group = "Wszystkie";
    private Account? account;
    private LibraryStore? library;
    private bool rememberAccount;
    private string error = "", title = "Telewizja", summary = "", detailTitle = "", detailPlot = "";
    private bool busy, logged, showPlayer, showDetail;
    /// <summary>
    /// Items shows pageSize rows, starting at 60 and growing by 60 with each More call; most
    /// actions that change the result set put it back to 60.
    /// </summary>
    private int pageSize = 60, selectedSeason = 1;
    /// <summary>
    /// One of "catalog", "home", "search", "history", "favorites" or "list"; it chooses the rows in
    /// CurrentEntries and which Nav flags are lit.
    /// </summary>
    private string mode = "catalog";
    private Section section;
    private bool disposed;
    private Entry? detail;
    private IReadOnlyList<Episode> episodes = [];
    private IReadOnlyList<Episode> playbackEpisodes = [];
    /// <summary>
    /// Id of the watch list shown while mode is "list"; CurrentEntries keeps only entries on this
    /// list.
    /// </summary>
    private string? activeMediaList;
    /// <summary>
    /// Environment.TickCount64 value, in milliseconds, of the last periodic save in OnProgress,
    /// used to space saves at least ten seconds apart.
    /// </summary>
    private long lastSaved;
    /// <summary>
    /// Position and entry key seen at the previous playing tick; OnProgress passes the span from
    /// that position to the current one to library.Record, but only while the key stays the same.
    /// </summary>
    private long lastObservedPosition;
    private string? lastObservedKey;
    /// <summary>
    /// Key of the entry whose next-episode and post-playback prompts were dismissed; the prompts
    /// stay hidden for that entry only.
    /// </summary>
    private string? nextPromptDismissed;
    private Entry? followingEpisode;
    private bool postPlayback;
    private Entry? previousChannel;
    private string? accountWarning;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The end card needs the player on screen, a non-live title in its credits, and no dismissal
    /// for the current entry.
    /// </summary>
    public bool PostPlaybackVisible => ShowPlayer && postPlayback && nextPromptDismissed != Playback?.Entry?.Key;
    public BatchCollection<Entry> Items { get; } = [];
    public ObservableCollection<string> Groups { get; } = ["Wszystkie"];
    public ObservableCollection<int> Seasons { get; } = [];
    public ObservableCollection<Entry> Episodes { get; } = [];
    public ObservableCollection<Programme> Guide { get; } = [];
    public ObservableCollection<Entry> RelatedParts { get; } = [];
    public ObservableCollection<Entry> RelatedSimilar { get; } = [];
    public ObservableCollection<HomeShelf> HomeShelves { get; } = [];
    public BatchCollection<ProgrammeMatch> ProgrammeMatches { get; } = [];
    public ObservableCollection<SavedAccount> SavedAccounts { get; } = [];
    public PlaybackService? Playback { get; private set; }
    public DownloadStore? Downloads { get; private set; }
    public bool GuideBusy { get; private set; }
    public string GuideProgress { get; private set; } = "Ramówka nie została jeszcze pobrana.";
    public bool IsGlobalSearch => mode == "search";
    public bool NavSearch => mode == "search";
    public bool HasProgrammeMatches => IsGlobalSearch && ProgrammeMatches.Count > 0;
    /// <summary>
    /// Labels for every sort mode, offered for movies and series.
    /// </summary>
    private static readonly IReadOnlyList<string> MediaSorts =
        CatalogRules.SortModes.Select(x => x.Label).ToArray();
    /// <summary>
    /// Channels get the same sort modes without the shuffle mode.
    /// </summary>
    private static readonly IReadOnlyList<string> LiveSorts =
        CatalogRules.SortModes.Where(x => x.Key != "shuffle").Select(x => x.Label).ToArray();
    public IReadOnlyList<string> Sorts => IsLive ? LiveSorts : MediaSorts;
    public string Username { get => username; set { username = value ?? ""; Changed(); } }
    public string Password { get => password; set { password = value ?? ""; Changed(); } }
    public bool RememberAccount { get => rememberAccount; set { rememberAccount = value; Changed(); } }
    public bool CanRememberAccount => accountStore.CanRemember;
    public bool HasSavedAccounts => SavedAccounts.Count > 0;
    public string Query { get => query; set { query = value ?? ""; Changed(); ScheduleFilter(); } }
    public string SelectedGroup { get => group; set { group = value; Changed(); pageSize = 60; Filter(); } }
    /// <summary>
    /// Ignores null and an unchanged label; otherwise it stores the sort key under the current
    /// section's setting, resets paging and refilters, and raises CanReshuffle because only the
    /// "Losowo" label allows reshuffling.
    /// </summary>
    public string SelectedSort { get => sort; set { if (value is not null && sort != value) { sort = value; Preferences.Put(CatalogRules.SortSetting(section), CatalogRules.SortKey(sort)); Changed(); Changed(nameof(CanReshuffle)); pageSize = 60; Filter(); } } }
    public int SelectedSeason { get => selectedSeason; set { selectedSeason = value; Changed(); UpdateEpisodes(); } }
    public bool Busy { get => busy; private set { busy = value; Changed(); } }
    public bool LoggedIn { get => logged; private set { logged = value; All(); } }
    public bool LoginVisible => !LoggedIn;
    public bool ShowPlayer { get => showPlayer; private set { showPlayer = value; All(); } }
    public bool ShowDetail { get => showDetail; private set { showDetail = value; All(); } }
    public bool ShowCatalog => LoggedIn && !ShowPlayer && !ShowDetail && mode != "home";
    public bool ShowHome => LoggedIn && !ShowPlayer && !ShowDetail && mode == "home";
    public bool NavHome => mode == "home";
    public bool CanReshuffle => SelectedSort == "Losowo";
    public bool HasRelatedParts => RelatedParts.Count > 0;
    public bool HasRelatedSimilar => RelatedSimilar.Count > 0;
    public bool IsLive => section == Section.Live;
    /// <summary>
    /// Movies and series always use cards; channels use cards only when the "channel-layout"
    /// preference is "tiles".
    /// </summary>
    public bool IsCards => !IsLive || Preferences.String("channel-layout", "list") == "tiles";
    public bool ShowLiveList => IsLive && !IsCards;
    /// <summary>
    /// A numeric column preference is clamped to 4..7 for channels or 3..5 for other sections;
    /// otherwise four columns are assumed with a 230 minimum. With width 980 and "4":
    /// floor(980/4)-16 = 229. With "auto": 229 is raised to 230. For channels, "10" clamps to 7:
    /// floor(980/7)-16 = 124, raised to 140.
    /// </summary>
    public double CardWidth => int.TryParse(Preferences.String(IsLive ? "tv-channel-columns" : "tv-movie-columns", "auto"), out var columns)
        ? Math.Max(140, Math.Floor(catalogWidth / Math.Clamp(columns, IsLive ? 4 : 3, IsLive ? 7 : 5)) - 16)
        : Math.Max(230, Math.Floor(catalogWidth / 4) - 16);
    /// <summary>
    /// The home page always uses the movie column preference, clamped to 3..5, with the same
    /// four-column fallback and 230 minimum as CardWidth.
    /// </summary>
    public double HomeCardWidth => int.TryParse(Preferences.String("tv-movie-columns"), out var columns)
        ? Math.Max(140, Math.Floor(catalogWidth / Math.Clamp(columns, 3, 5)) - 16)
        : Math.Max(230, Math.Floor(catalogWidth / 4) - 16);
    /// <summary>
    /// Posters are 0.6 of the card width, rounded; a 229 card gives 137.4, which becomes 137.
    /// </summary>
    public double HomePosterHeight => Math.Round(HomeCardWidth * .6);
    public double CardPosterHeight => Math.Round(CardWidth * .6);
    /// <summary>
    /// An entry picked through SetHero wins; otherwise the first non-live entry is used, taken from
    /// the home shelves on the home page and from Items elsewhere.
    /// </summary>
    public Entry? ActiveHero => heroEntry ?? (ShowHome
        ? HomeShelves.SelectMany(s => s.Entries).FirstOrDefault(e => e.Section != Section.Live)
        : Items.FirstOrDefault(e => e.Section != Section.Live));
    public bool ShowHomeHero => ShowHome && ActiveHero is not null;
    public bool ShowCatalogHero => ShowCatalog && IsCards && !IsLive && ActiveHero is not null;
    public string HeroTitle => ActiveHero?.Title ?? "";
    public string HeroPoster => ActiveHero?.Poster ?? "";
    /// <summary>
    /// Joins group, year and subtitle with " · ", dropping blank parts and repeats, so a year equal
    /// to the subtitle appears once.
    /// </summary>
    public string HeroMeta => ActiveHero is null ? ""
        : string.Join(" · ", new[] { ActiveHero.Group, ActiveHero.Year, ActiveHero.Subtitle }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
    public string HeroPlot => string.IsNullOrWhiteSpace(ActiveHero?.Plot)
        ? "Kliknij wybrany tytuł, aby otworzyć szczegóły i odtworzyć."
        : ActiveHero.Plot;
    private Entry? heroEntry;
    /// <summary>
    /// Live entries are never used as the hero, and picking the same instance again raises no
    /// notifications; any other pick raises every hero-bound property, because all of them derive
    /// from ActiveHero.
    /// </summary>
    public void SetHero(Entry? entry)
    {
        if (entry is null || entry.Section == Section.Live || ReferenceEquals(heroEntry, entry)) return;
        heroEntry = entry;
        Changed(nameof(ActiveHero)); Changed(nameof(ShowHomeHero)); Changed(nameof(ShowCatalogHero));
        Changed(nameof(HeroTitle)); Changed(nameof(HeroPoster)); Changed(nameof(HeroMeta)); Changed(nameof(HeroPlot));
    }
    public Task OpenHero() => ActiveHero is { } entry ? Open(entry) : Task.CompletedTask;
    private double catalogWidth = 980;
    /// <summary>
    /// Width changes under one pixel are ignored so layout jitter does not recompute every card
    /// size; a real change raises the four size properties that depend on catalogWidth.
    /// </summary>
    public void CatalogWidth(double width)
    {
        if (Math.Abs(catalogWidth - width) < 1) return;
        catalogWidth = width;
        Changed(nameof(CardWidth)); Changed(nameof(CardPosterHeight));
        Changed(nameof(HomeCardWidth)); Changed(nameof(HomePosterHeight));
    }
    public bool NavLive => mode == "catalog" && section == Section.Live;
    public bool NavMovies => mode == "catalog" && section == Section.Movies;
    public bool NavSeries => mode == "catalog" && section == Section.Series;
    public bool NavFavorites => mode is "favorites" or "list";
    public bool NavHistory => mode == "history";
    public bool IsSeriesDetail => detail?.IsSeries == true;
    public bool IsPlayableDetail => detail is not null && !detail.IsSeries;
    public string DetailExternalUrl => detail?.Url ?? "";
    public bool HasEpisodes => Episodes.Count > 0;
    public bool HasGuide => Guide.Count > 0;
    public bool NextEpisodeVisible => ShowPlayer && followingEpisode is not null && nextPromptDismissed != Playback?.Entry?.Key;
    public string NextEpisodeTitle => followingEpisode?.Title ?? "";
    public bool PreviousEpisodeVisible => ShowPlayer && previousEpisode is not null && Playback?.Entry is not null;
    public string PreviousEpisodeTitle => previousEpisode is null ? ""
        : $"Poprzedni odcinek · S{previousEpisode.Season}:E{previousEpisode.Episode}";
    public bool HasMore { get; private set; }
    public bool Empty => !Busy && Items.Count == 0;
    public string Error { get => error; private set { error = value; Changed(); Changed(nameof(HasError)); } }
    public bool HasError => Error.Length > 0;
    public void DismissError() => Error = "";
    public bool EndCardVisible => NextEpisodeVisible || PostPlaybackVisible;
    public bool PostPlaybackCardVisible => PostPlaybackVisible && !NextEpisodeVisible;
    public bool HasLastChannel => previousChannel is not null;
    public string Title { get => title; private set { title = value; Changed(); } }
    public string Summary { get => summary; private set { summary = value; Changed(); } }
    public string DetailTitle { get => detailTitle; private set { detailTitle = value; Changed(); } }
    public string DetailPlot { get => detailPlot; private set { detailPlot = value; Changed(); } }
    public string DetailPoster => detail?.Poster ?? "";
    public string DetailEdition => detail is null ? "" : VariantIndex.VersionLabel(detail);
    public string Clock { get; private set; } = DateTime.Now.ToString("HH:mm");
    public bool HasVersions => detail is not null && Options(detail).Count > 1;
    public string FavoriteLabel => detail is not null && Options(detail).Any(e => library?.Favorites.Contains(e.Key) == true)
        ? "♥  Usuń z mojej listy" : "♡  Dodaj do mojej listy";
    public Func<IReadOnlyList<Entry>, Task<Entry?>>? ChooseVersion { get; set; }
    public Func<string, Task<bool>>? ConfirmMeteredPlayback { get; set; }
    public Entry? DetailEntry => detail;
    public Entry? PlayingEntry => Playback?.Entry;
    public IReadOnlyList<WatchList> WatchLists => library?.Lists ?? [];
    public string ActiveChannelListLabel => library?.Lists.FirstOrDefault(x => x.Id == library.ActiveChannelList)?.Name
        ?? "Wszystkie kanały";
    public string AccountLabel => account?.Username ?? "";
    public string AccountIdentity => account?.Identity ?? "";
    public string PlayingTitle => Playback?.Entry?.Title ?? "Odtwarzacz";
    public bool PlayingLive => PlayingEntry?.Section == Section.Live;
    public bool PlayingVod => PlayingEntry is not null && !PlayingLive;
    /// <summary>
    /// A playing entry counts as a series episode only when it has a parent id and an episode list
    /// has been loaded for playback; with nothing playing, the lifted comparison on null yields
    /// false.
    /// </summary>
    public bool PlayingSeries => PlayingEntry?.ParentId.Length > 0 && playbackEpisodes.Count > 0;
    public bool HasPlayerList => PlayingLive || PlayingSeries;
    public string PlayerListTip => PlayingLive ? "Lista kanałów (Enter)" : "Odcinki (Enter)";
    /// <summary>
    /// During live playback there is always a next channel, because ChangeChannel wraps around; for
    /// other entries it depends on EpisodePlaybackQueue finding a following episode.
    /// </summary>
    public bool HasNextItem => PlayingLive || PlayingEntry is { } entry
        && EpisodePlaybackQueue.Resolve(entry, playbackEpisodes).Following is not null;
    public bool HasPreviousItem => PlayingLive || PreviousEpisodeVisible;
    public string NextItemTip => PlayingLive ? "Następny kanał (PgUp, Shift+N)"
        : PlayingEntry is { } entry && EpisodePlaybackQueue.Resolve(entry, playbackEpisodes).Following is { } next
            ? $"Następny odcinek · S{next.Season}:E{next.Episode} (Shift+N)" : "Następny odcinek (Shift+N)";
    public string PreviousItemTip => PlayingLive ? "Poprzedni kanał (PgDn, Shift+P)" : PreviousEpisodeTitle + " (Shift+P)";
    /// <summary>
    /// Episodes show season and episode, movies show their year, and channels show their number,
    /// when it is positive, followed by the current guide title or "Na żywo".
    /// </summary>
    public string PlayingSubtitle => PlayingEntry is not { } e ? ""
        : e.Section != Section.Live ? e.Episode > 0 ? $"Sezon {e.Season} · odcinek {e.Episode}" : e.Year
        : (e.Number > 0 ? e.Number + " · " : "") + (NowProgramme?.Title ?? "Na żywo");
    /// <summary>
    /// Reads the Guide collection only during live playback, at the current local time.
    /// </summary>
    public Programme? NowProgramme => PlayingLive ? LiveProgramme.Current(Guide, DateTimeOffset.Now) : null;
    public bool HasNowProgramme => NowProgramme is not null;
    public string NowProgrammeTime => NowProgramme?.Time ?? "";
    private readonly ReminderStore reminders;
    private long lastZoneCheck;
    private string reminderZone = TimeZoneInfo.Local.Id;
    public string DataDirectory { get; }
    public AppPreferences Preferences { get; }
    public ReminderStore Reminders => reminders;
    public event Action<WatchReminder>? ReminderDue;
    public bool PlayerLogoVisible => Preferences.Bool("playerLogo");
    public bool ClockVisible => Preferences.Bool("clock");
    public double ClockSize => double.TryParse(Preferences.String("clockSize", "20"), out var size) ? size : 20;
    public string NowProgrammeRemaining => NowProgramme is { } programme ? LiveProgramme.Remaining(programme, DateTimeOffset.Now) : "";
    public double NowProgress => NowProgramme is { } programme ? LiveProgramme.Progress(programme, DateTimeOffset.Now) * 100 : 0;
    public string NextProgrammeLabel
    {
        get
        {
            if (!PlayingLive) return "";
            // Takes the first programme, in Guide's order, that starts at or after now; with none,
            // the label is empty.
            if (Guide.FirstOrDefault(p => p.Start >= DateTimeOffset.Now) is not { } next) return "";
            return "Następnie " + next.Start.ToLocalTime().ToString("HH:mm") + " · " + next.Title;
        }
    }
    /// <summary>
    /// Live playback moves one channel forward; otherwise the following episode from the playback
    /// episode list is played, and nothing happens at the last episode.
    /// </summary>
    public async Task PlayNextItem()
    {
        if (PlayingLive) { await ChangeChannel(1); return; }
        if (PlayingEntry is { } current)
        {
            if (EpisodePlaybackQueue.Resolve(current, playbackEpisodes).Following is { } next) await Play(next, false, false, false);
        }
    }
    /// <summary>
    /// Sums the counted watch cycles of every version of the title, and only while the history
    /// preference is on.
    /// </summary>
    public string DetailWatchCount => Preferences.Bool("history") && detail is not null
        ? $"Obejrzano: {Options(detail).Sum(e => library?.Cycles.GetValueOrDefault(e.Key)?.Count ?? 0)} razy" : "";
    public bool CanPlayDetail => detail is not null && (!detail.IsSeries || episodes.Count > 0);
    /// <summary>
    /// For series, the label names the episode ContinuationEpisode would start; for movies,
    /// "Oglądaj dalej" appears when resume is on and the preferred version has a saved resume
    /// position above zero.
    /// </summary>
    public string DetailPlayLabel => detail?.IsSeries == true
        ? ContinuationEpisode() is { } next ? $"▶ Kontynuuj S{next.Season}:E{next.Episode}" : "▶ Oglądaj"
        : detail is not null && Preferences.Bool("resume") && library?.Resume(Preferred(detail)) > 0 ? "▶ Oglądaj dalej" : "▶ Oglądaj";
    public IReadOnlyList<Entry> PlayingVersions => PlayingEntry is null ? [] : playingVersions;
    /// <summary>
    /// Falls back to the entry title when the index gives no version label.
    /// </summary>
    public static string VersionLabel(Entry entry) =>
        string.IsNullOrEmpty(VariantIndex.VersionLabel(entry)) ? entry.Title : VariantIndex.VersionLabel(entry);
    /// <summary>
    /// Records the chosen version as preferred under the title's canonical key before playing it;
    /// the third argument to Play is true only when the version's Url is an absolute file URI.
    /// </summary>
    public async Task SwitchVersion(Entry version)
    {
        var current = PlayingEntry;
        if (current is null || version.Key == current.Key) return;
        library?.PreferVersion(Canonical(version), version.Key);
        await Play(version, false, Uri.TryCreate(version.Url, UriKind.Absolute, out var uri) && uri.IsFile, false);
    }
    public async Task PlayPreviousItem()
    {
        if (PlayingLive) await ChangeChannel(-1);
        else await PlayPreviousEpisode();
    }
    public BatchCollection<ChannelRow> PanelChannels { get; } = [];
    private string panelQuery = "";
    public string PanelQuery { get => panelQuery; set { panelQuery = value ?? ""; Changed(); RefreshPanelChannels(); } }
    /// <summary>
    /// Folds the trimmed query the same way as the channel search keys, then keeps channels whose
    /// key contains it or whose number text equals it; "12" keeps channel 12 and every channel
    /// whose key contains "12". Each row gets the current programme from the cached guide only and
    /// is marked when its key equals the playing entry's canonical key.
    /// </summary>
    public void RefreshPanelChannels()
    {
        var q = SearchText.Fold(panelQuery.Trim());
        var playing = PlayingEntry is null ? null : Canonical(PlayingEntry);
        var current = DateTimeOffset.Now;
        PanelChannels.ReplaceAll(Channels
            .Where(c => q.Length == 0 || c.SearchKey.Contains(q)
                || c.Number.ToString(CultureInfo.InvariantCulture) == q)
            .Select(c => new ChannelRow(c, c.Number > 0 ? c.Number.ToString(CultureInfo.InvariantCulture) : "",
                c.Title, c.Poster, LiveProgramme.Current(KnownGuide(c), current)?.Title ?? "", c.Key == playing))
            .ToArray());
    }
    public ObservableCollection<Programme> PanelGuide { get; } = [];
    private CancellationTokenSource panelGuideLoad = new();
    private Entry? panelGuideChannel;
    public Entry? PanelGuideChannel => panelGuideChannel;
    public string PanelGuideTitle => panelGuideChannel is { } c
        ? (c.Number > 0 ? c.Number + " · " : "") + c.Title : "";
    public bool PanelGuideBrowsing => panelGuideChannel is not null && PlayingEntry is not null
        && Canonical(panelGuideChannel) != Canonical(PlayingEntry);
    public string PanelGuideStatus { get; private set; } = "";
    /// <summary>
    /// Without an argument, it shows the guide of the playing channel, preferring its entry from
    /// the channel list. Any earlier guide load is cancelled so its late result cannot overwrite
    /// this one.
    /// </summary>
    public async Task ShowPanelGuide(Entry? channel = null)
    {
        channel ??= PlayingEntry is { Section: Section.Live } playing
            ? Channels.FirstOrDefault(c => c.Key == Canonical(playing)) ?? playing : null;
        panelGuideLoad.Cancel(); panelGuideLoad.Dispose();
        panelGuideLoad = new();
        var token = panelGuideLoad.Token;
        panelGuideChannel = channel;
        PanelGuide.Clear();
        PanelGuideStatus = channel is null ? "Brak kanału." : "Pobieranie ramówki…";
        Changed(nameof(PanelGuideChannel)); Changed(nameof(PanelGuideTitle));
        Changed(nameof(PanelGuideStatus)); Changed(nameof(PanelGuideBrowsing));
        if (channel is null) return;
        try
        {
            var guide = await ChannelGuide(channel, token);
            // The await may finish after another channel was chosen, so a cancelled token leaves
            // the panel to the newer load.
            if (token.IsCancellationRequested) return;
            var now = DateTimeOffset.Now;
            // Programmes that have already ended are dropped, so only the rest of the day is
            // listed.
            foreach (var programme in guide.Where(p => p.End > now)) PanelGuide.Add(programme);
            // Distinguishes a source that sent no guide at all from a guide whose programmes have
            // all ended.
            PanelGuideStatus = guide.Count == 0 ? "Źródło nie udostępnia ramówki tego kanału."
                : PanelGuide.Count == 0 ? "Brak dalszych audycji na dziś." : "";
        }
        catch (OperationCanceledException) { return; }
        catch (SourceException error) { if (token.IsCancellationRequested) return; PanelGuideStatus = error.Message; }
        Changed(nameof(PanelGuideStatus));
    }
    /// <summary>
    /// Steps through the channel list with wrap-around. With 5 channels, index 4 and delta +1 gives
    /// (4+1+5)%5 = 0. A channel not found counts as index 0, so delta -1 gives 4.
    /// </summary>
    public async Task MovePanelGuide(int delta)
    {
        var channels = Channels;
        if (channels.Count == 0) return;
        var current = panelGuideChannel is null ? null : Canonical(panelGuideChannel);
        var index = channels.ToList().FindIndex(x => x.Key == current);
        await ShowPanelGuide(channels[((index < 0 ? 0 : index) + delta + channels.Count) % channels.Count]);
    }
    public async Task WatchPanelGuide()
    {
        // Plays the browsed channel only when it differs from the one already playing.
        if (panelGuideChannel is { } channel && PanelGuideBrowsing)
            await Play(channel, false, false, true);
    }
    /// <summary>
    /// Built only for series playback, and the row of the playing episode is flagged so the panel
    /// can highlight it.
    /// </summary>
    public IReadOnlyList<EpisodeRow> PanelEpisodes => PlayingEntry is { } entry && PlayingSeries
        ? playbackEpisodes.Select(x => new EpisodeRow(x.Entry, $"S{x.Season}:E{x.Number}", x.Entry.Title, x.Entry.Key == entry.Key)).ToArray()
        : [];
    private Entry? previousEpisode;

    /// <summary>
    /// The data directory is settled first because preferences, reminders, the secret store and the
    /// account store all live under it. StoreFailed is subscribed before anything can write
    /// accounts, and remembering an account defaults to on only where the store supports it.
    /// </summary>
    public MainModel(FrogClient? client = null, string? dataDirectory = null, ISecretStore? secrets = null)
    {
        this.client = client ?? new FrogClient();
        DataDirectory = dataDirectory ?? DefaultDataDirectory();
        Preferences = new AppPreferences(DataDirectory);
        reminders = new ReminderStore(DataDirectory);
        network = new NetworkPolicy(Preferences);
        this.secrets = secrets ?? new PlatformSecretStore(DataDirectory);
        accountStore = new AccountStore(DataDirectory, this.secrets);
        accountStore.StoreFailed += AccountStoreFailed;
        rememberAccount = accountStore.CanRemember;
        ReloadSavedAccounts();
        // The "*" key means every setting changed. An editions change drops all cached indexes so
        // rows are refiltered, a sleep change reconfigures the timer with whether something is
        // playing, and a change to the current section's sort setting reloads the sort label. Any
        // change then refilters, rebuilds the home page when it is shown, refreshes all bindings
        // and passes the preferences on to the player.
        Preferences.Changed += key =>
        {
            if (key is "subtitleEditions" or "*") indexes.Clear();
            if (key is "sleep" or "*") sleepTimer.Configure(SleepMinutes, DateTimeOffset.UtcNow, Playback?.Entry != null);
            if (key == CatalogRules.SortSetting(section) || key is "*")
                sort = CatalogRules.SortLabel(Preferences.String(CatalogRules.SortSetting(section)), section);
            Filter();
            if (LoggedIn && mode == "home") BuildHome();
            All();
            Playback?.Configure(Preferences);
        };
        Poster.ConfigureCache(Path.Combine(DataDirectory, "posters"));
    }
    /// <summary>
    /// The error is logged even after Dispose, but the UI message is set only while the model is
    /// alive.
    /// </summary>
    private void AccountStoreFailed(Exception error)
    {
        ErrorLog.Write(error, "AccountStore");
        if (disposed) return;
        accountWarning = "Nie udało się zapisać zmian w zapamiętanych kontach na dysku. Szczegóły zapisano w dzienniku aplikacji (logs/errors.log).";
        Error = accountWarning;
    }

    /// <summary>
    /// A portable.flag file beside the executable keeps data in a "Dane" folder next to it;
    /// otherwise a "MineLin" folder under local application data is used, and the base folder is
    /// created if it is missing.
    /// </summary>
    internal static string DefaultDataDirectory() =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.flag"))
            ? Path.Combine(AppContext.BaseDirectory, "Dane")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MineLin");

    /// <summary>
    /// Cancels whatever navigation, detail load or refresh is running and hands out a fresh token.
    /// Callers test that token before setting Busy or Error, so a superseded operation leaves the
    /// UI to the newer one.
    /// </summary>
    private CancellationToken Begin()
    {
        navigation.Cancel();
        navigation.Dispose();
        navigation = new CancellationTokenSource();
        Error = "";
        return navigation.Token;
    }

    /// <summary>
    /// Switches the section and mode at once and resets query, group, paging and the related-title
    /// history. It then loads missing catalogs and rebuilds groups, items and, on the home page,
    /// the shelves.
    /// </summary>
    public async Task Navigate(Section target, string targetMode = "catalog")
    {
        var currentAccount = account;
        if (currentAccount is null) return;
        var token = Begin();
        Busy = true;
        relatedHistory.Clear();
        heroEntry = null;
        ShowDetail = ShowPlayer = false;
        section = target;
        mode = targetMode;
        var sortValue = library?.SortModes.GetValueOrDefault(target.ToString());
        // The section's stored sort preference is used first, with the library's remembered sort
        // mode for the section as its default, and the result becomes the matching label.
        sort = CatalogRules.SortLabel(Preferences.String(CatalogRules.SortSetting(target), sortValue is null ? "" : CatalogRules.SortKey(sortValue)), target);
        pageSize = 60; query = ""; group = "Wszystkie";
        Groups.Clear(); Groups.Add("Wszystkie");
        Title = targetMode switch
        {
            "favorites" => "Moja lista",
            "list" => WatchLists.FirstOrDefault(x => x.Id == activeMediaList)?.Name ?? "Moja lista",
            "home" => "Start",
            "search" => "Szukaj",
            "history" => "Oglądaj dalej",
            _ => target switch { Section.Live => "Telewizja na żywo", Section.Movies => "Filmy", _ => "Seriale" }
        };
        All();
        try
        {
            // In offline mode every section not yet loaded is filled from the client's cache on a
            // worker thread, with an empty list when nothing is cached.
            if (client.OfflineOnly)
                foreach (var section in Enum.GetValues<Section>())
                {
                    if (catalogs.ContainsKey(section)) continue;
                    catalogs[section] = await Task.Run(() => client.CachedCatalog(currentAccount, section)
                        ?? [], token);
                    token.ThrowIfCancellationRequested();
                }
            // These modes show entries from all sections, so every missing section is fetched; the
            // plain catalog mode fetches only the target.
            if (targetMode is "favorites" or "history" or "home" or "search" or "list")
            {
                foreach (var section in Enum.GetValues<Section>())
                {
                    if (!catalogs.ContainsKey(section))
                    {
                        var rows = await client.Catalog(currentAccount, section, token, forceRefresh.Remove(section));
                        token.ThrowIfCancellationRequested();
                        catalogs[section] = rows; 
                    }
                }
            }
            else if (!catalogs.ContainsKey(target))
            {
                var rows = await client.Catalog(currentAccount, target, token, forceRefresh.Remove(target));
                token.ThrowIfCancellationRequested();
                catalogs[target] = rows;
            }
            await PrepareIndexes(token);
            token.ThrowIfCancellationRequested();
            // The group list is rebuilt from the distinct categories of the entries now in view,
            // sorted after "Wszystkie".
            foreach (var value in CurrentEntries().Select(x => x.Category).Distinct().OrderBy(x => x)) Groups.Add(value);
            SelectedGroup = "Wszystkie";
            Filter();
            if (mode == "home") BuildHome();
        }
        catch (OperationCanceledException)
        {
        }
        catch (SourceException error)
        {
            if (!token.IsCancellationRequested) Error = error.Message;
        }
        finally { if (!token.IsCancellationRequested) { Busy = false; Changed(nameof(Empty)); } }
    }

    /// <summary>
    /// Maps the mode to its rows. Favorites match when any version of a title is a favorite,
    /// history keeps titles CanContinue accepts with the most recently seen first, search uses
    /// every section, and other modes use the current section.
    /// </summary>
    private IEnumerable<Entry> CurrentEntries()
    {
        if (mode == "favorites")
            return AllEntries().Where(x => Options(x).Any(v => library?.Favorites.Contains(v.Key) == true));
        if (mode == "list")
            return AllEntries().Where(x => WatchLists.FirstOrDefault(l => l.Id == activeMediaList) is { } list && IsOnList(list, x));
        if (mode == "history")
            return AllEntries().Where(CanContinue).OrderByDescending(LastSeen);
        return mode == "search" ? AllEntries() : Rows(section);
    }

    private IEnumerable<Entry> AllEntries() => Enum.GetValues<Section>().SelectMany(Rows);

    /// <summary>
    /// Channels are indexed unfiltered; movies and series keep only entries EditionRules allows for
    /// the editions setting, and the boolean tells VariantIndex whether it is indexing channels.
    /// </summary>
    private static VariantIndex BuildIndex(Section section, IReadOnlyList<Entry> raw, string editions)
    {
        IReadOnlyList<Entry> rows = section == Section.Live ? raw
            : [.. raw.Where(e => EditionRules.Allowed(e, editions))];
        return new(rows, section == Section.Live);
    }

    /// <summary>
    /// Builds missing or stale indexes on a worker thread. catalogs is copied first because it can
    /// change while a build is awaited. A built index is stored only if its section still holds the
    /// same raw list and the editions setting is unchanged, so a result built from old input is
    /// dropped.
    /// </summary>
    private async Task PrepareIndexes(CancellationToken token)
    {
        var editions = Preferences.String("subtitleEditions", "polish");
        foreach(var(section, raw)in catalogs.ToArray())
        {
            if (indexes.TryGetValue(section, out var cached) && ReferenceEquals(cached.raw, raw)) continue;
            var index = await Task.Run(() => BuildIndex(section, raw, editions), token);
            if (ReferenceEquals(catalogs.GetValueOrDefault(section), raw) && editions == Preferences.String("subtitleEditions", "polish"))
                indexes[section] = (raw, index);
        }
    }

    /// <summary>
    /// Builds the index synchronously when PrepareIndexes has not. For channels with a loaded
    /// library, the lineup comes from the active channel list when that list is marked for
    /// channels, or else from the saved channel order. All keys are mapped to canonical keys before
    /// ChannelLineup applies them.
    /// </summary>
    private IReadOnlyList<Entry> Rows(Section section)
    {
        var raw = catalogs.GetValueOrDefault(section);
        if (raw is null) return [];
        if (!indexes.TryGetValue(section, out var cached) || !ReferenceEquals(cached.raw, raw))
        {
            cached = (raw, BuildIndex(section, raw, Preferences.String("subtitleEditions", "polish")));
            indexes[section] = cached;
        }
        if (section == Section.Live && library is not null)
        {
            var list = library.Lists.FirstOrDefault(x => x.Id == library.ActiveChannelList && x.Channels);
            var keys = (list?.Entries ?? library.ChannelOrder).Select(cached.index.CanonicalKey).ToArray();
            return ChannelLineup.Apply(cached.index.Entries, keys, list is not null);
        }
        return cached.index.Entries;
    }

    /// <summary>
    /// Calls Rows first only so the section's index exists; when there is no index, the entry
    /// counts as its own single version.
    /// </summary>
    internal IReadOnlyList<Entry> Options(Entry entry)
    {
        Rows(entry.Section);
        return indexes.GetValueOrDefault(entry.Section).index?.Options(entry) ?? [entry];
    }

    /// <summary>
    /// Same index warm-up as Options; an entry the index does not know keeps its own key.
    /// </summary>
    private string Canonical(Entry entry)
    {
        Rows(entry.Section);
        return indexes.GetValueOrDefault(entry.Section).index?.CanonicalKey(entry.Key) ?? entry.Key;
    }

    /// <summary>
    /// The latest time any version of the title was seen, or 0 when none has been.
    /// </summary>
    private long LastPlayed(Entry entry) => Options(entry).Select(e => library?.LastSeen(e) ?? 0).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Series also count the time one of their versions was last opened, so opening a series
    /// without playing it still moves it up in history.
    /// </summary>
    private long LastSeen(Entry entry)
    {
        return Math.Max(LastPlayed(entry), entry.IsSeries
            ? Options(entry).Select(e => library?.OpenedSeries.GetValueOrDefault(e.Key) ?? 0)
                .DefaultIfEmpty(0).Max()
            : 0);
    }

    /// <summary>
    /// An explicitly preferred version wins; otherwise the version seen most recently is taken, and
    /// with no history the first version comes out of the ordering.
    /// </summary>
    private Entry Preferred(Entry entry)
    {
        return Options(entry).FirstOrDefault(e => e.Key ==
            library?.PreferredVersions.GetValueOrDefault(Canonical(entry)))
            ?? Options(entry).OrderByDescending(e => library?.LastSeen(e) ?? 0).First();
    }

    /// <summary>
    /// Waits 220 ms after the last keystroke before refiltering. In global search with at least two
    /// characters, a guide scan is started if none is running. Its task is not awaited, so progress
    /// arrives through GuideProgress.
    /// </summary>
    private async void ScheduleFilter()
    {
        filterDelay.Cancel();
        filterDelay.Dispose();
        filterDelay = new CancellationTokenSource();
        var token = filterDelay.Token;
        try
        {
            await Task.Delay(220, token);
            if (disposed) return;
            pageSize = 60;
            Filter();
            if (IsGlobalSearch && Query.Trim().Length >= 2 && !GuideBusy) ScanGuide();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Unexpected(error); }
    }
    /// <summary>
    /// Applies group, then query against every version's search key, then sort, and pages the
    /// result.
    /// </summary>
    private void Filter()
    {
        if (!LoggedIn) return;
        var q = SearchText.Fold(Query.Trim());
        IEnumerable<Entry> rows = CurrentEntries();
        if (!string.IsNullOrEmpty(group) && group != "Wszystkie") rows = rows.Where(x => x.Category == group);
        if (q.Length > 0) rows = rows.Where(x => Options(x).Any(v => v.SearchKey.Contains(q)));
        // History, favorites and lists keep the order from CurrentEntries, so history stays most
        // recent first.
        if (mode is not ("history" or "favorites" or "list"))
            rows = CatalogRules.Sort(rows, sort, discoverySeed + shuffleEpoch, LastSeen);
        var all = rows.ToArray();
        // The live list in catalog mode is never paged; other views show the first pageSize rows,
        // so 130 rows with pageSize 60 show 60 and set HasMore.
        Items.ReplaceAll(ShowLiveList && mode == "catalog" || all.Length <= pageSize ? all : all[..pageSize]);
        HasMore = Items.Count < all.Length;
        Summary = $"{all.Length:N0} pozycji";
        All();
        // Programme matches follow the query in global search, and also whenever guides are
        // cached, so they stay current once a scan has run.
        if (IsGlobalSearch || guideData.Count > 0) UpdateProgrammeMatches();
    }
    public void More() { pageSize += 60; Filter(); }
    /// <summary>
    /// Raising the epoch changes the shuffle seed, so both the list and the home suggestions come
    /// out in a new random order.
    /// </summary>
    public void Reshuffle()
    {
        shuffleEpoch++;
        pageSize = 60;
        Filter();
        if (mode == "home") BuildHome();
    }
    /// <summary>
    /// Pushes the current detail so Back can return to it. Above eight items, the eight newest are
    /// taken from the top of the stack, reversed and pushed back, which drops the oldest; with nine
    /// items, the bottom one is lost.
    /// </summary>
    public async Task OpenRelated(Entry entry)
    {
        if (detail is not null)
        {
            relatedHistory.Push(detail);
            if (relatedHistory.Count > 8)
            {
                var kept = relatedHistory.Take(8).Reverse().ToArray();
                relatedHistory.Clear();
                foreach (var item in kept) relatedHistory.Push(item);
            }
        }
        await Open(entry, true);
    }

    /// <summary>
    /// Channels skip the detail page and start playing. Other titles show their detail at once from
    /// the catalog entry, then load full details. Earlier results are discarded through the
    /// navigation token.
    /// </summary>
    public async Task Open(Entry entry, bool keepRelatedHistory = false)
    {
        if (account is not { } current) return;
        if (entry.Section == Section.Live) { await Play(entry, chooseVersion: true); return; }
        var token = Begin();
        Busy = true;
        if (!keepRelatedHistory) relatedHistory.Clear();
        detail = entry; DetailTitle = entry.Title; DetailPlot = entry.Plot; episodes = [];
        Seasons.Clear(); Episodes.Clear(); RelatedParts.Clear(); RelatedSimilar.Clear();
        ShowPlayer = false; ShowDetail = true; All();
        try
        {
            // A series with several versions opens the preferred one, so seasons and episodes come
            // from that version.
            if (entry.IsSeries && Options(entry).Count > 1)
            {
                entry = Preferred(entry);
                detail = entry;
                DetailTitle = entry.Title;
            }
            if (entry.IsSeries)
            {
                var info = await SeriesInfo(current, entry, token);
                token.ThrowIfCancellationRequested();
                detail = info.Entry; episodes = info.Episodes;
                // Opening a series is recorded only while the history preference is on; LastSeen
                // reads that time.
                if (Preferences.Bool("history")) library?.OpenSeries(entry);
                foreach (var season in episodes.Select(x => x.Season).Distinct()) Seasons.Add(season);
                // Setting SelectedSeason fills Episodes through UpdateEpisodes; with no episodes,
                // it becomes 0 and the list stays empty.
                SelectedSeason = Seasons.FirstOrDefault();
            }
            else
            {
                var movie = await client.Movie(current, entry, token);
                token.ThrowIfCancellationRequested();
                detail = movie;
            }
            token.ThrowIfCancellationRequested();
            // The detail shows a placeholder when the loaded entry has no plot.
            DetailPlot = detail.Plot.Length > 0 ? detail.Plot : "Brak opisu w źródle.";
            UpdateRelated(detail);
            All();
        }
        catch (OperationCanceledException)
        {
        }
        catch (SourceException error)
        {
            if (!token.IsCancellationRequested) Error = error.Message;
        }
        finally { if (!token.IsCancellationRequested) Busy = false; }
    }

    /// <summary>
    /// Shows only the episodes of the selected season, keeping their order in the loaded list.
    /// </summary>
    private void UpdateEpisodes()
    {
        Episodes.Clear();
        foreach (var episode in episodes.Where(x => x.Season == SelectedSeason)) Episodes.Add(episode.Entry);
        Changed(nameof(HasEpisodes));
    }

    /// <summary>
    /// For a series, PlayDetail plays the episode ContinuationEpisode picks, and does nothing when
    /// no episodes are loaded.
    /// </summary>
    public async Task PlayDetail()
    {
        if (detail is null) return;
        if (detail.IsSeries)
        {
            var continuation = ContinuationEpisode();
            if (continuation is not null) await Play(continuation, chooseVersion: true);
        }
        else await Play(detail, chooseVersion: true);
    }

    /// <summary>
    /// Finds the newest history record whose parent is this series. A record not found among the
    /// loaded episodes starts from the first episode. A finished episode moves to the next one when
    /// there is one; otherwise the same episode resumes. With ten episodes and index 3 finished,
    /// index 4 is returned; with index 9 finished, index 9 is.
    /// </summary>
    private Entry? ContinuationEpisode()
    {
        if (detail?.IsSeries != true) return null;
        var saved = library?.History.Values.Where(h => h.ParentId == detail.Id)
            .OrderByDescending(h => h.Updated).FirstOrDefault();
        var index = saved is null ? -1 : episodes.ToList().FindIndex(x => x.Entry.Key == saved.Key);
        if (index < 0) return episodes.FirstOrDefault()?.Entry;
        return library!.Finished(episodes[index].Entry) && index + 1 < episodes.Count
            ? episodes[index + 1].Entry : episodes[index].Entry;
    }

    /// <summary>
    /// Asks the UI to pick among the title's versions, remembers the pick as preferred and reopens
    /// the detail on it while keeping related history.
    /// </summary>
    public async Task ChangeDetailVersion()
    {
        if (detail is null || ChooseVersion is null) return;
        var original = detail;
        var version = await ChooseVersion(Options(original));
        if (version is null) return;
        library?.PreferVersion(Canonical(original), version.Key);
        await Open(version, true);
    }

    /// <summary>
    /// Caches series details by the root entry's key, and stores a result only if the account did
    /// not change during the fetch.
    /// </summary>
    private async Task<SeriesDetails> SeriesInfo(Account current, Entry root, CancellationToken token = default)
    {
        if (seriesInfo.TryGetValue(root.Key, out var found)) return found;
        var loaded = await client.Series(current, root, token);
        token.ThrowIfCancellationRequested();
        if (account == current) seriesInfo[root.Key] = loaded;
        return loaded;
    }

    /// <summary>
    /// Collects the same episode from every version of its series. A version whose details fail to
    /// load is skipped. The given entry is always first, and duplicates by key are removed.
    /// </summary>
    public async Task<IReadOnlyList<Entry>> EpisodeVersions(Entry entry, CancellationToken token = default)
    {
        var current = account;
        if (current is null || string.IsNullOrEmpty(entry.ParentId)) return [entry];
        var root = catalogs.GetValueOrDefault(Section.Series)?.FirstOrDefault(x => x.Id == entry.ParentId);
        if (root is null) return [entry];
        var options = Options(root);
        if (options.Count <= 1) return [entry];
        var versions = new List<SeriesDetails>();
        foreach (var option in options)
        {
            try { versions.Add(await SeriesInfo(current, option, token)); }
            catch (SourceException) { }
        }
        token.ThrowIfCancellationRequested();
        return EpisodePlaybackQueue.Versions(entry, versions).Prepend(entry).DistinctBy(e => e.Key).ToArray();
    }

    /// <summary>
    /// Runs on each player tick. It keeps the display awake only for foreground playback with
    /// keepScreen on, records watched time, updates the end card and saves progress at most every
    /// ten seconds.
    /// </summary>
    private void OnProgress()
    {
        displayAwake.Set(Playback?.IsPlaying == true && !Playback.BackgroundAudio && Preferences.Bool("keepScreen"));
        if (Playback is { Entry: { } observed, IsPlaying: true })
        {
            // The first tick of a new entry only sets the baseline position, so a switch between
            // entries never records a span that crosses them.
            if (lastObservedKey == observed.Key)
                library?.Record(observed, lastObservedPosition, Playback.Position, Playback.Duration, Preferences.Bool("history"), Preferences.Bool("resume"));
            lastObservedKey = observed.Key;
            lastObservedPosition = Playback.Position;
            // The following episode is offered only once playback reaches the credits.
            var next = ResumeRules.AtCredits(Playback.Position, Playback.Duration)
                ? EpisodePlaybackQueue.Resolve(observed, playbackEpisodes).Following : null;
            if (followingEpisode?.Key != next?.Key)
            {
                followingEpisode = next;
                Changed(nameof(NextEpisodeVisible));
                Changed(nameof(NextEpisodeTitle));
                    Changed(nameof(EndCardVisible)); Changed(nameof(PostPlaybackCardVisible));
            }
            // The post-playback list is rebuilt only when the state flips, not on every tick. It
            // holds related parts and then similar titles, deduplicated, found for the series root
            // when the entry is an episode.
            var after = observed.Section != Section.Live && ResumeRules.AtCredits(Playback.Position, Playback.Duration);
            if (postPlayback != after)
            {
                postPlayback = after;
                PostPlaybackTitles.Clear();
                if (after)
                {
                    var root = observed.ParentId.Length > 0
                        ? catalogs.GetValueOrDefault(Section.Series)?.FirstOrDefault(x => x.Id == observed.ParentId) ?? observed
                        : observed;
                    var related = RecommendationRules.Find(root, AllEntries());
                    foreach (var item in related.Parts.Concat(related.Similar).DistinctBy(x => x.Key))
                        PostPlaybackTitles.Add(item);
                }
                Changed(nameof(PostPlaybackVisible)); Changed(nameof(EndCardVisible)); Changed(nameof(PostPlaybackCardVisible));
            }
        }
        // When the sleep timer is due, playback stops without awaiting, and the periodic save is
        // skipped because Stop saves progress itself.
        if (sleepTimer.TakeDue(DateTimeOffset.UtcNow))
        {
            _ = Stop();
            return;
        }
        if (Environment.TickCount64 - lastSaved < 10000) return;
        lastSaved = Environment.TickCount64;
        SaveProgress();
    }

    /// <summary>
    /// Handles the player's end of media. The body catches its own errors because nothing awaits
    /// this handler.
    /// </summary>
    private async void OnFinished()
    {
        try
        {
            SaveProgress();
            if (Playback?.Entry is not { } playing) return;
            // A live stream that ends is treated as a dropped connection and handed to
            // reconnection.
            if (playing.Section == Section.Live)
            {
                await RecoverLive(playing, default);
                return;
            }
            // Marks the title finished when history or resume is on, so resume does not offer the
            // final position again.
            if (Preferences.Bool("history") || Preferences.Bool("resume"))
                library?.Finish(playing);
            // When the player is hidden, nothing is shown and no next episode is started.
            if (!ShowPlayer) return;
            // A movie, with no episode number, goes back to its detail page with related titles.
            if (playing.Episode <= 0)
            {
                detail = playing;
                DetailTitle = playing.Title;
                DetailPlot = playing.Plot;
                UpdateRelated(playing);
                ShowPlayer = false;
                ShowDetail = true;
                All();
                return;
            }
            var next = EpisodePlaybackQueue.Resolve(playing, playbackEpisodes).Following;
            // Auto-play of the next episode needs the nextEpisode preference and no dismissal of
            // the prompt for this entry; otherwise the series detail opens, or the series catalog
            // when the series is not in the catalog.
            if (next is not null && Preferences.Bool("nextEpisode") && nextPromptDismissed != playing.Key)
            {
                await Play(next, chooseVersion: false);
                return;
            }
            followingEpisode = null;
            ShowPlayer = false;
            var source = catalogs.GetValueOrDefault(Section.Series)?.FirstOrDefault(x => x.Id == playing.ParentId);
            if (source is not null) await Open(source);
            else await Navigate(Section.Series);
            All();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Unexpected(error); }
    }

    /// <summary>
    /// Reports the moment playback started to the reconnect policy.
    /// </summary>
    private void OnStarted() => liveReconnect.Playing(DateTimeOffset.UtcNow);

    /// <summary>
    /// Only live streams are recovered after a fault; failures of other entries are left to the
    /// player.
    /// </summary>
    private async void OnFailed(PlaybackFault fault)
    {
        try
        {
            if (Playback?.Entry is { Section: Section.Live } playing) await RecoverLive(playing, fault);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Unexpected(error); }
    }

    /// <summary>
    /// The policy gives a delay before the next attempt, or null when it gives up, which shows an
    /// error. When the limiter allows and the app is online, the live catalog is reloaded first so
    /// the channel gets current data. Other source errors fall through to a plain retry. After the
    /// delay, the attempt is abandoned if the account, the player or the playing entry changed.
    /// </summary>
    private async Task RecoverLive(Entry playing, PlaybackFault fault)
    {
        if (account is not { } current || Playback is not { } player) return;
        var delay = liveReconnect.Next(playing, DateTimeOffset.UtcNow);
        if (delay is null)
        {
            Error = "Źródło przerwało transmisję kanału, a ponowne połączenie się nie udało. Wybierz kanał ponownie.";
            return;
        }
        CancelReconnect();
        var token = reconnect.Token;
        var target = playing;
        try
        {
            if (!client.OfflineOnly && sourceChecks.TryTake(current.Identity, fault, DateTimeOffset.UtcNow))
            {
                try
                {
                    var refreshed = await client.Catalog(current, Section.Live, token, true);
                    token.ThrowIfCancellationRequested();
                    if (account != current) return;
                    catalogs[Section.Live] = refreshed;
                    Changed(nameof(Channels));
                    // The refreshed entry keeps the old channel number, so numbering shown during
                    // playback stays the same.
                    if (refreshed.FirstOrDefault(x => x.Key == playing.Key) is { } fresh) target = fresh with { Number = playing.Number };
                    else
                    {
                        Error = "Tego kanału nie ma już w źródle. Wybierz inny kanał.";
                        return;
                    }
                }
                catch (SourceException error) when (error.Reason == SourceError.Authentication)
                {
                    Error = error.Message;
                    return;
                }
                catch (SourceException)
                {
                }
            }
            await Task.Delay(delay.Value, token);
            if (account != current || !ReferenceEquals(Playback, player) || player.Entry?.Key != playing.Key) return;
            await player.Play(target, 0, token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CancelReconnect()
    {
        reconnect.Cancel();
        reconnect.Dispose();
        reconnect = new();
    }

    /// <summary>
    /// The current entry is marked finished before the jump, so skipping the credits still counts
    /// it as watched.
    /// </summary>
    public async Task PlayFollowingEpisode()
    {
        if (followingEpisode is not { } next) return;
        if (Playback?.Entry is { } current) library?.Finish(current);
        await Play(next, chooseVersion: false);
    }

    public async Task PlayPreviousEpisode()
    {
        if (Playback?.Entry is not { } current) return;
        if (EpisodePlaybackQueue.Resolve(current, playbackEpisodes).Previous is not { } previous) return;
        // The second and third arguments match SwitchVersion's call, and the third is true only
        // for an absolute file URI.
        await Play(previous, true, Uri.TryCreate(previous.Url, UriKind.Absolute, out var uri) && uri.IsFile, false);
    }

    /// <summary>
    /// Hides both the next-episode prompt and the post-playback list for the current entry only;
    /// the next entry shows them again.
    /// </summary>
    public void DismissFollowingEpisode()
    {
        nextPromptDismissed = Playback?.Entry?.Key;
        Changed(nameof(NextEpisodeVisible));
        Changed(nameof(PostPlaybackVisible));
        Changed(nameof(EndCardVisible));
        Changed(nameof(PostPlaybackCardVisible));
    }

    public async Task Restart()
    {
        if (Playback?.Entry is { } active) await Play(active, true, new Uri(active.Url).IsFile, false);
    }

    /// <summary>
    /// Reads the seek step in seconds, clamped to 5..60 and turned into milliseconds: "90" gives
    /// 60000, and a non-number gives 10000.
    /// </summary>
    public long SeekStep =>
        int.TryParse(Preferences.String("seek", "10"), out var seconds) ? Math.Clamp(seconds, 5, 60) * 1000L : 10000L;
    private int SleepMinutes => int.TryParse(Preferences.String("sleep", "0"), out var minutes) ? minutes : 0;

    /// <summary>
    /// Saves only with history or resume on, and only past the first second, so merely starting a
    /// title stores no position.
    /// </summary>
    private void SaveProgress()
    {
        if (Preferences.Bool("history") || Preferences.Bool("resume"))
            if (Playback?.Entry is { } entry && Playback.Position > 1000)
                library?.Progress(entry, Playback.Position, Playback.Duration);
    }
    /// <summary>
    /// Toggles all versions of the title together, so the favorite mark does not depend on which
    /// version is open.
    /// </summary>
    public void ToggleFavorite() { if (detail is not null) { library?.ToggleGroup(Options(detail)); Changed(nameof(FavoriteLabel)); } }
    public void TogglePlayingFavorite() { if (Playback?.Entry is { } entry) library?.ToggleGroup(Options(entry)); }

    /// <summary>
    /// Pending reconnects and the sleep timer are ended before the player stops, so neither can
    /// restart or stop playback afterwards. The position is saved while the player still reports
    /// it.
    /// </summary>
    public async Task Stop()
    {
        CancelReconnect();
        liveReconnect.Reset();
        sleepTimer.End();
        displayAwake.Set(false);
        SaveProgress();
        if (Playback is not null) await Playback.Stop();
        ShowPlayer = false;
        Filter();
    }

    /// <summary>
    /// Leaves the player first, then walks back through related details, and only then closes the
    /// detail page. Reopening a related title returns early because Open handles its own refresh.
    /// </summary>
    public void Back()
    {
        if (ShowPlayer) ShowPlayer = false;
        else if (ShowDetail && relatedHistory.TryPop(out var previous))
        {
            _ = Open(previous, true);
            return;
        }
        else ShowDetail = false;
        Filter();
        if (mode == "home") BuildHome();
    }
    public void ReturnToPlayer()
    {
        if (Playback?.Entry is not null) { ShowDetail = false; ShowPlayer = true; }
    }
    /// <summary>
    /// Steps through the current lineup with wrap-around. A channel not in the lineup has index -1,
    /// so with ten channels delta +1 plays index 0 and delta -1 plays (−1−1+10)%10 = 8.
    /// </summary>
    public async Task ChangeChannel(int delta)
    {
        if (Playback?.Entry is not { Section: Section.Live } entry) return;
        var rows = Rows(Section.Live);
        var key = Canonical(entry);
        var index = rows.ToList().FindIndex(x => x.Key == key);
        if (rows.Count > 0) await Play(rows[(index + delta + rows.Count) % rows.Count], chooseVersion: true);
    }
    public async Task LastChannel()
    {
        if (previousChannel is { } entry) await Play(entry, false, false, false);
    }
    /// <summary>
    /// Looks the number up in the current lineup only, so a channel missing from the active channel
    /// list is reported as missing.
    /// </summary>
    public async Task ChannelNumber(int number)
    {
        var entry = Channels.FirstOrDefault(x => x.Number == number);
        if (entry is not null) await Play(entry, chooseVersion: true);
        else Error = $"Brak kanału o numerze {number} na bieżącej liście.";
    }
    /// <summary>
    /// Background work, reconnects and guide scans are cancelled and downloads shut down first.
    /// Then, holding playbackGate, the player's events are detached before it shuts down, so no
    /// late tick or finish handler sees the cleared state. All per-account caches and views are
    /// emptied afterwards; the username is kept and the password cleared.
    /// </summary>
    public async Task Logout()
    {
        accountStore.StopAutoLogin(); sleepTimer.End(); navigation.Cancel(); dataEstimate.Clear();
        CancelReconnect(); liveReconnect.Reset();
        CancelGuideScan(); guideData.Clear(); scannedDay = null; ProgrammeMatches.Clear();
        displayAwake.Set(false);
        if (Downloads is not null) { await Downloads.Shutdown(); Downloads.Dispose(); Downloads = null; }
        await playbackGate.WaitAsync();
        try
        {
            Begin();
            SaveProgress();
            if (Playback is { } playback)
            {
                playback.ProgressTick -= OnProgress;
                playback.Finished -= OnFinished;
                playback.Started -= OnStarted;
                playback.Failed -= OnFailed;
                Playback = null; Changed(nameof(Playback));
                await playback.Shutdown();
            }
        }
        finally { playbackGate.Release(); }
        account = null; library = null; previousChannel = null; client.Cache = null;
        catalogs.Clear(); seriesInfo.Clear(); playbackEpisodes = [];
        indexes.Clear(); Items.Clear(); Guide.Clear();
        detail = null; episodes = []; Seasons.Clear(); Episodes.Clear();
        RelatedParts.Clear(); RelatedSimilar.Clear(); HomeShelves.Clear(); relatedHistory.Clear();
        Password = "";
        ShowPlayer = false; ShowDetail = false; LoggedIn = false; Busy = false; All();
    }
    /// <summary>
    /// Fetches every section with refresh forced into a separate dictionary, so a failure part way
    /// leaves the previous catalogs untouched. Series details and indexes are then dropped and
    /// rebuilt, and the selected group is kept when it still exists.
    /// </summary>
    public async Task Refresh()
    {
        if (account is not { } current || Busy) return;
        var token = Begin();
        Busy = true;
        try
        {
            var updated = new Dictionary<Section, IReadOnlyList<Entry>>();
            foreach (var section in Enum.GetValues<Section>())
                updated[section] = await client.Catalog(current, section, token, true);
            token.ThrowIfCancellationRequested();
            if (account != current) return;
            foreach (var(section, rows) in updated) catalogs[section] = rows;
            seriesInfo.Clear(); indexes.Clear();
            await PrepareIndexes(token);
            token.ThrowIfCancellationRequested();
            if (account != current) return;
            var selected = group;
            Groups.Clear(); Groups.Add("Wszystkie");
            foreach (var value in CurrentEntries().Select(x => x.Category).Distinct().OrderBy(x => x)) Groups.Add(value);
            group = selected is not null && Groups.Contains(selected) ? selected : "Wszystkie";
            Filter();
            if (mode == "home") BuildHome();
            All();
        }
        catch (OperationCanceledException)
        {
        }
        catch (SourceException)
        {
            if (!token.IsCancellationRequested)
                Error = "Nie udało się odświeżyć katalogu. Poprzednie listy pozostają dostępne. Spróbuj ponownie.";
        }
        finally { if (!token.IsCancellationRequested) Busy = false; }
    }
    /// <summary>
    /// Each check throws a SourceException whose message is meant for the user, in order: offline
    /// mode, login, version choice, single-connection limit, metered network, then lookup of the
    /// full entry.
    /// </summary>
    public async Task EnqueueDownload(Entry entry)
    {
        if (client.OfflineOnly)
            throw new SourceException("Po odzyskaniu połączenia zaloguj się ponownie, aby pobierać materiały. Gotowe pliki nadal odtworzysz offline.", SourceError.Other);
        if (account is not { } current || Downloads is not { } downloads)
            throw new SourceException("Najpierw zaloguj się.", SourceError.Other);
        // Only movies with a direct Url let the user choose among versions before downloading;
        // cancelling the choice downloads nothing.
        if (entry.Url.Length > 0 && entry.Section == Section.Movies && Options(entry).Count > 1 && ChooseVersion is not null)
        {
            var version = await ChooseVersion(Options(entry));
            if (version is null) return;
            entry = version;
        }
        // With the single-connection preference on, downloading is refused while a non-file stream
        // plays.
        if (Preferences.Bool("singleConnection", false) && PlayingEntry?.Url is { } url && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme != "file")
            throw new SourceException("Zatrzymaj oglądanie przed pobieraniem albo wyłącz limit jednej transmisji w ustawieniach.", SourceError.Other);
        if (Preferences.Bool("wifiOnly") && await network.Cost() != NetworkCost.Unmetered)
            throw new SourceException("Pobieranie wymaga sieci bez limitu. Sprawdź rodzaj bieżącej sieci w ustawieniach.", SourceError.Other);
        // Entries without a Url are looked up again: movies by key in the movie catalog, and
        // episodes through their series details. The catalog is fetched when it is not loaded.
        if (entry.Url.Length == 0)
        {
            if (entry.Section == Section.Movies)
            {
                var rows = catalogs.GetValueOrDefault(Section.Movies) ?? await client.Catalog(current, Section.Movies);
                entry = rows.FirstOrDefault(x => x.Key == entry.Key) ?? throw new SourceException("Tego materiału nie ma już w źródle.", SourceError.Other);
            }
            else
            {
                var rows = catalogs.GetValueOrDefault(Section.Series) ?? await client.Catalog(current, Section.Series);
                var serial = rows.FirstOrDefault(x => x.Id == entry.ParentId)
                    ?? throw new SourceException("Tego serialu nie ma już w źródle.", SourceError.Other);
                var info = await SeriesInfo(current, serial);
                entry = info.Episodes.FirstOrDefault(x => x.Entry.Key == entry.Key)?.Entry
                    ?? throw new SourceException("Tego odcinka nie ma już w źródle.", SourceError.Other);
            }
        }
        if (entry.Section == Section.Movies) entry = await client.Movie(current, entry);
        // The account or download store may have changed during the awaits, so the entry is not
        // queued for a different account.
        if (account != current || Downloads != downloads)
            throw new SourceException("Konto zmieniło się. Wybierz materiał ponownie.", SourceError.Other);
        downloads.Enqueue(entry);
        Changed(nameof(Downloads));
    }

    public async Task PlayOffline(string id)
    {
        try
        {
            if (Downloads is { } downloads) await Play(downloads.Offline(id), offline: true);
        }
        catch (SourceException error) { Error = error.Message; }
    }

    /// <summary>
    /// False when resume is off. A series qualifies when any of its versions has a newest history
    /// record that is not completed, not yet counted as a full cycle, and whose resume position
    /// from ResumeRules is above zero. A movie qualifies when its preferred version has a positive
    /// resume position, and channels never qualify.
    /// </summary>
    private bool CanContinue(Entry entry)
    {
        if (library is null || !Preferences.Bool("resume")) return false;
        if (entry.IsSeries)
            return Options(entry).FirstOrDefault(root =>
                library.History.Values.Where(h => h.ParentId == root.Id)
                    .OrderByDescending(h => h.Updated).FirstOrDefault() is { } resume
                    && !library.Completed.Contains(resume.Key)
                    && library.Cycles.GetValueOrDefault(resume.Key)?.Counted is not true
                    && ResumeRules.Position(resume.Position, resume.Duration,
                        library.Cycles.GetValueOrDefault(resume.Key)?.Covered ?? 0) > 0) is not null;
        return entry.Section != Section.Live && library.Resume(Preferred(entry)) > 0;
    }

    /// <summary>
    /// Related parts and similar titles are searched across every section.
    /// </summary>
    private void UpdateRelated(Entry entry)
    {
        var related = RecommendationRules.Find(entry, AllEntries());
        RelatedParts.Clear(); RelatedSimilar.Clear();
        foreach (var item in related.Parts) RelatedParts.Add(item);
        foreach (var item in related.Similar) RelatedSimilar.Add(item);
        Changed(nameof(HasRelatedParts)); Changed(nameof(HasRelatedSimilar));
    }

    /// <summary>
    /// Shelves are added only when they have rows, in a fixed order: latest title, continue
    /// watching, series, channels, suggestions, and titles related to the last completed one.
    /// </summary>
    private void BuildHome()
    {
        HomeShelves.Clear();
        if (library is null) return;
        var movies = Rows(Section.Movies);
        var series = Rows(Section.Series);
        var channels = Rows(Section.Live);
        var home = HomeLibraryRules.Build(movies, series, channels, library.LastSession,
            Preferences.Bool("resume"), LastPlayed, LastSeen, x => library.Finished(Preferred(x)),
            CanContinue, x => Options(x).Any(v => library.WatchedMilliseconds.GetValueOrDefault(v.Key) > 0), Options);
        // The latest title is labelled "Wróć do oglądania" when it can still be resumed and
        // "Ostatnio oglądane" otherwise.
        if (home.Latest is { } latest)
            Shelf(CanContinue(latest) ? "Wróć do oglądania" : "Ostatnio oglądane", new[] { latest });
        Shelf("Oglądaj dalej", home.Continuing);
        Shelf("Twoje seriale", home.Series);
        Shelf("Twoje kanały", home.Channels);
        // Suggestions share the shuffle seed with the catalog, so they change only on Reshuffle.
        Shelf("Propozycje dla Ciebie", CatalogRules.Suggestions(movies, discoverySeed + shuffleEpoch));
        if (home.Completed is { } completed)
        {
            var related = RecommendationRules.Find(completed, movies.Concat(series));
            Shelf("Powiązane części · " + completed.Title, related.Parts);
            Shelf("Podobne do · " + completed.Title, related.Similar);
        }
        // The home hero falls back to the first shelf title, so it is announced once the shelves are filled.
        Changed(nameof(ActiveHero)); Changed(nameof(ShowHomeHero)); Changed(nameof(HeroTitle)); Changed(nameof(HeroPoster)); Changed(nameof(HeroMeta)); Changed(nameof(HeroPlot));

        void Shelf(string name, IEnumerable<Entry> rows)
        {
            // Each shelf keeps at most six entries.
            var value = rows.Take(6).ToArray();
            if (value.Length > 0) HomeShelves.Add(new(name, value));
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter that calls Changed()
    /// announces itself.
    /// </summary>
    private void Changed([CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new(property));
    /// <summary>
    /// A null property name tells bindings that every property may have changed.
    /// </summary>
    private void All() => Changed(null);
    /// <summary>
    /// Refreshes the clock text and, during live playback, every property that depends on the
    /// current time in the guide.
    /// </summary>
    public void UpdateClock()
    {
        Clock = DateTime.Now.ToString("HH:mm");
        Changed(nameof(Clock));
        if (PlayingLive) { Changed(nameof(NowProgramme)); Changed(nameof(HasNowProgramme)); Changed(nameof(NowProgrammeTime)); Changed(nameof(NowProgrammeRemaining)); Changed(nameof(NowProgress)); Changed(nameof(NextProgrammeLabel)); Changed(nameof(PlayingSubtitle)); }
        try
        {
            // At most once a minute the cached time zone data is cleared so TimeZoneInfo.Local
            // reflects a system change, and reminders are told when the zone id changed. Due
            // reminders are then raised.
            if (Environment.TickCount64 - lastZoneCheck > 60000) { lastZoneCheck = Environment.TickCount64; TimeZoneInfo.ClearCachedData(); var zone = TimeZoneInfo.Local.Id;
                if (zone != reminderZone) { reminderZone = zone; reminders.TimeZoneChanged(DateTimeOffset.Now); } }
            foreach (var occurrence in reminders.TakeDue(DateTimeOffset.Now)) ReminderDue?.Invoke(occurrence);
        }
        catch (SourceException error) { Error = error.Message; }
    }
    /// <summary>
    /// The error is always logged, while the UI is reset to a general message and not busy only
    /// before Dispose.
    /// </summary>
    public void Unexpected(Exception error, string source = "UI")
    {
        ErrorLog.Write(error, source);
        if (disposed) return;
        Error = "Wystąpił nieoczekiwany błąd. Szczegóły zapisano w dzienniku aplikacji (logs/errors.log). Spróbuj ponownie.";
        Busy = false;
        Changed(nameof(Empty));
    }
    /// <summary>
    /// The reminder is tied to the signed-in account's identity. The lead time comes from the
    /// "lead" preference in minutes, 5 when it is not a number.
    /// </summary>
    public void AddReminder(Entry channel, Programme programme, bool daily)
    {
        if (account is null) throw new SourceException("Najpierw zaloguj się.", SourceError.Other);
        reminders.Add(account.Identity, channel, programme,
            int.TryParse(Preferences.String("lead", "5"), out var m) ? m : 5, daily, DateTimeOffset.Now);
    }
    /// <summary>
    /// A reminder created under another account first logs out and signs in with that saved
    /// account. The process stops with a message when the account is not saved, has no stored
    /// password, or the login lands on a different identity.
    /// </summary>
    public async Task OpenReminder(WatchReminder row)
    {
        if (account?.Identity != row.AccountIdentity)
        {
            var saved = SavedAccounts.FirstOrDefault(x => x.Id == row.AccountIdentity);
            await Logout();
            if (saved is null) { Error = "Zaloguj się kontem, na którym utworzono to przypomnienie."; return; }
            await SelectSavedAccount(saved);
            if (Password.Length == 0) { Error = "Wpisz hasło do konta przypomnienia."; return; }
            await Login();
            if (account?.Identity != row.AccountIdentity) return;
        }
        await Navigate(Section.Live);
        // The channel is matched by key in the raw live catalog, so it is found even when the
        // active channel list hides it.
        if (catalogs.GetValueOrDefault(Section.Live)?.FirstOrDefault(x => x.Key == row.EntryKey) is not { } entry) { Error = "Kanału przypomnienia nie ma już w katalogu."; return; }
        await Play(entry, chooseVersion: true);
    }
    public void ClearHistory()
    {
        library?.ClearHistory();
        Filter();
        BuildHome();
        All();
    }
    public Entry ListTarget(Entry entry) => entry.ParentId is not { Length: > 0 } ? entry
        : catalogs.GetValueOrDefault(Section.Series)?.FirstOrDefault(x => x.Id == entry.ParentId) is { } root ? root
        : entry with { Id = entry.ParentId, ParentId = "", Episode = 0, Season = 0, Url = "", Title = "Serial z odcinkiem: " + entry.Title };
    public bool IsFavorite(Entry entry) => Options(ListTarget(entry)).Any(e => library?.Favorites.Contains(e.Key) == true);
    public bool IsOnList(WatchList list, Entry entry) => Options(ListTarget(entry)).Any(e => list.Entries.Contains(e.Key));
    public void ToggleDefaultList(Entry entry) { library?.ToggleGroup(Options(ListTarget(entry))); Filter(); All(); }
    public WatchList CreateWatchList(string name, bool channels, Entry? entry = null)
    {
        if (library is null) throw new SourceException("Najpierw zaloguj się.", SourceError.Other);
        var list = library.CreateList(name, channels, entry is null ? null : Options(ListTarget(entry)));
        All();
        return list;
    }
    public void ChangeListMembership(WatchList list, Entry entry)
    {
        library?.Membership(list.Id, Options(ListTarget(entry)), !IsOnList(list, entry));
        Filter();
        All();
    }
    /// <summary>
    /// Channel lists change the lineup of the live section; media lists open in "list" mode, and
    /// passing no list opens the default favorites view.
    /// </summary>
    public async Task SelectWatchList(WatchList? list, bool channels)
    {
        if (channels)
        {
            library?.SelectChannelList(list?.Id);
            await Navigate(Section.Live);
        }
        else
        {
            activeMediaList = list?.Id;
            await Navigate(Section.Movies, list is null ? "favorites" : "list");
        }
        All();
    }
    public void DeleteWatchList(WatchList list)
    {
        library?.DeleteList(list.Id);
        // When the deleted list is the one shown, the view falls back to favorites.
        if (activeMediaList == list.Id) { activeMediaList = null; mode = "favorites"; Title = "Moja lista"; }
        Filter(); All();
    }
    public void RenameWatchList(WatchList list, string name)
    {
        library?.RenameList(list.Id, name);
        if (activeMediaList == list.Id) Title = name.Trim();
        All();
    }
    /// <summary>
    /// Reorders the current lineup with the entry moved to the given position, and stores the
    /// result as the custom channel order.
    /// </summary>
    public void MoveChannel(Entry entry, int position)
    {
        var keys = Channels.Select(x => x.Key).ToArray();
        library?.OrderChannels(ChannelLineup.Move(keys, Canonical(entry), position));
        // A manual move only shows under the provider's order, so the channels' sort is switched to it.
        Preferences.Put(CatalogRules.SortSetting(Section.Live), "default");
        Changed(nameof(Channels)); All();
    }
    public void ResetChannelOrder()
    {
        library?.ResetChannelOrder();
        Filter();
        Changed(nameof(Channels));
        All();
    }
    private void ReloadSavedAccounts()
    {
        SavedAccounts.Clear();
        foreach (var x in accountStore.Accounts) SavedAccounts.Add(x);
        Changed(nameof(HasSavedAccounts));
    }

    /// <summary>
    /// RememberAccount is set only when stored credentials could be read for the saved account.
    /// </summary>
    public async Task SelectSavedAccount(SavedAccount saved)
    {
        var stored = await accountStore.Read(saved);
        Username = saved.Username;
        Password = stored?.Password ?? "";
        RememberAccount = stored is not null;
    }

    /// <summary>
    /// Signs in automatically only when the last used account has a stored password. A
    /// SourceException here is taken to come from the locked system password store.
    /// </summary>
    public async Task RestoreAccount()
    {
        if (LoggedIn || Busy) return;
        var saved = accountStore.Accounts.FirstOrDefault(x => x.Id == accountStore.LastAccount);
        if (saved is null) return;
        try
        {
            await SelectSavedAccount(saved);
            if (Password.Length > 0) await Login();
        }
        catch (SourceException) { Error = "Odblokuj magazyn haseł systemu lub wpisz hasło ponownie."; }
    }
    public async Task RemoveSavedAccount(SavedAccount saved)
    {
        await accountStore.Remove(saved);
        ReloadSavedAccounts();
    }

    public void RenameSavedAccount(SavedAccount saved, string name)
    {
        accountStore.Rename(saved.Id, name);
        ReloadSavedAccounts();
    }
    public async Task<AccountUsage?> AccountUsage() => account is null
        ? null : await client.Usage(account);
    public async Task<bool> PasswordChangeAvailable()
    {
        using var api = new AccountPasswordClient();
        return await api.Available();
    }
    /// <summary>
    /// The password changes on the server first. Saving it on the device may then fail, which
    /// returns a warning and turns off auto-login instead of throwing. If the account changed
    /// meanwhile, local state is left alone. Otherwise playback stops, and every cached entry,
    /// episode and the open detail is re-authorized with the new credentials before the indexes are
    /// rebuilt.
    /// </summary>
    public async Task<string?> ChangePassword(string current, string replacement, string repeated)
    {
        if (client.OfflineOnly) throw new SourceException("Zmiana hasła wymaga ponownego zalogowania online.", SourceError.Other);
        var old = account ?? throw new SourceException("Najpierw zaloguj się do MineLin.", SourceError.Other);
        if (replacement != repeated) throw new SourceException("Nowe hasła nie są takie same.", SourceError.Other);
        using var api = new AccountPasswordClient();
        await api.Change(old, current, replacement);
        var updated = old with { Password = replacement };
        string? warning = null;
        var storedAccount = accountStore.Accounts.FirstOrDefault(x => x.Id == old.Identity);
        if (RememberAccount || storedAccount is not null) try
        {
            await accountStore.Save(updated, storedAccount?.Name ?? "", false);
        }
        catch (Exception error) when (error is SourceException or IOException or UnauthorizedAccessException)
        {
            warning = "Hasło zmieniono na serwerze. Nie udało się zapisać nowego hasła na tym urządzeniu — zachowaj je i wpisz przy kolejnym logowaniu.";
            accountStore.StopAutoLogin();
        }
        if (account != old) return warning;
        navigation.Cancel(); dataEstimate.Clear(); SaveProgress();
        if (Playback is not null) await Playback.Stop();
        if (account != old) return warning;
        account = updated;
        seriesInfo.Clear(); playbackEpisodes = [];
        foreach (var section in catalogs.Keys.ToArray())
            catalogs[section] = catalogs[section].Select(e => FrogClient.Authorize(account, e)).ToArray();
        episodes = episodes.Select(e => e with { Entry = FrogClient.Authorize(account, e.Entry) }).ToArray();
        if (detail is not null) detail = FrogClient.Authorize(account, detail);
        indexes.Clear();
        if (RememberAccount && warning is null) accountStore.Activate(account.Identity);
        ReloadSavedAccounts();
        ShowPlayer = false;
        Filter(); All();
        return warning;
    }
    public IReadOnlyList<Entry> Channels => Rows(Section.Live);
    /// <summary>
    /// Guides are cached per day and channel id. The cache is checked again after acquiring
    /// guideGate, so a fetch that finished while waiting is reused. The guide is fetched for the
    /// channel's preferred version, and a result for an account that changed meanwhile is
    /// discarded.
    /// </summary>
    public async Task<IReadOnlyList<Programme>> ChannelGuide(Entry channel, CancellationToken token = default, bool refresh = false)
    {
        if (account is not { } current) return [];
        var key = DateTime.Today.ToString("yyyy-MM-dd") + "|" + channel.Id;
        if (guideData.TryGetValue(key, out var found)) return found;
        await guideGate.WaitAsync(token);
        try
        {
            if (guideData.TryGetValue(key, out found)) return found;
            var guide = await client.Guide(current, Preferred(channel), token, refresh);
            token.ThrowIfCancellationRequested();
            if (account != current) return [];
            guideData[key] = guide;
            return guide;
        }
        finally { guideGate.Release(); }
    }
    /// <summary>
    /// Visits every channel one after another, resetting the error count after each success and
    /// stopping after three failures in a row. Matches are recomputed after the first two channels
    /// and then every tenth, as on channels 1, 2, 10 and 20, to limit work while still showing
    /// early results.
    /// </summary>
    public async Task ScanGuide(bool refresh = false)
    {
        if (account is not { } current || GuideBusy) return;
        var day = DateTime.Today.ToString("yyyy-MM-dd");
        if (!refresh && scannedDay == day) return;
        CancelGuideScan();
        guideScan.Dispose();
        guideScan = new();
        var run = guideScanRun;
        var token = guideScan.Token;
        GuideBusy = true;
        int errors = 0, checkedCount = 0;
        try
        {
            if (!catalogs.ContainsKey(Section.Live))
            {
                var rows = await client.Catalog(current, Section.Live, token, false);
                token.ThrowIfCancellationRequested();
                if (account != current) return;
                catalogs[Section.Live] = rows; Changed(nameof(Channels));
            }
            var channels = Channels;
            foreach (var channel in channels)
            {
                token.ThrowIfCancellationRequested();
                if (account != current) return;
                // A forced refresh drops today's entry for the channel, right before fetching it
                // again from the source.
                if (refresh) guideData.Remove(day + "|" + channel.Id);
                try { await ChannelGuide(channel, token, refresh); errors = 0; }
                catch (SourceException) { if (++errors >= 3) { GuideProgress = "Przerwano po kolejnych błędach źródła. Wyniki są niepełne."; return; } }
                checkedCount++;
                GuideProgress = $"Ramówka: {checkedCount}/{channels.Count} kanałów";
                if (checkedCount < 3 || checkedCount % 10 == 0) UpdateProgrammeMatches();
                Changed(nameof(GuideProgress));
            }
            // The day is marked scanned only when every channel was visited, so an interrupted
            // scan can run again today.
            scannedDay = day;
            GuideProgress = $"Sprawdzono {checkedCount} kanałów. Ramówka na dzisiaj.";
        }
        catch (OperationCanceledException)
        {
            if (run == guideScanRun) GuideProgress = "Pobieranie ramówki zatrzymane. Wyniki mogą być niepełne.";
        }
        catch (SourceException error) { if (run == guideScanRun) GuideProgress = error.Message; }
        finally
        {
            if (run == guideScanRun) { GuideBusy = false; UpdateProgrammeMatches(); Changed(nameof(GuideBusy)); Changed(nameof(GuideProgress)); }
        }
    }
    /// <summary>
    /// Bumping the run number first makes any running scan skip its final state updates, since a
    /// new scan may already own GuideBusy.
    /// </summary>
    public void CancelGuideScan()
    {
        guideScanRun++;
        guideScan.Cancel();
        GuideBusy = false;
    }
    public IReadOnlyList<Programme> KnownGuide(Entry channel) =>
        guideData.GetValueOrDefault(DateTime.Today.ToString("yyyy-MM-dd") + "|" + channel.Id) ?? [];
    /// <summary>
    /// Channels without a cached guide today get an empty list, so the search covers whatever the
    /// scan has fetched so far.
    /// </summary>
    private void UpdateProgrammeMatches()
    {
        var day = DateTime.Today.ToString("yyyy-MM-dd");
        var guides = Channels.ToDictionary(e => e.Id,
            e => guideData.GetValueOrDefault(day + "|" + e.Id) ?? []);
        ProgrammeMatches.ReplaceAll(ProgrammeSearch.Find(Channels, guides, Query, DateTimeOffset.Now, true).ToArray());
        Changed(nameof(HasProgrammeMatches));
    }
    /// <summary>
    /// Cancels background work, saves progress and shuts down downloads and the player, awaiting
    /// each, with playbackGate held so Logout cannot shut the player down at the same time.
    /// </summary>
    public async Task Shutdown()
    {
        navigation.Cancel(); filterDelay.Cancel(); reconnect.Cancel(); CancelGuideScan();
        SaveProgress();
        displayAwake.Dispose();
        if (Downloads is not null) await Downloads.Shutdown();
        await playbackGate.WaitAsync();
        try
        {
            if (Playback is not null) await Playback.Shutdown();
        }
        finally
        {
            playbackGate.Release();
        }
    }
    /// <summary>
    /// Runs once; it cancels all pending work and saves progress before disposing the players, the
    /// client and the cancellation sources.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        navigation.Cancel();
        filterDelay.Cancel();
        reconnect.Cancel();
        guideScan.Cancel();
        SaveProgress();
        displayAwake.Dispose();
        dataEstimate.Dispose();
        Downloads?.Dispose();
        Playback?.Dispose();
        client.Dispose();
        navigation.Dispose();
        filterDelay.Dispose();
        guideScan.Dispose();
        panelGuideLoad.Cancel(); panelGuideLoad.Dispose();
    }
}
