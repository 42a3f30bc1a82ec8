/*
 * Drives MainModel and RemindersWindow under Avalonia's headless platform against a FrogServer
 * instance that each test starts on port 0 with its own state file. Every model in a test shares
 * the temporary folder and one in-memory secret store, so a model built later finds the reminders,
 * downloads and preferences an earlier one saved. Reminder tests cover creating reminders from the
 * window, firing a due reminder, persistence, time-zone shifts and error messages. Download tests
 * cover downloading, offline playback, export and removal, and refusals on a metered network or
 * after an offline sign-in.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FrogServer;
using Microsoft.AspNetCore.Builder;
using MineLin.Core;
using MineLin.Desktop;
using Xunit;

namespace MineLin.Tests;

/// <summary>Reminders and downloads through MainModel and its windows, against the stand-in (stubs/FrogServer).</summary>
public sealed class ReminderDownloadTests : IAsyncLifetime
{
    static readonly Account Demo = new("demo", "haslo-demo-12345");
    readonly string folder = Directory.CreateTempSubdirectory("minelin-remind-download-").FullName;
    readonly MemorySecrets secrets = new();
    readonly string film = Path.Combine(AppContext.BaseDirectory, "media", "film.mp4");
    WebApplication server = null!;
    FrogClient source = null!;

    public async Task InitializeAsync()
    {
        // The stand-in's state file gets a second active account, for a reminder made on another saved account.
        var data = Path.Combine(AppContext.BaseDirectory, "data.json");
        var accounts = JsonNode.Parse(File.ReadAllText(data))!["accounts"]!.AsArray();
        accounts.Add(new JsonObject { ["username"] = "drugi", ["password"] = "haslo-drugi-12345", ["status"] = "Active", ["max_connections"] = "1" });
        // The accounts node still belongs to the parsed document, and a System.Text.Json node
        // cannot have two parents, so a deep copy is attached to the new object.
        File.WriteAllText(Path.Combine(folder, "state.json"), new JsonObject { ["accounts"] = accounts.DeepClone() }.ToJsonString());
        // The server reads data.json for its catalogue and the written file for its account state.
        server = await StandIn.Start(data, 0, Path.Combine(folder, "state.json"));
        source = new FrogClient(server: Address);
    }

    public async Task DisposeAsync() { source.Dispose(); await server.DisposeAsync(); Directory.Delete(folder, true); }

    /// <summary>
    /// The trailing slash makes relative paths resolve beneath the server root instead of replacing
    /// its last segment.
    /// </summary>
    Uri Address => new(server.Urls.First() + "/");

    async Task<MainModel> SignedIn(string user = "demo", string password = "haslo-demo-12345", MainModel? model = null)
    {
        model ??= new MainModel(new FrogClient(server: Address), folder, secrets);
        // A "free" network keeps the metered-network refusals out of the way; later tests switch
        // to "metered" to provoke them.
        model.Preferences.Put("networkType", "free");
        (model.Username, model.Password) = (user, password);
        await model.Login();
        // The model's Error text becomes the failure message if sign-in did not succeed.
        Assert.True(model.LoggedIn, model.Error);
        return model;
    }

    /// <summary>
    /// The broadcast starts the given number of minutes from now and lasts ten minutes.
    /// </summary>
    static Programme Soon(double minutes) => new("Dobranocka", "", DateTimeOffset.Now.AddMinutes(minutes), DateTimeOffset.Now.AddMinutes(minutes + 10));

    static void Click(Window window, string label)
    {
        // Pending dispatcher jobs run first so that the window's controls exist before the search.
        Dispatcher.UIThread.RunJobs();
        window.GetVisualDescendants().OfType<Button>().First(x => x.Content as string == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    static async Task<SavedDownload> Until(MainModel model, string key, DownloadState state)
    {
        // The loop polls up to 300 times at 30 ms, about nine seconds, and stops early once the
        // row reaches the wanted state.
        for (var i = 0; i < 300 && model.Downloads!.Rows.FirstOrDefault(x => x.Entry.Key == key)?.State != state; i++) await Task.Delay(30);
        return Assert.Single(model.Downloads!.Rows, x => x.Entry.Key == key && x.State == state);
    }

    [AvaloniaFact]
    public async Task RemindersWindowAddsOneOffAndDailyRemindersAndRemovesThem()
    {
        using var model = await SignedIn();
        model.Preferences.Put("lead", "10");
        // The side panel's bell and the guide window's "Przypomnij" open this window for a broadcast.
        var window = new RemindersWindow(model, model.Channels.First(x => x.Title == "Bajka TV"), Soon(30));
        window.Show();
        Click(window, "Przypomnij raz");
        Click(window, "Przypomnij codziennie o tej porze");
        // Order puts false before true, so one one-off and one daily reminder are expected.
        Assert.Equal(new[] { false, true }, model.Reminders.Rows.Select(x => x.Daily).Order());
        Assert.All(model.Reminders.Rows, x => Assert.Equal((x.Start.AddMinutes(-10), "Bajka TV"), (x.Trigger, x.Channel)));
        // Only the count is checked afterwards, so which row "Usuń" removes is left open.
        Click(window, "Usuń");
        Assert.Single(model.Reminders.Rows);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ADueReminderOpensItsChannelOnTheAccountItWasMadeOn()
    {
        using var model = await SignedIn();
        var channel = model.Channels.First(x => x.Title == "Bajka TV");
        // A lead reaching into the past fires a second from now.
        model.AddReminder(channel, Soon(1), false);
        await model.Logout();
        // The same model signs in as the second account, so the reminder now belongs to an account
        // that is not signed in.
        await SignedIn("drugi", "haslo-drugi-12345", model);
        WatchReminder? due = null;
        model.ReminderDue += x => due = x;
        await Task.Delay(1100);
        // UpdateClock runs after the trigger has passed, which raises ReminderDue and removes the
        // one-off reminder from the list.
        model.UpdateClock();
        Assert.NotNull(due);
        Assert.Empty(model.Reminders.Rows);
        // Playing needs a display under LibVLC, so the channel is refused here by the metered-network policy: the
        // refusal shows the reminder signed the demo account back in and got as far as playing its channel.
        model.Preferences.Put("networkType", "metered");
        model.Preferences.Put("mobilePlaybackPolicy", "wifiOnly");
        // The refusal message proves that OpenReminder signed the demo account back in and reached
        // playback.
        await model.OpenReminder(due);
        Assert.Equal(("demo", true), (model.Username, model.LoggedIn));
        Assert.StartsWith("Oglądanie wymaga sieci bez limitu.", model.Error);
    }

    [AvaloniaFact]
    public async Task RemindersSurviveARestartAndFollowATimeZoneChange()
    {
        // The using block disposes the first model before a new model loads the same folder, which
        // simulates a restart.
        using (var model = await SignedIn()) model.AddReminder(model.Channels.First(x => x.Title == "Bajka TV"), Soon(30), true);
        using (var restarted = new MainModel(new FrogClient(server: Address), folder, secrets))
            Assert.True(Assert.Single(restarted.Reminders.Rows).Daily);
        // A daily reminder saved under another zone (22:00 at +05:00) moves to 22:00 of the zone now in use.
        var start = new DateTimeOffset(2030, 1, 1, 22, 0, 0, TimeSpan.FromHours(5));
        var directory = Path.Combine(folder, "zone");
        Directory.CreateDirectory(directory);
        // This reminder was saved at +05:00, and its trigger is five minutes before its start.
        File.WriteAllText(Path.Combine(directory, "reminders.json"), JsonSerializer.Serialize(new[] { new WatchReminder("1", "a", "Live:105", "Dobranocka", "Bajka TV", start, start.AddMinutes(-5), true, 5, 22, 0) }));
        var store = new ReminderStore(directory);
        var now = DateTimeOffset.Now;
        // TimeZoneChanged moves the start to 22:00 local time, keeps the five-minute lead, and
        // puts the next trigger within the coming day.
        store.TimeZoneChanged(now);
        var row = Assert.Single(store.Rows);
        Assert.Equal((22, 0, row.Start.AddMinutes(-5)), (row.Start.ToLocalTime().Hour, row.Start.ToLocalTime().Minute, row.Trigger));
        Assert.InRange(row.Trigger, now, now.AddDays(1));
    }

    [AvaloniaFact]
    public async Task ReminderErrors()
    {
        using var model = new MainModel(new FrogClient(server: Address), folder, secrets);
        var channel = new Entry("105", "Bajka TV", Section.Live, "Dla dzieci");
        // Adding a reminder is refused before anyone signs in.
        Assert.Equal("Najpierw zaloguj się.", Assert.Throws<SourceException>(() => model.AddReminder(channel, Soon(30), false)).Message);
        // The account identity "nieznane" matches no saved account, so opening the reminder asks
        // for that account's sign-in.
        var unknown = new WatchReminder("1", "nieznane", channel.Key, "Dobranocka", "Bajka TV", Soon(1).Start, Soon(0).Start, false, 5, 0, 0);
        await model.OpenReminder(unknown);
        Assert.Equal("Zaloguj się kontem, na którym utworzono to przypomnienie.", model.Error);
        await SignedIn(model: model);
        // The with expression keeps the reminder but points it at the demo account and at a
        // channel key missing from the catalogue.
        await model.OpenReminder(unknown with { AccountIdentity = Demo.Identity, EntryKey = "Live:999" });
        Assert.Equal("Kanału przypomnienia nie ma już w katalogu.", model.Error);
        // A failed write keeps the list as it is on disk.
        var directory = Path.Combine(folder, "broken");
        var store = new ReminderStore(directory);
        // A directory placed where reminders.json should be makes the store's write fail.
        Directory.CreateDirectory(Path.Combine(directory, "reminders.json"));
        Assert.Throws<SourceException>(() => store.Add("a", channel, Soon(30), 5, false, DateTimeOffset.Now));
        Assert.Empty(store.Rows);
    }

    [AvaloniaFact]
    public async Task DownloadsAFilmAndAnEpisodePlaysOfflineAndSavesACopy()
    {
        using var model = await SignedIn();
        // The catalogue is read through a separate client, so the model's own state is untouched.
        var movie = (await source.Catalog(Demo, Section.Movies)).First(x => x.Title == "Dom na wzgórzu");
        await model.EnqueueDownload(movie);
        var row = await Until(model, movie.Key, DownloadState.Completed);
        // An episode is found again from its series: a saved row keeps no address.
        var series = (await source.Catalog(Demo, Section.Series))[0];
        var episode = (await source.Series(Demo, series)).Episodes[0].Entry;
        // With an empty Url, the download has to find the episode again through its series.
        await model.EnqueueDownload(episode with { Url = "" });
        await Until(model, episode.Key, DownloadState.Completed);
        await model.PlayOffline(row.Id);
        Assert.StartsWith("file://", model.PlayingEntry?.Url);
        var copy = Path.Combine(folder, "kopia.mp4");
        await using (var output = File.Create(copy)) await model.Downloads!.Export(row.Id, output);
        // The exported copy must match media/film.mp4 in the test output folder byte for byte.
        Assert.Equal(File.ReadAllBytes(film), File.ReadAllBytes(copy));
        await model.Stop();
        await model.Downloads.Remove(row.Id);
        // Only the episode's download remains.
        Assert.Single(model.Downloads.Rows);
    }

    [AvaloniaFact]
    public async Task DownloadsAreRefusedOnAMeteredNetworkAndOffline()
    {
        var model = await SignedIn();
        var movie = (await source.Catalog(Demo, Section.Movies)).First(x => x.Title == "Dom na wzgórzu");
        // The local function returns the refusal message so that each state can be checked by its
        // opening text.
        async Task<string> Refusal() => (await Assert.ThrowsAsync<SourceException>(() => model.EnqueueDownload(movie))).Message;
        model.Preferences.Put("networkType", "metered");
        Assert.StartsWith("Pobieranie wymaga sieci bez limitu.", await Refusal());
        await model.Logout();
        model.Password = Demo.Password;
        await model.Login(offline: true);
        Assert.StartsWith("Po odzyskaniu połączenia zaloguj się ponownie", await Refusal());
        // Neither refused request created a download row.
        Assert.Empty(model.Downloads!.Rows);
        model.Dispose();
    }
}
