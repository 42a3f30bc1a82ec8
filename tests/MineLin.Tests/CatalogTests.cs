/*
 * Checks the catalogue rules: title and category cleanup, search key folding, sort orders and the
 * seeded shuffle. It also covers how VariantIndex groups film versions and channel variants,
 * version labels, and the rules for subtitle-only editions. Movie builds a film Entry with only
 * the fields a case needs.
 */
using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

public class CatalogTests
{
    static Entry Movie(string id, string title, string group = "Akcja", string year = "", string raw = "", string quality = "", long added = 0) =>
        new(id, title, Section.Movies, group, Year: year, RawTitle: raw, Quality: quality, Added: added);

    [Theory]
    [InlineData("PL - [4K] Film HD (2019)", "Film (2019)")]
    [InlineData("PL VIP: UHD | Dom (4K, PL)", "Dom")]
    [InlineData("Film (Director's Cut) FHD", "Film (Director's Cut)")]
    [InlineData("PL - 4K", "4K")]
    public void TitlesLoseProviderTagsButNeverBecomeEmpty(string raw, string title) =>
        Assert.Equal(title, CatalogRules.Title(raw, Section.Movies));

    [Fact]
    public void ChannelNamesLoseOnlyThePrefix() => Assert.Equal("TVN HD", CatalogRules.Title("PL: TVN HD", Section.Live));

    [Theory]
    [InlineData("KRYMINALNE", "Kryminał")]
    [InlineData("Action / Comedy", "Akcja / Komedia")]
    [InlineData("Action / Drama & Dramaty", "Akcja / Dramat")]
    [InlineData("Action / Anime", "Action / Anime")]
    [InlineData("  ", "Pozostałe")]
    public void CategoriesMapAliasesToPolishLabels(string raw, string label) =>
        Assert.Equal(label, CatalogRules.Category(raw, Section.Movies));

    [Fact]
    public void LiveGroupsAndSearchKeysFold()
    {
        Assert.Equal("News HD", CatalogRules.Category("  News   HD ", Section.Live));
        var entry = Movie("1", "Łódź Kryminał", raw: "PL - ŁÓDŹ");
        // The key is the raw title, a newline, then the title, lower-cased with Polish letters
        // folded, such as Ł to l.
        Assert.Equal("pl - lodz\nlodz kryminal", entry.SearchKey);
    }

    [Fact]
    public void SortOrders()
    {
        var rows = new[] { Movie("1", "Łódź", year: "2001", added: 5), Movie("2", "Ćma", year: "2019-05-01", added: 9), Movie("3", "Czas", year: "", added: 7), Movie("4", "Lato", year: "1999", added: 3) };
        // Sorts with seed 1. The optional seen function gives each row its last-watched value.
        string Order(string mode, Func<Entry, long>? seen = null) => string.Join(",", CatalogRules.Sort(rows, mode, 1, seen).Select(x => x.Id));
        // A–Z uses Polish rules: Czas, Ćma, Lato, Łódź.
        Assert.Equal("3,2,4,1", Order("Tytuł A–Z"));
        Assert.Equal("1,4,2,3", Order("Tytuł Z–A"));
        // Sorts by Added descending, so 9, 7, 5, 3 gives ids 2, 3, 1, 4.
        Assert.Equal("2,3,1,4", Order("Ostatnio dodane"));
        // Sorts by year descending with a full date counted by its year; the empty year comes
        // last.
        Assert.Equal("2,1,4,3", Order("Najnowszy rok"));
        // Most recently seen comes first; here the seen value is the id, so 4 leads.
        Assert.Equal("4,3,2,1", Order("Ostatnio oglądane", x => int.Parse(x.Id)));
        // Provider order keeps the input order.
        Assert.Equal("1,2,3,4", Order("Kolejność dostawcy"));
        // An unknown sort key falls back to Losowo for films, to provider order for Live, and to
        // the key default.
        Assert.Equal("Losowo", CatalogRules.SortLabel("bogus", Section.Movies));
        Assert.Equal("Kolejność dostawcy", CatalogRules.SortLabel("bogus", Section.Live));
        Assert.Equal("default", CatalogRules.SortKey("bogus"));
    }

    [Fact]
    public void ShuffleIsStablePerSeedKeepsCategoriesTogetherAndLeavesLiveAlone()
    {
        var rows = Enumerable.Range(0, 20).Select(i => Movie("m" + i, "T" + i, i % 2 == 0 ? "Comedy" : "Drama")).ToArray();
        // With the same seed the order is the same; with another seed it differs; no row is lost
        // or added.
        var once = CatalogRules.Sort(rows, "Losowo", 7);
        Assert.Equal(once, CatalogRules.Sort(rows, "Losowo", 7));
        Assert.NotEqual(once, CatalogRules.Sort(rows, "Losowo", 8));
        Assert.Equal(rows.OrderBy(x => x.Id), once.OrderBy(x => x.Id));
        // Comedy maps to Komedia, and with seed 7 the ten Komedia rows form the first block.
        Assert.All(once.Take(10), x => Assert.Equal("Komedia", x.Category));
        var live = Enumerable.Range(0, 5).Select(i => new Entry("c" + i, "K" + i, Section.Live, "TV")).ToArray();
        // Live rows are never shuffled.
        Assert.Equal(live, CatalogRules.Sort(live, "Losowo", 7));
    }

    [Fact]
    public void VersionsOfOneFilmGroupUnderTheSmallestKey()
    {
        var index = new VariantIndex([
            Movie("2", "Film", year: "2019", raw: "Film 4K", added: 9) with { Poster = "p2" },
            Movie("1", "Film", year: "2019", raw: "Film HD", added: 3),
            Movie("3", "Dom", raw: "Dom"), Movie("4", "Dom", raw: "Dom"),
            Movie("1", "Film", year: "2019")]);
        // Film 1 and Film 2 group and the repeated id 1 is dropped. Options for 3 shows the two
        // Dom rows stay apart, giving three entries.
        Assert.Equal(3, index.Entries.Count);
        var film = index.Entries[0];
        // The group takes the smallest key, Movies:1, the largest Added, 9, and the only poster,
        // from version 2.
        Assert.Equal(("Movies:1", 9L, "p2"), (film.Key, film.Added, film.Poster));
        Assert.Equal(2, index.Options(Movie("2", "x")).Count);
        Assert.Equal("Movies:1", index.CanonicalKey("Movies:2"));
        // A key outside any group maps to itself.
        Assert.Equal("Movies:9", index.CanonicalKey("Movies:9"));
        Assert.Single(index.Options(Movie("3", "Dom")));
    }

    [Fact]
    public void ChannelVariantsMergeByMarkerAndSplitByGuideId()
    {
        var index = new VariantIndex([
            new Entry("1", "TVN HD", Section.Live, "PL HD", Number: 1),
            new Entry("2", "TVN FHD", Section.Live, "PL HD", Number: 2),
            new Entry("3", "Polsat", Section.Live, "PL", Number: 3, EpgId: "polsat.pl"),
            new Entry("4", "Polsat", Section.Live, "PL", Number: 4, EpgId: "polsat2.pl")], channels: true);
        // TVN HD and TVN FHD merge into TVN, and PL HD becomes PL. The Polsat rows stay apart
        // because their EpgIds differ. Numbers are reassigned 1 to 3.
        Assert.Equal(new[] { "TVN|PL|1", "Polsat|PL|2", "Polsat|PL|3" }, index.Entries.Select(x => $"{x.Title}|{x.Group}|{x.Number}"));
        // The merged channel keeps the smaller key, Live:1.
        Assert.Equal("Live:1", index.CanonicalKey("Live:2"));
    }

    [Fact]
    public void VersionLabelsNameQualityAndEdition()
    {
        Assert.Equal("Full HD · Lektor PL", VariantIndex.VersionLabel(Movie("1", "Film", raw: "Film FHD LEKTOR PL")));
        Assert.Equal("4K · RAW", VariantIndex.VersionLabel(Movie("1", "Film", raw: "Film RAW", quality: "4K")));
        // With no marker in the raw title, quality reads Zwykła, and the language lists give the
        // subtitle and audio parts.
        Assert.Equal("Zwykła · Napisy PL · Dźwięk EN", VariantIndex.VersionLabel(Movie("1", "Film") with { SubtitleLanguages = ["pl"], AudioLanguages = ["en"] }));
    }

    [Theory]
    [InlineData("Film NAPISY PL", null, null, null, true, false)]
    [InlineData("Film NAPISY", null, null, null, false, false)]
    [InlineData("Film [PL SUB]", "en", null, null, false, false)]
    [InlineData("Film NAPISY", "pl-PL", null, null, true, false)]
    [InlineData("Film NAPISY", null, "pl", null, true, true)]
    [InlineData("Film NAPISY", null, null, false, true, true)]
    [InlineData("Film LEKTOR PL", null, null, null, true, true)]
    public void SubtitleOnlyEditionsFollowThePreference(string raw, string? subtitles, string? audio, bool? only, bool polish, bool hide)
    {
        var entry = Movie("1", "Film", raw: raw) with
        {
            SubtitleLanguages = subtitles is null ? null : [subtitles], AudioLanguages = audio is null ? null : [audio], SubtitlesOnly = only
        };
        // The first call counts Polish subtitles or audio: for example NAPISY PL passes, while
        // bare NAPISY or English-only subtitles do not. With hide, a version passes only when
        // Polish audio is known, LEKTOR PL appears, or SubtitlesOnly is false.
        Assert.Equal((polish, hide), (EditionRules.Allowed(entry), EditionRules.Allowed(entry, "hide")));
    }
}
