using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using FrogServer;
using MineLin.Core;
using MineLin.Desktop;
using Xunit;

namespace MineLin.Tests;

/// <summary>Playback jobs: the sleep timer, and the diagnostic modes run as processes against the stand-in on a free port.</summary>
public sealed class PlaybackTests
{
    [Fact]
    public void SleepTimerFiresOnceAndKeepsItsDeadlineAcrossChannels()
    {
        var timer = new PlaybackSleepTimer();
        var start = DateTimeOffset.UnixEpoch;
        timer.Configure(30, start, true);
        timer.Configure(30, start.AddMinutes(20), true);
        Assert.False(timer.TakeDue(start.AddMinutes(29)));
        Assert.True(timer.TakeDue(start.AddMinutes(30)));
        Assert.False(timer.TakeDue(start.AddMinutes(31)));
    }

    // The diagnostic modes run as the program does: the built MineLin.dll, pointed at an in-process stand-in.
    [Theory]
    [InlineData("--diagnose-engine")]
    [InlineData("--diagnose-source")]
    public async Task DiagnosticModeExitsCleanAgainstTheStandIn(string mode)
    {
        var folder = Directory.CreateTempSubdirectory("minelin-diagnose-").FullName;
        await using var server = await StandIn.Start(Path.Combine(AppContext.BaseDirectory, "data.json"), 0, Path.Combine(folder, "state.json"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MineLin.dll"));
        start.ArgumentList.Add(mode);
        start.Environment["MINELIN_SOURCE"] = server.Urls.First();
        start.Environment["HOME"] = folder;
        using var process = Process.Start(start)!;
        _ = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync("{\"username\":\"demo\",\"password\":\"haslo-demo-12345\"}");
        process.StandardInput.Close();
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, output);
        Assert.DoesNotContain("\"failed\"", output);
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [AvaloniaFact]
    public async Task ExperimentLivePlays()
    {
        var folder = Directory.CreateTempSubdirectory("minelin-play-").FullName;
        await using var server = await StandIn.Start(Path.Combine(AppContext.BaseDirectory, "data.json"), 0, Path.Combine(folder, "state.json"));
        var model = new MainModel(new FrogClient(server: new Uri(server.Urls.First() + "/")), folder, new MemorySecrets()) { Username = "demo", Password = "haslo-demo-12345", RememberAccount = false };
        await model.Login();
        Assert.True(model.LoggedIn, model.Error);
        var window = new MainWindow(model);
        window.Show();
        await model.Navigate(Section.Live, "catalog");
        await model.Play(model.Channels[0]);
        for (var i = 0; i < 200 && model.Playback?.IsPlaying != true; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        Assert.True(model.Playback!.IsPlaying, model.Error + model.Playback.Status);
        var tracks = window.FindControl<Avalonia.Controls.Button>("TracksButton")!;
        var flyout = (Avalonia.Controls.MenuFlyout)tracks.Flyout!;
        flyout.ShowAt(tracks);
        Dispatcher.UIThread.RunJobs();
        var pp = (Avalonia.Controls.Primitives.Popup)typeof(Avalonia.Controls.Primitives.PopupFlyoutBase).GetProperty("Popup", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.GetValue(flyout)!;
        var presenter = (ItemsControl)pp.Child!;
        Console.Error.WriteLine($"PROBE items={flyout.Items.Count} presenterItems={presenter.ItemCount} src={presenter.ItemsSource?.GetType()} same={ReferenceEquals(presenter.ItemsSource, flyout.Items)} open={flyout.IsOpen}");
        Console.Error.WriteLine($"PROBE view={presenter.Items.Count} containers={presenter.GetRealizedContainers().Count()} presenterParent={presenter.Parent?.GetType()}");
        flyout.Hide(); Dispatcher.UIThread.RunJobs(); flyout.ShowAt(tracks); Dispatcher.UIThread.RunJobs();
        Console.Error.WriteLine($"PROBE second view={presenter.Items.Count} count={presenter.ItemCount} containers={presenter.GetRealizedContainers().Count()}");
        flyout.Hide(); Dispatcher.UIThread.RunJobs();
        var settings = window.FindControl<Avalonia.Controls.Button>("SettingsButton")!;
        var f2 = (MenuFlyout)settings.Flyout!;
        var pp2 = (Avalonia.Controls.Primitives.Popup)typeof(Avalonia.Controls.Primitives.PopupFlyoutBase).GetProperty("Popup", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.GetValue(f2)!;
        Console.Error.WriteLine($"PROBE A child before={pp2.Child?.GetType()}");
        f2.Items.Clear(); f2.ShowAt(settings); Dispatcher.UIThread.RunJobs();
        Console.Error.WriteLine($"PROBE A items={f2.Items.Count} presenter={((ItemsControl)pp2.Child!).Items.Count}");
        f2.Hide(); Dispatcher.UIThread.RunJobs();
        var menu = window.FindControl<Avalonia.Controls.ContextMenu>("VideoMenu")!;
        var surface = window.FindControl<Avalonia.Controls.Control>("VideoSurface")!;
        Console.Error.WriteLine($"PROBE surfaceTop={TopLevel.GetTopLevel(surface)?.GetType()} ctx={surface.ContextMenu == menu}");
        var top = (Window)TopLevel.GetTopLevel(surface)!;
        Console.Error.WriteLine($"PROBE topsize={top.ClientSize} surface={surface.Bounds} hit={top.InputHitTest(new Avalonia.Point(600, 300))?.GetType().Name}");
        top.MouseDown(new Avalonia.Point(600, 300), Avalonia.Input.MouseButton.Right); top.MouseUp(new Avalonia.Point(600, 300), Avalonia.Input.MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        Console.Error.WriteLine($"PROBE menu items={menu.Items.Count} open={menu.IsOpen}");
        window.KeyPress(Key.PageUp, RawInputModifiers.None, PhysicalKey.PageUp, null);
        for (var i = 0; i < 200 && model.PlayingEntry?.Title != model.Channels[1].Title; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        Assert.Equal(model.Channels[1].Title, model.PlayingEntry?.Title);
        await model.Shutdown();
        window.Close();
    }
}
