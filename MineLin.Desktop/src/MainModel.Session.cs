using System.IO;
using Avalonia.Threading;
using MineLin.Core;

namespace MineLin.Desktop;

public sealed partial class MainModel
{
    private double volume = 80;
    /// <summary>
    /// The player volume, 0–100; the observed playback follows it.
    /// </summary>
    public double Volume { get => volume; set { volume = Math.Clamp(value, 0, 100); Changed(); } }

    public async Task Login(bool offline = false)
    {
        if (Busy) return;
        var candidate = new Account(Username.Trim(), Password);
        if (candidate.Username.Length == 0 || candidate.Password.Length == 0) { Error = "Wpisz login i hasło."; return; }
        var token = Begin();
        Busy = true;
        try
        {
            client.OfflineOnly = Poster.OfflineOnly = offline;
            // Online, the source checks the password. Offline nothing can check it, so only what
            // this device already holds for the account opens: the catalogue cache or downloaded files.
            if (!offline) await client.Authenticate(candidate, token);
            var cache = await EncryptedCache.Open(Path.Combine(DataDirectory, "cache"), candidate, secrets, !offline);
            if (offline && cache is null && !DownloadStore.HasLocalFiles(DataDirectory, candidate.Identity))
                throw new SourceException("Na tym urządzeniu nie ma zapisanych danych tego konta. Zaloguj się online.", SourceError.Other);
            token.ThrowIfCancellationRequested();
            var playback = await PlaybackService.Create();
            playback.Configure(Preferences);
            playback.ProgressTick += OnProgress;
            playback.Finished += OnFinished;
            playback.Started += OnStarted;
            playback.Failed += OnFailed;
            Playback = playback; Changed(nameof(Playback));
            account = candidate; client.Cache = cache;
            library = new LibraryStore(DataDirectory, candidate.Identity);
            Downloads = new DownloadStore(DataDirectory, candidate.Identity)
            {
                TransferAllowed = async () => !Preferences.Bool("wifiOnly") || await network.Cost() == NetworkCost.Unmetered
            };
            // Transfers report from the thread pool; the downloads window follows the model's Downloads.
            Downloads.Changed += () => Dispatcher.UIThread.Post(() => Changed(nameof(Downloads)));
            // Each section's first load of an online session skips the cache, so the cache is
            // brought up to date once per sign-in and then serves offline work.
            if (!offline) foreach (var section in Enum.GetValues<Section>()) forceRefresh.Add(section);
            // Only a password the source accepted is remembered.
            if (RememberAccount && !offline)
                try { await accountStore.Save(candidate, SavedAccounts.FirstOrDefault(x => x.Id == candidate.Identity)?.Name ?? "", true); }
                catch (Exception error) when (error is SourceException or IOException or UnauthorizedAccessException) { AccountStoreFailed(error); }
            ReloadSavedAccounts();
            LoggedIn = true;
        }
        catch (OperationCanceledException) { }
        catch (SourceException error) { if (!token.IsCancellationRequested) Error = error.Message; }
        finally { if (!token.IsCancellationRequested) Busy = false; }
        if (!LoggedIn) return;
        var start = Preferences.String("start", "home");
        await (start switch
        {
            "live" or "last" => Navigate(Section.Live),
            "movies" => Navigate(Section.Movies),
            "series" => Navigate(Section.Series),
            _ => Navigate(Section.Movies, "home")
        });
        // Navigation clears the error, so a warning about remembered accounts is shown again here.
        if (accountWarning is { } warning) { Error = warning; accountWarning = null; }
        if (start == "last" && Channels.Where(c => LastPlayed(c) > 0).MaxBy(LastPlayed) is { } last)
            await Play(last, chooseVersion: true);
    }

    public async Task Play(Entry entry, bool fromStart = false, bool offline = false, bool chooseVersion = false)
    {
        if (account is not { } current || Playback is null) return;
        // A request takes the reconnect token, as a pending live reconnect does: a newer Play, Stop
        // or sign-out cancels the details and questions still running for this one.
        CancelReconnect();
        var token = reconnect.Token;
        Error = "";
        try
        {
            IReadOnlyList<Entry> versions = offline ? [entry]
                : entry.ParentId.Length > 0 ? await EpisodeVersions(entry, token) : Options(entry);
            if (chooseVersion && entry.ParentId.Length == 0 && versions.Count > 1)
            {
                // The version chosen before, or else the one watched last, plays without asking;
                // the question comes for a title never played, and its answer is remembered.
                var known = versions.FirstOrDefault(x => x.Key == library?.PreferredVersions.GetValueOrDefault(Canonical(entry)))
                    ?? versions.Where(x => library?.LastSeen(x) > 0).MaxBy(x => library!.LastSeen(x));
                var chosen = known ?? (ChooseVersion is null ? entry : await ChooseVersion(versions));
                token.ThrowIfCancellationRequested();
                if (chosen is null) return;
                if (known is null) library?.PreferVersion(Canonical(chosen), chosen.Key);
                entry = chosen;
            }
            // Films get their details and direct address from the source; episodes come from
            // their series' details, which also give the previous and following episodes.
            IReadOnlyList<Episode> episodes = [];
            if (!offline && entry.Section == Section.Movies) entry = await client.Movie(current, entry, token);
            if (!offline && entry.ParentId.Length > 0 && catalogs.GetValueOrDefault(Section.Series)?.FirstOrDefault(x => x.Id == entry.ParentId) is { } root)
            {
                episodes = (await SeriesInfo(current, root, token)).Episodes;
                entry = episodes.FirstOrDefault(x => x.Entry.Key == entry.Key)?.Entry ?? entry;
            }
            if (!offline && Preferences.Bool("singleConnection", false) && Downloads?.Busy == true)
                throw new SourceException("Wstrzymaj pobieranie przed oglądaniem albo wyłącz limit jednej transmisji w ustawieniach.", SourceError.Other);
            var policy = Preferences.String("mobilePlaybackPolicy", "allow");
            if (!offline && policy != "allow" && await network.Cost() is var cost && cost != NetworkCost.Unmetered)
            {
                if (policy == "wifiOnly")
                    throw new SourceException("Oglądanie wymaga sieci bez limitu. Sprawdź rodzaj bieżącej sieci w ustawieniach.", SourceError.Other);
                if (ConfirmMeteredPlayback is { } confirm)
                {
                    var estimate = Preferences.Bool("mobileEstimate") ? await dataEstimate.Describe(entry, token) : "";
                    var question = (cost == NetworkCost.Metered ? "Połączenie ma limit danych. " : "Nie wiadomo, czy połączenie ma limit danych. ")
                        + estimate + "Odtworzyć mimo to?";
                    if (!await confirm(question)) return;
                    token.ThrowIfCancellationRequested();
                }
            }
            long resume = 0;
            if (entry.Section != Section.Live && library is not null && (Preferences.Bool("history") || Preferences.Bool("resume")))
            {
                if (fromStart) library.Restart(entry);
                else if (Preferences.Bool("resume")) resume = library.Resume(entry);
                library.Begin(entry, resume, library.History.GetValueOrDefault(entry.Key)?.Duration ?? entry.DurationMs);
            }
            await playbackGate.WaitAsync(token);
            try
            {
                if (account != current || Playback is not { } player) return;
                SaveProgress();
                var was = player.Entry;
                liveReconnect.Begin(entry);
                await player.Play(entry, resume, token);
                // Switching between two channels remembers the one left, for "Ostatni kanał".
                if (was is { Section: Section.Live } && entry.Section == Section.Live && Canonical(was) != Canonical(entry)) previousChannel = was;
                playbackEpisodes = episodes;
                playingVersions = versions;
                previousEpisode = EpisodePlaybackQueue.Resolve(entry, episodes).Previous;
            }
            finally { playbackGate.Release(); }
            sleepTimer.Configure(SleepMinutes, DateTimeOffset.UtcNow, true);
            ShowPlayer = true;
            RefreshPanelChannels();
            Guide.Clear();
            if (entry.Section == Section.Live && !offline)
            {
                // The guide is optional: a source without one leaves the programme lines empty.
                try
                {
                    var guide = await ChannelGuide(entry, token);
                    token.ThrowIfCancellationRequested();
                    foreach (var programme in guide) Guide.Add(programme);
                }
                catch (SourceException) { }
            }
            All();
        }
        catch (OperationCanceledException) { }
        catch (SourceException error) { if (!token.IsCancellationRequested) Error = error.Message; }
    }

    public Task SubtitleTrack(TrackChoice track)
    {
        Playback?.Subtitles(track);
        return Task.CompletedTask;
    }

    public Task SubtitleOff()
    {
        Playback?.Subtitles(Playback.SubtitleTracks.FirstOrDefault(t => t.Id == -1) ?? new TrackChoice(-1, "Napisy wyłączone"));
        return Task.CompletedTask;
    }

    public Task AudioTrack(TrackChoice track)
    {
        Playback?.Audio(track);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes what is still held in memory when the window closes: the position reached and, with
    /// it, the watch cycles the library has not saved yet.
    /// </summary>
    public void FlushProgress() => SaveProgress();
}
