using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FrogServer;
using Microsoft.AspNetCore.Builder;
using MineLin.Core;
using MineLin.Desktop;
using Xunit;

namespace MineLin.Tests;

/// <summary>Playback jobs: the main window playing from the stand-in (LibVLC needs an X display: the tests run under
/// xvfb-run), the sleep timer, and the diagnostic modes run as processes against the stand-in on a free port.</summary>
public sealed class PlaybackTests
{
    sealed class Session : StandInSession
    {
        public string Playing => Model.PlayingEntry?.Title ?? "";
        // Keys are given to the main window itself: the picture that takes the focus lives in the video's overlay window.
        public void Key(Key key, RawInputModifiers modifiers = RawInputModifiers.None) { Window.Focus(); Window.KeyPress(key, modifiers, PhysicalKey.None, null); }
        public async Task<Entry> Find(Section section, string title)
        {
            await Model.Navigate(section, "catalog");
            return section == Section.Live ? Model.Channels.First(x => x.Title == title) : Model.Items.First(x => x.Title == title);
        }
    }

    static Task<Session> SignIn() => StandInSession.SignIn<Session>(true);

    static Task Until(Func<bool> done, int seconds = 10) => StandInSession.Until(done, seconds);

    [AvaloniaFact]
    public async Task LiveChannelFollowsChannelKeysAndGoesBackToTheLastOne()
    {
        await using var s = await SignIn();
        var channels = s.Model.Channels;
        await s.Model.Play(await s.Find(Section.Live, channels[0].Title));
        await Until(() => s.Model.Playback!.IsPlaying);
        s.Key(Key.PageUp);
        await Until(() => s.Playing == channels[1].Title && s.Model.HasLastChannel);
        s.Key(Key.Back);
        await Until(() => s.Playing == channels[0].Title && s.Model.Playback!.IsPlaying);
        s.Key(Key.PageDown);
        await Until(() => s.Playing == channels[^1].Title);
        // A malformed address fails its Play; the media left behind still reports.
        await Assert.ThrowsAsync<UriFormatException>(() => s.Model.Play(channels[0] with { Url = "bez adresu" }));
        Assert.Contains("Przeplot", s.Model.Playback!.QualityReport());
    }

    [AvaloniaFact]
    public async Task FilmResumesWhereItStoppedAndAFullPlayCounts()
    {
        await using var s = await SignIn();
        var film = await s.Find(Section.Movies, "Noc w Krakowie");
        await s.Model.Play(film);
        await Until(() => s.Model.Playback!.Position >= 6000);
        await s.Model.Stop();
        // Played from the start, 5 s would take longer than the 3 s allowed: only the resume gets there.
        await s.Model.Play(film);
        await Until(() => s.Model.Playback!.Position >= 5500, 3);
        // A play from the start to the end is one watch; the film's end returns to its card.
        await s.Model.Play(film, fromStart: true);
        await Until(() => s.Model.DetailWatchCount == "Obejrzano: 1 razy", 15);
    }

    [AvaloniaFact]
    public async Task EpisodeKeysMoveThroughTheSeriesAndTheEndCardPlaysTheNext()
    {
        await using var s = await SignIn();
        await s.Model.Open(await s.Find(Section.Series, "Miasto nocą"));
        await s.Model.PlayDetail();
        await Until(() => s.Playing.EndsWith("S01E01") && s.Model.Playback!.IsPlaying);
        s.Key(Key.N, RawInputModifiers.Shift);
        await Until(() => s.Playing.EndsWith("S01E02"));
        s.Key(Key.P, RawInputModifiers.Shift);
        await Until(() => s.Playing.EndsWith("S01E01") && s.Model.Playback!.IsPlaying);
        // In the credits the end card offers the following episode; its Oglądaj plays it.
        s.Model.Playback!.Seek(7300);
        await Until(() => s.Model.NextEpisodeVisible);
        Assert.EndsWith("S01E02", s.Model.NextEpisodeTitle);
        await s.Model.PlayFollowingEpisode();
        await Until(() => s.Playing.EndsWith("S01E02"));
    }

    [AvaloniaFact]
    public async Task VersionMenuSwitchesThePlayingVersion()
    {
        await using var s = await SignIn();
        await s.Model.Play(await s.Find(Section.Movies, "Wielka ucieczka"));
        await Until(() => s.Model.Playback!.IsPlaying);
        // The ⋯ menu is filled as it opens; its presenter must show what was filled.
        var button = s.Window.FindControl<Button>("SettingsButton")!;
        var menu = (MenuFlyout)button.Flyout!;
        menu.ShowAt(button);
        var group = menu.Items.OfType<MenuItem>().First(x => x.Header is string h && h.StartsWith("Wersja"));
        Assert.IsType<MenuFlyoutPresenter>(group.Parent);
        var before = s.Model.PlayingEntry!.Key;
        var other = group.Items.OfType<MenuItem>().Single(x => x.IsChecked != true);
        other.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.Hide();
        await Until(() => s.Model.PlayingEntry?.Key != before && s.Model.Playback!.IsPlaying);
    }

    [AvaloniaFact]
    public async Task ClosingWhileWatchingFollowsTheBackgroundPlaybackSetting()
    {
        await using var s = await SignIn();
        await s.Model.Play(await s.Find(Section.Live, s.Model.Channels[0].Title));
        await Until(() => s.Model.Playback!.IsPlaying);
        s.Model.Preferences.Put("backgroundPlayback", "pip");
        s.Window.Close();
        await Until(() => s.Window.Topmost && s.Window.Width == 520);
        s.Model.Preferences.Put("backgroundPlayback", "audio");
        s.Window.Close();
        await Until(() => !s.Window.IsVisible && s.Model.Playback!.BackgroundAudio);
        Assert.True(s.Model.Playback!.IsPlaying);
        var closed = false;
        s.Window.Closed += (_, _) => closed = true;
        s.Model.Preferences.Put("backgroundPlayback", "stop");
        s.Window.Close();
        await Until(() => closed);
    }

    [AvaloniaFact]
    public async Task TracksMenuListsOnlyTheFilmsOwnTracks()
    {
        await using var s = await SignIn();
        await s.Model.Play(await s.Find(Section.Movies, "Wielka ucieczka"));
        await Until(() => s.Model.Playback!.SubtitleTracks.Any(x => x.Id != -1));
        var button = s.Window.FindControl<Button>("TracksButton")!;
        var menu = (MenuFlyout)button.Flyout!;
        menu.ShowAt(button);
        // LibVLC's "off" entries are not tracks, and a single audio track leaves nothing to choose.
        Assert.Equal(["Napisy · wyłączone", "Napisy", "Dostosuj opóźnienie…"], menu.Items.OfType<MenuItem>().Select(x => x.Header as string));
        menu.Hide();
    }

    [AvaloniaFact]
    public async Task SidePanelPlaysAChannelShowsItsGuideAndListsTheEpisodes()
    {
        await using var s = await SignIn();
        await s.Model.Play(await s.Find(Section.Live, "Info 24"));
        await Until(() => s.Model.Playback!.IsPlaying);
        s.Key(Key.Enter);
        var channels = s.Window.FindControl<ListBox>("PanelChannelList")!;
        await Until(() => channels.IsEffectivelyVisible && channels.SelectedItem is ChannelRow { Title: "Info 24" });
        channels.SelectedIndex = 2;
        channels.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Until(() => s.Playing == "Sport Extra");
        s.Key(Key.G);
        await Until(() => s.Window.FindControl<Control>("GuidePage")!.IsEffectivelyVisible && s.Model.PanelGuideTitle == "3 · Sport Extra" && s.Model.PanelGuide.Count > 0);

        await s.Model.Open(await s.Find(Section.Series, "Miasto nocą"));
        await s.Model.PlayDetail();
        await Until(() => s.Playing.EndsWith("S01E01"));
        s.Key(Key.Enter);
        var episodes = s.Window.FindControl<ListBox>("PanelEpisodeList")!;
        await Until(() => episodes.IsEffectivelyVisible && episodes.SelectedItem is EpisodeRow { Label: "S1:E1" });
        episodes.SelectedIndex = 3;
        episodes.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Until(() => s.Playing.EndsWith("S02E01"));
    }

    // The diagnostic modes run as the program does: the built MineLin.dll, pointed at an in-process stand-in
    // (--diagnose-window opens the window on the test run's X display), on a session bus of its own as start.sh gives
    // it. A monitor on that bus shows that no window registers a menu with a desktop's global menu service.
    [Theory]
    [InlineData("--diagnose-engine", "\"initialized\":true")]
    [InlineData("--diagnose-source", "\"authenticated\":true")]
    [InlineData("--diagnose-window", "\"nativeWindowAttached\":true")]
    public async Task DiagnosticModeExitsCleanAgainstTheStandIn(string mode, string reached)
    {
        var folder = Directory.CreateTempSubdirectory("minelin-diagnose-").FullName;
        await using var server = await StandIn.Start(Path.Combine(AppContext.BaseDirectory, "data.json"), 0, Path.Combine(folder, "state.json"));
        var bus = Path.Combine(folder, "bus.conf");
        File.WriteAllText(bus, """<busconfig><type>session</type><listen>unix:tmpdir=/tmp</listen><policy context="default"><allow send_destination="*" eavesdrop="true"/><allow eavesdrop="true"/><allow own="*"/></policy></busconfig>""");
        var start = new ProcessStartInfo("dbus-run-session") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "--config-file=" + bus, "--", "sh", "-c",
            """dbus-monitor interface=com.canonical.AppMenu.Registrar & sleep 1; dotnet "$0" "$1"; code=$?; kill $!; exit $code""",
            Path.Combine(AppContext.BaseDirectory, "MineLin.dll"), mode })
            start.ArgumentList.Add(argument);
        start.Environment["MINELIN_SOURCE"] = server.Urls.First();
        start.Environment["HOME"] = folder;
        using var process = Process.Start(start)!;
        _ = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync("{\"username\":\"demo\",\"password\":\"haslo-demo-12345\"}");
        process.StandardInput.Close();
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, output);
        Assert.Contains(reached, output);
        Assert.DoesNotContain("\"failed\"", output);
        Assert.DoesNotContain("com.canonical.AppMenu.Registrar", output);
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}
