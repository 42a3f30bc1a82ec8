/*
 * Checks LibraryStore, the per-account JSON record of favourites, lists, sort modes and viewing
 * history kept under a temp directory. Tests often open a second store on the same file to show
 * that a change is saved without an explicit save call. Watch reports playback to Record in
 * 3-second slices, as a player would, so watched-time thresholds can be reached.
 */
using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

public sealed class LibraryStoreTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("minelin-library-").FullName;
    static readonly Entry Film = new("1", "Film", Section.Movies, "Akcja");
    static readonly Entry Other = new("2", "Film 4K", Section.Movies, "Akcja");
    static readonly Entry Channel = new("9", "TVN", Section.Live, "PL");

    public void Dispose() => Directory.Delete(directory, true);

    LibraryStore Open() => new(directory, "account");

    static void Watch(LibraryStore store, Entry entry, long from, long to, long duration = 100_000)
    {
        // From 0 to 21,000 this makes seven calls, 0–3000 through 18000–21000; the last slice is
        // clipped to the end.
        for (var at = from; at < to; at += 3_000) store.Record(entry, at, Math.Min(to, at + 3_000), duration);
    }

    [Fact]
    public void FavouritesToggleAndSurviveARestart()
    {
        var store = Open();
        // Toggle returns true when it adds the favourite and false when it removes it.
        Assert.True(store.Toggle(Film));
        Assert.False(store.Toggle(Film));
        store.Toggle(Film);
        Assert.Equal(new[] { Film.Key }, Open().Favorites);
        // A title with several versions holds one key; removing takes every version.
        store.ToggleGroup([Other, Film]);
        Assert.Empty(store.Favorites);
        store.ToggleGroup([Other, Film]);
        Assert.Equal(new[] { Other.Key }, store.Favorites);
    }

    [Fact]
    public void ListsHaveUniqueNamesPerKindAndHoldOneKeyPerTitle()
    {
        var store = Open();
        // The name is trimmed, and the two versions are stored under the key of the first one
        // given.
        var films = store.CreateList(" Wieczór ", false, [Film, Other]);
        Assert.Equal("Wieczór", films.Name);
        Assert.Equal(new[] { Film.Key }, films.Entries);
        // Names clash regardless of case within a kind; a blank name or one of 61 characters is
        // refused.
        Assert.Throws<SourceException>(() => store.CreateList("WIECZÓR", false));
        Assert.Throws<SourceException>(() => store.CreateList(" ", false));
        Assert.Throws<SourceException>(() => store.CreateList(new string('x', 61), false));
        // The same name is allowed for a channel list because film and channel lists are separate
        // kinds.
        var channels = store.CreateList("wieczór", true);
        var sport = store.CreateList("Sport", true);
        Assert.Throws<SourceException>(() => store.RenameList(sport.Id, "Wieczór"));
        store.Membership(films.Id, [Other, Film], include: false);
        Assert.Empty(store.Lists[0].Entries);
        // Renaming a list to its own name in another case is allowed.
        store.RenameList(films.Id, "WIECZÓR");
        Assert.Equal("WIECZÓR", Open().Lists[0].Name);

        // The active list keeps its own channel order; without it the order is global.
        store.SelectChannelList(channels.Id);
        store.OrderChannels(["Live:2", "Live:1"]);
        Assert.Equal(new[] { "Live:2", "Live:1" }, store.Lists[1].Entries);
        Assert.Empty(store.ChannelOrder);
        store.DeleteList(channels.Id);
        // With its active list deleted, ActiveChannelList is null, so ordering falls back to the
        // global ChannelOrder.
        store.OrderChannels(["Live:3"]);
        Assert.Null(store.ActiveChannelList);
        Assert.Equal(new[] { "Live:3" }, store.ChannelOrder);
    }

    [Fact]
    public void ResumeNeedsEnoughPlaybackAndRestartsInTheCredits()
    {
        var store = Open();
        // A position alone gives no resume; after 21 s of watched slices, Resume returns the
        // stored position.
        store.Progress(Film, 50_000, 100_000);
        Assert.Equal(0, store.Resume(Film));
        Watch(store, Film, 0, 21_000);
        // A jump is a seek, not watched time.
        store.Record(Film, 30_000, 80_000, 100_000);
        // The position is also saved as LastSession, so a new store opened on the file reads
        // 50,000.
        Assert.Equal(50_000, store.Resume(Film));
        Assert.Equal(50_000, Open().LastSession!.Position);
        // At 95,000 of 100,000 ms the film counts as finished and resumes from 0; a channel with
        // duration 0 never resumes.
        store.Progress(Film, 95_000, 100_000);
        Assert.Equal(0, store.Resume(Film));
        Assert.True(store.Finished(Film));
        store.Progress(Channel, 5_000, 0);
        Assert.Equal(0, store.Resume(Channel));
    }

    [Fact]
    public void WatchCycleCountsOnePlayAndStartsOverNearTheBeginning()
    {
        var store = Open();
        Watch(store, Film, 0, 90_000);
        // Watching to 90,000 of 100,000 ms counts one cycle and marks the film completed.
        Assert.Equal((1, true), (store.Cycles[Film.Key].Count, store.Completed.Contains(Film.Key)));
        // A counted cycle ignores further playback until it begins again.
        Watch(store, Film, 0, 90_000);
        Assert.Equal(1, store.Cycles[Film.Key].Count);
        // Beginning at 40 s keeps the counted cycle; beginning at 2 s starts a new one and clears
        // completion, so the next full watch makes the count 2.
        store.Begin(Film, 40_000, 100_000);
        Assert.True(store.Cycles[Film.Key].Counted);
        store.Begin(Film, 2_000, 100_000);
        Assert.DoesNotContain(Film.Key, store.Completed);
        Watch(store, Film, 0, 90_000);
        Assert.Equal(2, store.Cycles[Film.Key].Count);
        // Restart clears finished and the cycle's covered time.
        store.Restart(Film);
        Assert.Equal((false, 0L), (store.Finished(Film), store.Cycles[Film.Key].Covered));
    }

    [Fact]
    public void SeriesAreLastSeenThroughTheirEpisodes()
    {
        var store = Open();
        var series = new Entry("7", "Serial", Section.Series, "Dramat");
        // Episode progress counts toward the series named in ParentId; an unwatched film has
        // LastSeen 0.
        store.Progress(new Entry("episode-70", "Odcinek", Section.Series, "Dramat", ParentId: "7", Season: 1, Episode: 1), 1_000, 60_000);
        Assert.True(store.LastSeen(series) > 0);
        Assert.Equal(0, store.LastSeen(Film));
    }

    [Fact]
    public void ClearingHistoryKeepsFavouritesListsAndSortModes()
    {
        var store = Open();
        store.Toggle(Film);
        store.CreateList("Lista", false);
        store.SetSort(Section.Movies, "az");
        store.Progress(Film, 10_000, 100_000);
        Watch(store, Film, 0, 90_000);
        store.Record(Channel, 0, 3_000, 0);
        store.ClearHistory();
        var reopened = Open();
        Assert.Equal((1, 1, "az"), (reopened.Favorites.Count, reopened.Lists.Count, reopened.SortModes["Movies"]));
        // History, cycles, watched time, completions and the last session are all gone after a
        // reopen.
        Assert.Empty(reopened.History.Keys.Concat(reopened.Cycles.Keys).Concat(reopened.WatchedMilliseconds.Keys).Concat(reopened.Completed));
        Assert.Null(reopened.LastSession);
    }

    [Fact]
    public void ADamagedFileStartsAnEmptyLibrary()
    {
        // Unparseable JSON gives an empty library rather than an exception.
        File.WriteAllText(Path.Combine(directory, "library-account.json"), "{ broken");
        Assert.Empty(Open().Favorites);
    }
}
