/*
 * Starts the FrogServer test server from data.json on a free port before each test and points a
 * FrogClient at it. The tests then check catalogue, film and series calls against the data that
 * server returns. All three calls take the Demo account, and the stream URLs they return carry its
 * username and password in the path. Authorize is checked without the server, against
 * FrogClient.Production, with URLs built in the test.
 */
using FrogServer;
using Microsoft.AspNetCore.Builder;
using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

/// <summary>FrogClient's jobs against the stand-in server (stubs/FrogServer), started here on a free port.</summary>
public sealed class FrogClientTests : IAsyncLifetime
{
    /// <summary>
    /// Credentials the server's data.json accepts; the refusal test reuses them with only Password
    /// changed.
    /// </summary>
    static readonly Account Demo = new("demo", "haslo-demo-12345");
    WebApplication server = null!;
    FrogClient client = null!;

    public async Task InitializeAsync()
    {
        server = await StandIn.Start(Path.Combine(AppContext.BaseDirectory, "data.json"));
        // With a trailing slash, a relative path combined through Uri resolves beneath the base
        // instead of replacing its last segment.
        client = new FrogClient(server: new Uri(server.Urls.First() + "/"));
    }

    /// <summary>
    /// The client is disposed before the server it talks to.
    /// </summary>
    public async Task DisposeAsync() { client.Dispose(); await server.DisposeAsync(); }

    [Fact]
    public async Task ACatalogueCallWithAWrongPasswordIsRefused()
    {
        // Sign-in reads auth 0 as refused (AccountTests); every other call gets 401.
        Assert.Equal(SourceError.Authentication, (await Assert.ThrowsAsync<SourceException>(() => client.Catalog(Demo with { Password = "zle-haslo" }, Section.Live))).Reason);
    }

    [Fact]
    public async Task CatalogueOfEachSection()
    {
        var live = await client.Catalog(Demo, Section.Live);
        // Channels keep the data file's order; Group, EpgId and Number come from each stream's
        // record.
        Assert.Equal(new[] { "Info 24 HD", "Info 24 FHD", "Sport Plus HD", "Sport Extra", "Bajka TV", "Kanał Lokalny" }, live.Select(x => x.Title));
        Assert.Equal(("Informacje", "info24.pl", 2), (live[1].Group, live[1].EpgId, live[1].Number));
        Assert.EndsWith("/live/demo/haslo-demo-12345/101.ts", live[0].Url);

        var movies = await client.Catalog(Demo, Section.Movies);
        // Title and Year are split out of the raw name: "Wielka ucieczka (2019) LEKTOR PL FHD"
        // gives "Wielka ucieczka" and "2019".
        Assert.Equal(("Wielka ucieczka", "Wielka ucieczka (2019) LEKTOR PL FHD", "2019"), (movies[0].Title, movies[0].RawTitle, movies[0].Year));
        Assert.Equal(("Dom na wzgórzu", "2021"), (movies[4].Title, movies[4].Year));
        // A film without a poster gets an empty string, not null.
        Assert.Equal(("Noc w Krakowie", "Kryminał / Thriller", ""), (movies[5].Title, movies[5].Category, movies[5].Poster));
        Assert.EndsWith("/movie/demo/haslo-demo-12345/201.mp4", movies[0].Url);

        var series = await client.Catalog(Demo, Section.Series);
        Assert.Equal(new[] { "Miasto nocą", "Rodzina Nowaków" }, series.Select(x => x.Title));
        // A show has no stream URL of its own; its episodes carry one.
        Assert.Equal(("", "Kryminał"), (series[0].Url, series[0].Category));
    }

    [Fact]
    public async Task FilmDetailsFillTheCompactEntry()
    {
        var entry = (await client.Catalog(Demo, Section.Movies))[0];
        // Movie keeps the catalogue URL and adds quality, duration, plot and audio languages.
        var film = await client.Movie(Demo, entry);
        Assert.Equal(("FHD", 8000L, entry.Url), (film.Quality, film.DurationMs, film.Url));
        Assert.Equal("Więzień planuje ucieczkę z twierdzy na wyspie.", film.Plot);
        Assert.Equal(new[] { "pl" }, film.AudioLanguages!);
    }

    [Fact]
    public async Task SeriesEpisodesInSeasonOrder()
    {
        var show = (await client.Catalog(Demo, Section.Series))[0];
        var details = await client.Series(Demo, show);
        // Episodes come back sorted by season, then by number; each gets the id "episode-" plus
        // its stream id, the show's id as ParentId, and a title ending in SxxEyy.
        Assert.Equal(new[] { (1, 1), (1, 2), (1, 3), (2, 1), (2, 2) }, details.Episodes.Select(x => (x.Season, x.Number)));
        var last = details.Episodes[^1].Entry;
        Assert.Equal(("episode-30122", "301", "Miasto nocą - S02E02", 8000L), (last.Id, last.ParentId, last.Title, last.DurationMs));
        Assert.EndsWith("/series/demo/haslo-demo-12345/30122.mp4", last.Url);
    }

    [Fact]
    public void AuthorizeGivesThePasswordOnlyToTheSourcesOwnStreams()
    {
        // Only a URL on the Production host that names the account's own user gets the current
        // password; another host or another user is left unchanged.
        var entry = new Entry("1", "Film", Section.Movies, "", new Uri(FrogClient.Production, "movie/demo/stare/1.mp4").AbsoluteUri);
        Assert.Equal(new Uri(FrogClient.Production, "movie/demo/haslo-demo-12345/1.mp4").AbsoluteUri, FrogClient.Authorize(Demo, entry).Url);
        foreach (var url in new[] { "https://elsewhere.example/movie/demo/stare/1.mp4", new Uri(FrogClient.Production, "movie/inny/stare/1.mp4").AbsoluteUri })
            Assert.Equal(url, FrogClient.Authorize(Demo, entry with { Url = url }).Url);
    }

}
