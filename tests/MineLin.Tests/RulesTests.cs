/*
 * Unit tests for rule classes from MineLin.Core, fed fixed inputs and times counted from the Unix
 * epoch so that results are deterministic. They cover live reconnect backoff and fault
 * classification, rate-limited source checks, channel ordering and moves, programme search,
 * related titles and episode order, home shelves, and overlay hiding. No test needs a server or
 * UI; each builds its rule objects locally.
 */
using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

public class RulesTests
{
    static readonly DateTimeOffset T0 = DateTimeOffset.UnixEpoch;
    static Entry Live(string id) => new(id, "Kanał " + id, Section.Live, "PL");
    static Entry Movie(string id, string title, string year = "", string group = "Drama") => new(id, title, Section.Movies, group, Year: year);

    [Fact]
    public void LiveReconnectBacksOffAndRefillsAfterStablePlayback()
    {
        var policy = new LiveReconnectPolicy();
        policy.Begin(Live("1"));
        // Retry delays double from 1 to 2 to 4 seconds, and the fourth call returns null because
        // the retries are used up.
        Assert.Equal(new double?[] { 1, 2, 4, null }, Enumerable.Range(0, 4).Select(_ => policy.Next(Live("1"), T0)?.TotalSeconds));
        policy.Begin(Live("1"));
        policy.Next(Live("1"), T0);
        policy.Playing(T0);
        // After Playing at T0, a failure 31 seconds later starts again at 1 second, so stable
        // playback refilled the retries.
        Assert.Equal(1, policy.Next(Live("1"), T0.AddSeconds(31))?.TotalSeconds);
        // A channel other than the one passed to Begin gets no retry.
        Assert.Null(policy.Next(Live("2"), T0));
        Assert.Equal((PlaybackFault.Decoder, PlaybackFault.Transmission), (LiveReconnectPolicy.Classify(100, 0), LiveReconnectPolicy.Classify(0, 0)));
        var checks = new SourceCheckLimiter();
        // A second take for "a" 30 seconds later is refused, and one at 61 seconds is allowed.
        // Take "b" with Decoder and the empty key are both refused.
        Assert.Equal((true, false, true, false, false), (checks.TryTake("a", PlaybackFault.Transmission, T0), checks.TryTake("a", PlaybackFault.Transmission, T0.AddSeconds(30)),
            checks.TryTake("a", PlaybackFault.Transmission, T0.AddSeconds(61)), checks.TryTake("b", PlaybackFault.Decoder, T0), checks.TryTake("", PlaybackFault.Transmission, T0)));
    }

    [Fact]
    public void ChannelOrderAndCustomLists()
    {
        Entry[] channels = [Live("a"), Live("b"), Live("c")];
        // The unknown "Live:x" and the repeated "Live:c" are ignored, and numbers count from 1 in
        // the resulting order.
        string Order(bool custom) => string.Join(",", ChannelLineup.Apply(channels, ["Live:c", "Live:x", "Live:c"], custom).Select(x => x.Id + x.Number));
        // Without custom, listed channels come first and the rest follow in catalogue order; with
        // custom, only listed channels are kept.
        Assert.Equal(("c1,a2,b3", "c1"), (Order(false), Order(true)));
        // A target index past the end puts the moved id last.
        Assert.Equal(new[] { "b", "c", "a" }, ChannelLineup.Move(["a", "b", "c"], "a", 9));
    }

    [Fact]
    public void ProgrammeSearchCoversTodayOnce()
    {
        // Noon keeps both −2 h and +1 h within today.
        var now = new DateTimeOffset(DateTime.Today.AddHours(12));
        Programme At(string title, double hours) => new(title, "", now.AddHours(hours), now.AddHours(hours + 0.5));
        var guide = new Dictionary<string, IReadOnlyList<Programme>>
        {
            ["a"] = [At("Łowcy", 1), At("Łowcy", 1), At("Łowcy", -24), At("Łowcy nocą", -2)],
            ["b"] = [At("Wiadomości", 1)]
        };
        // "LOWCY" matches "Łowcy" despite case and the Polish letter. The duplicate broadcast
        // counts once, yesterday's is skipped, and results come in start order.
        Assert.Equal(new[] { -2.0, 1 }, ProgrammeSearch.Find([Live("a"), Live("b")], guide, "LOWCY", now).Select(x => (x.Programme.Start - now).TotalHours));
        // Without past programmes from today, only the one at +1 h remains.
        Assert.Single(ProgrammeSearch.Find([Live("a")], guide, "łowcy", now, includePastToday: false));
        // A one-letter query returns nothing.
        Assert.Empty(ProgrammeSearch.Find([Live("a")], guide, "ł", now));
    }

    [Fact]
    public void RelatedTitlesAndEpisodeOrder()
    {
        var related = RecommendationRules.Find(Movie("1", "Rocky", "1976"), [Movie("3", "Rocky III", "1982"), Movie("2", "Rocky II", "1979"), Movie("4", "Creed", "2015"), Movie("5", "Inny", "1950", "Comedy")]);
        // The other Rocky titles fill Parts in year order (1979, then 1982). Creed, in the same
        // group, is Similar, and the Comedy title is in neither.
        Assert.Equal(("2,3", "4"), (string.Join(",", related.Parts.Select(x => x.Id)), string.Join(",", related.Similar.Select(x => x.Id))));
        Episode Ep(int season, int number) => new(season, number, new($"e{season}{number}", "Odcinek", Section.Series, "", ParentId: "s", Season: season, Episode: number));
        Episode[] episodes = [Ep(1, 2), Ep(2, 1), Ep(1, 1)];
        var queue = EpisodePlaybackQueue.Resolve(Ep(1, 2).Entry, episodes);
        // In season and episode order, S2E1 follows S1E2 and S1E1 precedes it, whatever the array
        // order.
        Assert.Equal(("e21", "e11"), (queue.Following?.Id, queue.Previous?.Id));
    }

    [Fact]
    public void HomeShelvesFollowHistory()
    {
        Entry a = Movie("a", "A"), b = Movie("b", "B"), c = Live("c");
        var played = new Dictionary<string, long> { [a.Key] = 2, [b.Key] = 1, [c.Key] = 5 };
        HomeLibrary Build(ResumeItem? session, bool resume) => HomeLibraryRules.Build([a, b], [], [c], session, resume,
            x => played.GetValueOrDefault(x.Key), _ => 0, x => x == b, _ => true, x => x == c, x => [x]);
        var home = Build(null, true);
        // A is the most-played film and becomes Latest; b appears as both continuing and
        // completed, and c is the only channel.
        Assert.Equal(("a", "b", "c", "b"), (home.Latest?.Id, Assert.Single(home.Continuing).Id, Assert.Single(home.Channels).Id, home.Completed?.Id));
        // When resume is off, the continuing shelf stays empty.
        Assert.Empty(Build(null, false).Continuing);
        var pinned = new ResumeItem(b.Key, "B", Section.Movies, 0, 0, T0);
        played[a.Key] = 0;
        // With a session pinned to b and a's count now 0, there is no Latest entry.
        Assert.Null(Build(pinned, true).Latest);
    }

    [Fact]
    public void OverlayHidesAfterIdleUnlessPinned()
    {
        var overlay = new OverlayVisibility();
        // The first activity reports true; activity while already shown reports false.
        Assert.Equal((true, false), (overlay.Activity(0), overlay.Activity(100)));
        // The overlay stays up at 3,000 ms, a pinned tick at 5,000 ms keeps it, and an unpinned
        // tick at 8,000 ms hides it.
        Assert.Equal((false, false, true), (overlay.Tick(3_000, false), overlay.Tick(5_000, true), overlay.Tick(8_000, false)));
    }
}
