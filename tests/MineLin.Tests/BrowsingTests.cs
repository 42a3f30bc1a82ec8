/*
 * Exercises browsing through MainModel and the Avalonia windows in headless mode: home shelves and
 * hero, sorting and filtering, film and series details, watch lists, channel order, the programme
 * guide, settings and poster caching. Each test signs in through StandInSession.SignIn, which
 * returns a session holding a model connected to a StandIn server; await using disposes it. Until
 * polls a condition for work the model finishes later, such as a typed query or a guide scan.
 * Session adds Find, which looks up an entry by its title in the list a section uses.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FrogServer;
using Microsoft.AspNetCore.Builder;
using MineLin.Core;
using MineLin.Desktop;
using Xunit;

namespace MineLin.Tests;

/// <summary>Browsing jobs through MainModel and the windows, signed in to the stand-in (stubs/FrogServer) on a free port.</summary>
public sealed class BrowsingTests
{
    sealed class Session : StandInSession
    {
        /// <summary>
        /// For Live, Find searches only Channels. For other sections it searches Items and then
        /// every home shelf, so a title can be found before its page is opened. First throws when
        /// no title matches.
        /// </summary>
        public Entry Find(Section section, string title) => section == Section.Live
            ? Model.Channels.First(x => x.Title == title) : Model.Items.Concat(Model.HomeShelves.SelectMany(s => s.Entries)).First(x => x.Title == title);
    }

    /// <summary>
    /// The optional action edits preferences before sign-in, which is how a test picks a start page
    /// or a stored sort.
    /// </summary>
    static Task<Session> SignIn(Action<AppPreferences>? before = null) => StandInSession.SignIn<Session>(false, before);

    static Task Until(Func<bool> done) => StandInSession.Until(done, 5);

    [AvaloniaFact]
    public async Task HomeGreetsANewUserWithAHeroAndShelves()
    {
        await using var s = await SignIn();
        var model = s.Model;
        // A new user with no history lands on home with two shelves.
        Assert.True(model.ShowHome);
        Assert.Equal(["Twoje seriale", "Propozycje dla Ciebie"], model.HomeShelves.Select(x => x.Label));
        // The hero falls back to the first shelf title as soon as the shelves are built.
        var raised = new List<string?>();
        // Property names are recorded to show that HeroTitle is announced, which bound views need
        // in order to update.
        model.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        await model.Navigate(Section.Movies, "home");
        Assert.Contains(nameof(MainModel.HeroTitle), raised);
        Assert.Equal((true, "Miasto nocą"), (model.ShowHomeHero, model.HeroTitle));
    }

    [AvaloniaFact]
    public async Task EachPageShowsAHeroOfItsOwnTitles()
    {
        await using var s = await SignIn();
        var model = s.Model;
        // Hovering a card makes it the hero; another page starts from its own titles.
        model.SetHero(s.Find(Section.Series, "Rodzina Nowaków"));
        Assert.Equal("Rodzina Nowaków", model.HeroTitle);
        await model.Navigate(Section.Movies);
        // On another page the hero is taken from that page's own items.
        Assert.Contains(model.ActiveHero!, model.Items);
        await model.Navigate(Section.Movies, "history");
        // History is empty for a new user, so its page has no hero.
        Assert.Null(model.ActiveHero);
    }

    [AvaloniaFact]
    public async Task CataloguesFilterSortAndShowEachVariantOnce()
    {
        await using var s = await SignIn();
        var model = s.Model;
        await model.Navigate(Section.Live);
        Assert.Equal(["Info 24", "Sport Plus HD", "Sport Extra", "Bajka TV", "Kanał Lokalny"], model.Items.Select(x => x.Title));
        // Live keeps the provider's order, starts in list layout and offers no random sort.
        Assert.Equal((true, false), (model.ShowLiveList, model.Sorts.Contains("Losowo")));
        model.SelectedSort = "Tytuł A–Z";
        model.SelectedGroup = "Sport";
        // The group filter and the A–Z sort combine: only the Sport group, ordered by title.
        Assert.Equal(["Sport Extra", "Sport Plus HD"], model.Items.Select(x => x.Title));
        model.SelectedGroup = "Wszystkie";
        // KANAL matches Kanał Lokalny, so the match ignores case and folds Polish letters. Until
        // waits because the filter is applied later.
        model.Query = "KANAL";
        await Until(() => model.Items.Count == 1);
        // The chosen sort is stored per section, under sort-LIVE, as its key az.
        Assert.Equal("az", model.Preferences.String("sort-LIVE"));
        model.Preferences.Put("channel-layout", "tiles");
        // Setting channel-layout to tiles turns the live list into cards.
        Assert.Equal((true, false), (model.IsCards, model.ShowLiveList));

        await model.Navigate(Section.Movies);
        // Films open in random order, which can be reshuffled.
        Assert.Equal(("Losowo", true, 5), (model.SelectedSort, model.CanReshuffle, model.Items.Count));
        var order = model.Items.Select(x => x.Key).ToArray();
        model.Reshuffle();
        // Reshuffle changes only the order; the same keys remain.
        Assert.Equal(order.Order(), model.Items.Select(x => x.Key).Order());
        // Wielka ucieczka has several versions but is listed once.
        Assert.Equal(1, model.Items.Count(x => x.Title == "Wielka ucieczka"));
        Assert.Equal((false, "5 pozycji"), (model.HasMore, model.Summary));
    }

    [AvaloniaFact]
    public async Task FilmDetailsVersionsFavouriteAndRelatedWithBack()
    {
        await using var s = await SignIn();
        var model = s.Model;
        await model.Navigate(Section.Movies);
        await model.Open(s.Find(Section.Movies, "Ostatni rejs: Część 1"));
        Assert.Equal(("Załoga starego statku wyrusza w swój ostatni rejs.", false), (model.DetailPlot, model.HasVersions));
        Assert.Equal("Ostatni rejs: Część 2", Assert.Single(model.RelatedParts).Title);
        Assert.Contains("/movie/demo/", model.DetailExternalUrl);
        model.ToggleFavorite();
        // ToggleFavorite marks the film, shown by a leading heart on the label.
        Assert.StartsWith("♥", model.FavoriteLabel);
        await model.OpenRelated(model.RelatedParts[0]);
        Assert.Equal("Ostatni rejs: Część 2", model.DetailTitle);
        model.Back();
        // Back to part 1 completes later, hence Until. The second Back leaves details for the
        // catalogue.
        await Until(() => model.DetailTitle == "Ostatni rejs: Część 1" && !model.Busy);
        model.Back();
        Assert.True(model.ShowCatalog);

        await model.Open(s.Find(Section.Movies, "Wielka ucieczka"));
        Assert.True(model.HasVersions);
        // ChooseVersion is the callback the model awaits to pick among versions. Here it answers
        // with the NAPISY one.
        model.ChooseVersion = options => Task.FromResult<Entry?>(options.First(x => x.RawTitle.Contains("NAPISY")));
        await model.ChangeDetailVersion();
        Assert.Contains("Napisy PL", model.DetailEdition);
        await model.Navigate(Section.Movies, "favorites");
        // Only part 1 was favourited, so the favorites page holds it alone.
        Assert.Equal("Ostatni rejs: Część 1", Assert.Single(model.Items).Title);
    }

    [AvaloniaFact]
    public async Task SeriesDetailsListSeasonsAndEpisodes()
    {
        await using var s = await SignIn();
        var model = s.Model;
        await model.Open(s.Find(Section.Series, "Miasto nocą"));
        Assert.True(model.IsSeriesDetail && model.HasEpisodes && model.CanPlayDetail);
        // The series has two seasons and three episodes in all.
        Assert.Equal([1, 2], model.Seasons);
        Assert.Equal(3, model.Episodes.Count);
        // With nothing watched the series starts at its first episode.
        Assert.EndsWith("S1:E1", model.DetailPlayLabel);
        model.SelectedSeason = 2;
        // Choosing season 2 refills Episodes with that season's two episodes only.
        Assert.Equal([2, 2], model.Episodes.Select(x => x.Season));
    }

    [AvaloniaFact]
    public async Task ListsAreCreatedRenamedSelectedAndDeleted()
    {
        await using var s = await SignIn();
        var model = s.Model;
        await model.Navigate(Section.Movies);
        var film = s.Find(Section.Movies, "Noc w Krakowie");
        // The false argument makes a list of titles rather than channels, and the film is added as
        // it is created.
        var list = model.CreateWatchList("Na weekend", false, film);
        // The name is trimmed, so the list shows Sobota.
        model.RenameWatchList(list, " Sobota ");
        await model.SelectWatchList(list, false);
        Assert.Equal(("Sobota", "Noc w Krakowie"), (model.Title, Assert.Single(model.Items).Title));
        // Changing membership for a film already on the list removes it, which empties the page.
        model.ChangeListMembership(list, film);
        Assert.Empty(model.Items);
        model.DeleteWatchList(list);
        // Deleting the shown list returns to the Moja lista page, and no lists remain.
        Assert.Equal(("Moja lista", 0), (model.Title, model.WatchLists.Count));
        // A blank name is refused with a SourceException.
        Assert.Throws<SourceException>(() => model.CreateWatchList(" ", false));
    }

    [AvaloniaFact]
    public async Task ChannelListsRestrictTheLineupAndTheOrderWindowMovesChannels()
    {
        await using var s = await SignIn();
        var model = s.Model;
        await model.Navigate(Section.Live);
        var list = model.CreateWatchList("Sport", true, s.Find(Section.Live, "Sport Extra"));
        await model.SelectWatchList(list, true);
        // Inside a channel list, channels are numbered from 1 by their place in the list.
        Assert.Equal(("Sport", "Sport Extra", 1), (model.ActiveChannelListLabel, Assert.Single(model.Items).Title, model.Channels[0].Number));
        // Passing null clears the channel list, and all five channels return.
        await model.SelectWatchList(null, true);
        Assert.Equal(5, model.Channels.Count);

        // The order window moves a channel; the channels' sort turns to the provider's order, the films' keeps its own.
        model.SelectedSort = "Tytuł A–Z";
        // The sort is changed on Live, and then the page moves to Movies. That way the final check
        // can show each section keeps its own sort.
        await model.Navigate(Section.Movies);
        var window = new ChannelManagerWindow(model);
        window.Show();
        var channels = window.GetVisualDescendants().OfType<ListBox>().First();
        channels.SelectedItem = model.Channels.First(x => x.Title == "Bajka TV");
        window.GetVisualDescendants().OfType<Button>().First(x => x.Content as string == "Wyżej").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Wyżej moves Bajka TV from fourth to third, and its number follows its new position.
        Assert.Equal(("Bajka TV", 3), (model.Channels[2].Title, model.Channels[2].Number));
        // Moving a channel resets sort-LIVE to default, while the Movies page still shows Losowo.
        Assert.Equal(("default", "Losowo"), (model.Preferences.String("sort-LIVE"), model.SelectedSort));
        model.ResetChannelOrder();
        // Resetting restores the provider's order, with Info 24 first.
        Assert.Equal("Info 24", model.Channels[0].Title);
        window.Close();
    }

    [AvaloniaFact]
    public async Task GlobalSearchFindsTitlesAndTheGuidesProgrammes()
    {
        await using var s = await SignIn();
        var model = s.Model;
        await model.Navigate(Section.Movies, "search");
        model.Query = "siatkowka";
        // Programme titles from the guide are searched as well. Until waits for the scan of all
        // channels to finish.
        await Until(() => model.HasProgrammeMatches && !model.GuideBusy);
        Assert.Equal("Sport Extra", model.ProgrammeMatches[0].Channel.Title);
        // GuideProgress reports how many channels were checked, five here.
        Assert.StartsWith("Sprawdzono 5 kanałów", model.GuideProgress);
        model.Query = "miasto";
        await Until(() => model.Items.Count == 1);
        // A query that matches a title but no programme clears the programme matches.
        Assert.Equal(("Miasto nocą", false), (model.Items[0].Title, model.HasProgrammeMatches));
    }

    [AvaloniaFact]
    public async Task GuideWindowShowsAChannelsDayAndSearchesProgrammes()
    {
        await using var s = await SignIn();
        var window = new GuideWindow(s.Model);
        window.Show();
        // Opening the window starts a guide scan, and the test waits until its progress reports
        // completion.
        await Until(() => !s.Model.GuideBusy && s.Model.GuideProgress.StartsWith("Sprawdzono"));
        var lists = window.GetVisualDescendants().OfType<ListBox>().ToArray();
        lists[0].SelectedItem = s.Model.Channels.First(x => x.Title == "Info 24");
        // Picking a channel in the first list fills the second with that channel's programmes.
        await Until(() => lists[1].ItemCount > 0);
        Assert.IsAssignableFrom<IEnumerable<Programme>>(lists[1].ItemsSource);
        window.GetVisualDescendants().OfType<TextBox>().First().Text = "pogoda";
        // Text in the search box swaps the second list's source to ProgrammeMatch results.
        await Until(() => lists[1].ItemsSource is BatchCollection<ProgrammeMatch> { Count: > 0 });
        window.Close();
        // Closing the window leaves no guide work running.
        Assert.False(s.Model.GuideBusy);
    }

    [AvaloniaFact]
    public async Task RefreshingTheGuideAsksTheSourceForEachChannelAgain()
    {
        await using var s = await SignIn();
        await s.Model.ScanGuide();
        // Each channel's answer is cached on disk; a refresh writes every one anew.
        var cached = Directory.GetFiles(Path.Combine(s.Folder, "cache"), "*-guide-*").ToDictionary(x => x, File.GetLastWriteTimeUtc);
        Assert.NotEmpty(cached);
        var window = new GuideWindow(s.Model);
        window.Show();
        window.GetVisualDescendants().OfType<Button>().First(x => x.Content as string == "Odśwież ramówkę").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Every guide file must be rewritten, not only some of them.
        await Until(() => cached.All(x => File.GetLastWriteTimeUtc(x.Key) > x.Value));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SettingsWindowAppliesEachChoiceToTheView()
    {
        await using var s = await SignIn();
        var main = new MainWindow(s.Model);
        main.Show();
        var settings = new SettingsWindow(s.Model);
        settings.Show();
        var theme = settings.GetVisualDescendants().OfType<ComboBox>().First();
        theme.SelectedItem = theme.Items.OfType<PreferenceChoice>().First(x => x.Value == "light");
        // Choosing a theme in the window writes the preference, and the application theme follows
        // at once.
        Assert.Equal("light", s.Model.Preferences.String("theme"));
        Assert.Equal(Avalonia.Styling.ThemeVariant.Light, Avalonia.Application.Current!.ActualThemeVariant);
        s.Model.Preferences.Put("font", "1.3");
        // Font scale 1.3 multiplies the base of 14, giving 18.2, checked to three decimals.
        Assert.Equal(14 * 1.3, main.FontSize, 3);
        s.Model.CatalogWidth(1000);
        s.Model.Preferences.Put("tv-movie-columns", "5");
        // CardWidth is derived from the width reported to CatalogWidth and the column preference.
        // At 1000 and five columns it is 184.
        Assert.Equal(184, s.Model.CardWidth);
        // Application.Current is shared by the whole process, so the theme is set back to dark
        // before the windows close.
        s.Model.Preferences.Put("theme", "dark");
        settings.Close(); main.Close();
    }

    [AvaloniaFact]
    public async Task StartPageAndSortsComeFromTheSettings()
    {
        await using var s = await SignIn(p => { p.Put("start", "series"); p.Put("sort-SERIES", "za"); });
        // Settings written before sign-in choose the start page and its sort.
        Assert.Equal(("Seriale", "Tytuł Z–A"), (s.Model.Title, s.Model.SelectedSort));
        // Z–A puts Rodzina Nowaków before Miasto nocą.
        Assert.Equal(["Rodzina Nowaków", "Miasto nocą"], s.Model.Items.Select(x => x.Title));
    }

    /// <summary>The poster cache folder is one for the process (each MainModel sets it), so this test runs alone.</summary>
    [CollectionDefinition(nameof(Posters), DisableParallelization = true), Collection(nameof(Posters))]
    public sealed class Posters
    {
        [AvaloniaFact]
        public async Task PostersComeFromTheSourceAreCachedOnDiskAndLeaveAPlaceholderWhereNoneIs()
        {
            await using var s = await SignIn();
            var cache = Path.Combine(s.Folder, "posters");
            // ConfigureCache points the process-wide poster cache at this test's folder.
            Poster.ConfigureCache(cache);
            Poster found = new() { Url = s.Find(Section.Series, "Miasto nocą").Poster, Width = 60, Height = 90 },
                missing = new() { Url = s.Server.Urls.First() + "/posters/brak.png", Width = 60, Height = 90 };
            var window = new Window { Content = new StackPanel { Children = { found, missing } } };
            window.Show();
            await Until(() => found.Children.OfType<Image>().Last().Source is not null);
            // Only the poster that exists is written to disk, as exactly one png.
            await Until(() => Directory.GetFiles(cache, "*.png").Length == 1);
            // A missing poster leaves the picture empty and keeps the placeholder.
            Assert.Null(missing.Children.OfType<Image>().Last().Source);
            Assert.NotNull(missing.Children.OfType<Image>().First().Source);
            Poster.ClearCache();
            // ClearCache deletes the png files from the folder.
            Assert.Empty(Directory.GetFiles(cache, "*.png"));
            window.Close();
        }
    }
}
