/*
 * Runs FrogClient against a LocalServer whose handler picks a reply by the "action" query
 * parameter: a category list, a film list, or a guide listing for any other action. The film list
 * mixes numbers written as text with text written as numbers, and includes a row with no
 * stream_id. The guide holds one good listing and one whose end comes before its start. The tests
 * check how the client turns these into catalogue rows and programmes.
 */
using System.Text;
using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

/// <summary>
/// FrogClient on provider JSON less tidy than the stand-in's: numbers as text and text as numbers,
/// rows without an id, repeated numbers, unknown categories, broken guide times.
/// </summary>
public sealed class ProviderJsonTests : IDisposable
{
    readonly LocalServer server = new();
    readonly FrogClient client;
    static readonly Account Jan = new("jan", "tajne");

    public ProviderJsonTests()
    {
        // The expected URLs below are built from this same server address.
        client = new FrogClient(server: new Uri(server.Address));
        server.Handle = async context =>
        {
            // Any action not listed falls through to the guide reply, so Guide works whatever
            // action name it sends.
            var body = context.Request.QueryString["action"] switch
            {
                "get_vod_categories" => """[{"category_id":5,"category_name":"Crime"}]""",
                "get_vod_streams" => """[{"stream_id":11,"name":"PL - Film HD (2019)","category_id":"5","num":"1","added":"1700000000","container_extension":"mkv","rating":"7.5"},{"name":"Bez id"},{"stream_id":"12","name":"Drugi","category_id":9,"num":1,"year":2020}]""",
                _ => $$"""{"epg_listings":[{"title":"{{Convert.ToBase64String(Encoding.UTF8.GetBytes("Wiadomości"))}}","description":"bez base64!","start_timestamp":"1700000000","stop_timestamp":1700001800},{"title":"eA==","start":"2023-11-14 22:13:20","end":"2023-11-14 22:00:00"}]}"""
            };
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
        };
    }

    public void Dispose()
    {
        client.Dispose();
        server.Dispose();
    }

    [Fact]
    public async Task CatalogueReadsTolerantProviderJson()
    {
        var rows = await client.Catalog(Jan, Section.Movies);
        // The row with no stream_id is dropped, so two of the three rows remain.
        Assert.Equal(2, rows.Count);
        // "PL - " and " HD" are removed from the name, category 5 is shown as "Kryminał", and the
        // text values "1", "1700000000" and "7.5" become numbers. The URL is
        // movie/user/password/id plus the container extension.
        Assert.Equal(("Film (2019)", "Kryminał", 1, 1700000000L, 7.5, server.Address + "movie/jan/tajne/11.mkv"),
            (rows[0].Title, rows[0].Category, rows[0].Number, rows[0].Added, rows[0].Rating, rows[0].Url));
        // The second row repeats number 1 but is given 2, unknown category 9 falls into
        // "Pozostałe", the numeric year becomes text, and a missing extension gives .mp4.
        Assert.Equal((2, "Pozostałe", "2020", server.Address + "movie/jan/tajne/12.mp4"), (rows[1].Number, rows[1].Group, rows[1].Year, rows[1].Url));
    }

    [Fact]
    public async Task GuideDecodesTitlesAndDropsBrokenTimes()
    {
        // Only one programme survives because the second listing ends at 22:00:00, before its
        // 22:13:20 start.
        var programme = Assert.Single(await client.Guide(Jan, new Entry("1", "TVN", Section.Live, "PL")));
        // The base64 title is decoded, but the description is not base64 and stays as written.
        // Timestamps given as text and as numbers are both read as Unix seconds.
        Assert.Equal(new Programme("Wiadomości", "bez base64!", DateTimeOffset.FromUnixTimeSeconds(1700000000), DateTimeOffset.FromUnixTimeSeconds(1700001800)), programme);
    }
}
