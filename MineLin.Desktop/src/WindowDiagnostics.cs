/*
 * Drives the real window and model through one scripted session and gathers every result into a
 * single dictionary that is printed as JSON at the end. The steps are login, opening the catalog,
 * playing its first item, measuring memory and CPU, then compact mode, the overlay and side panel,
 * closing to background audio, and reopening. A failed check sets "failed" rather than stopping
 * the run, and an exception does the same. The finally block prints the results, logs out, waits
 * for poster downloads, shuts the model down, and deletes the data directory only when it matches
 * the verify pattern.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MineLin.Core;

namespace MineLin.Desktop;

/// <summary>
/// End-to-end check of the real window UI against the live
/// service: log in, open the first catalog channel, observe vitals and
/// window state.
/// </summary>
internal static class WindowDiagnostics
{
    /// <summary>
    /// The input must be a JSON object with "username" and "password" properties. If either is
    /// missing, GetProperty throws, and the run is recorded as failed.
    /// </summary>
    public static async Task Run(Window window, MainModel model, string input)
    {
        // This dictionary is the whole result record, and keys are added as each step runs.
        // "failed" is only ever set to true, so the key is absent when every check passes.
        var options = new Dictionary<string, object?>
        {
            ["mode"] = "native-window",
            ["platform"] = RuntimeInformation.OSDescription,
            ["mediaProxy"] = false
        };
        try
        {
            using var request = JsonDocument.Parse(input);
            model.Username = request.RootElement.GetProperty("username").GetString();
            model.Password = request.RootElement.GetProperty("password").GetString();
            model.RememberAccount = false;
            // Measure the app itself: keep every actual stream muted.
            model.PropertyChanged += (_, _) => model.Playback?.SetVolume(0);
            // The lambda's parameter is the list of versions on offer, not the result dictionary.
            // Any version prompt gets the first entry without user input, and an empty list throws
            // and counts as a failure.
            model.ChooseVersion = options => Task.FromResult(options[0]);

            // The Process object caches its memory figures, which is why Refresh is called before
            // each WorkingSet64 read.
            var process = Process.GetCurrentProcess();
            await model.Login();
            if (!model.LoggedIn) throw new InvalidOperationException("Login failed");
            await model.Navigate(Section.Live, "catalog");
            await Task.Delay(800);
            process.Refresh();
            // Integer division gives whole megabytes, so 157,286,400 bytes is recorded as 150.
            options["idleWorkingSetMB"] = process.WorkingSet64 / (1024 * 1024);

            // First throws when the catalog is empty, and the catch block records that as a
            // failure.
            var entry = model.Items.First();
            await model.Play(entry, fromStart: false);

            // Wait for actual video decoding, not merely a Playing state.
            // LibVLC reports Playing before its first decoded frame exists.
            var startup = Stopwatch.StartNew();
            // Polls every 300 ms for up to 18 s and stops once playback is past 4000 ms. On a
            // timeout the run still goes on, and the checks below then mark the failure.
            while (startup.Elapsed < TimeSpan.FromSeconds(18))
            {
                var player = model.Playback;
                if (player != null && player.Position > 4000 && player.IsPlaying) break;
                await Task.Delay(300);
            }

            var cpu = process.TotalProcessorTime;
            var wall = Stopwatch.StartNew();
            await Task.Delay(10000);
            process.Refresh();
            options["playing"] = model.Playback?.IsPlaying;
            options["positionMs"] = model.Playback?.Position;
            options["stats"] = model.Playback?.DiagnosticStats();
            options["workingSetMB"] = process.WorkingSet64 / (1024 * 1024);
            // The CPU time used during the window is divided by wall time and core count. For
            // example, 4 s of CPU over 10 s on 8 cores gives 4 / 10 / 8 * 100 = 5.
            options["cpuPercentOfMachine"] = Math.Round((process.TotalProcessorTime - cpu).TotalSeconds
                / wall.Elapsed.TotalSeconds / Environment.ProcessorCount * 100d, 2);
            options["peakWorkingSetMB"] = process.PeakWorkingSet64 / (1024 * 1024);
            options["note"] = "Short live-channel test in a real native window; 10-second measurement after startup, muted output. Not a long-duration benchmark.";
            // The stats are serialized to a JsonElement so their properties can be read by name.
            // Null stats give a null element, GetProperty then throws, and the run is caught as
            // failed.
            var stats = JsonSerializer.SerializeToElement(options["stats"]);
            if (model.Playback?.IsPlaying != true || stats.GetProperty("nativeWindowAttached").GetBoolean() != true
                || stats.GetProperty("displayedPictures").GetInt64() < 1)
                options["failed"] = true;
            // Only recorded; it never sets "failed".
            options["trayCreated"] = Application.Current is { } app && TrayIcon.GetIcons(app)?.Count > 0;

            // Compact mode round trip: 16:9 window, always on top, playback kept.
            var compact = window.FindControl<Button>("CompactButton");
            if (compact != null && model.Playback?.IsPlaying == true)
            {
                // The first click enters compact mode and the click below leaves it. The 600 ms
                // wait lets the window resize before its width is compared against 600.
                compact.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(600);
                options["compactWindow"] = new
                {
                    width = window.Width, height = window.Height,
                    topmost = window.Topmost, playing = model.Playback.IsPlaying
                };
                if (window.Width > 600 || !window.Topmost || !model.Playback.IsPlaying)
                    options["failed"] = true;
                compact.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }

            // Fullscreen overlay: the same unified menu, floating on the
            // player's own layer.
            var playbackService = model.Playback;
            // Captured so the side-panel check can confirm that the same entry is still playing
            // afterwards.
            var playbackKeyAtOverlay = playbackService?.Entry?.Key;
            // Screenshots are taken only when this variable is set to a non-empty path.
            var screenshotPath = Environment.GetEnvironmentVariable("OBVELIX_SCREENSHOT");
            if (window is MainWindow mainWindow)
            {
                // Set for the overlay and panel steps and reset to false once the panel is closed.
                mainWindow.KeepOverlay = true;
                mainWindow.ShowOverlay();
                await Task.Delay(700);
                if (screenshotPath is { Length: > 0 })
                    options["screenshot"] = Screenshot.Capture(window, screenshotPath);
                options["overlay"] = mainWindow.OverlayDiagnostics();
                if (!mainWindow.OverlayWindowVisible) options["failed"] = true;

                // Side panel: the same unified menu docked at the right.
                mainWindow.OpenPanel("channels");
                await Task.Delay(1500);
                if (screenshotPath is { Length: > 0 })
                    options["screenshotPanel"] = Screenshot.Capture(window,
                        Path.ChangeExtension(screenshotPath, null) + "-panel.png");
                options["sidePanelKeepsPlayback"] = playbackService?.IsPlaying == true
                    && playbackService.Entry?.Key == playbackKeyAtOverlay
                    && model.PanelChannels.Count > 0;
                // The value is a boxed bool, so the pattern matches only a false result.
                if (options["sidePanelKeepsPlayback"] is false) options["failed"] = true;
                mainWindow.ClosePlayerPanel();
                mainWindow.KeepOverlay = false;
            }

            // Background playback: choose "audio" so the main window is
            // gone while the live stream keeps decoding in the background;
            // reopening restores video.
            model.Preferences.Put("backgroundPlayback", "audio");
            // With the preference set to "audio", the window must become hidden, playback must
            // keep going, and BackgroundAudio must report true.
            window.Close();
            await Task.Delay(600);
            options["backgroundAudio"] = new
            {
                windowHidden = !window.IsVisible,
                playing = playbackService?.IsPlaying,
                videoTrack = playbackService?.Player.VideoTrack
            };
            if (window.IsVisible || playbackService?.IsPlaying != true || playbackService.BackgroundAudio is not true)
                options["failed"] = true;

            window.Show();
            window.Activate();
            await Task.Delay(500);
            // The displayed-picture count is read twice, 1.2 s apart. Restore passes only if the
            // count grows, e.g. from 900 to 930, which shows frames are rendered again after
            // reopening.
            var picturesAfterShow = JsonSerializer.SerializeToElement(playbackService?.DiagnosticStats())
                .GetProperty("displayedPictures").GetInt64();
            await Task.Delay(1200);
            var picturesAfterSettle = JsonSerializer.SerializeToElement(playbackService?.DiagnosticStats())
                .GetProperty("displayedPictures").GetInt64();
            options["restoreDetails"] = new
            {
                playing = playbackService?.IsPlaying, backgroundAudio = playbackService?.BackgroundAudio,
                picturesAfterShow = picturesAfterShow,
                picturesAfterSettle = picturesAfterSettle, state = playbackService?.Player.State.ToString(),
                stats = playbackService?.DiagnosticStats()
            };
            if (window is MainWindow shownWindow)
            {
                // Taken before ShowOverlay, so it records the overlay's state straight after the
                // window returns.
                options["overlayAfterRestore"] = shownWindow.OverlayDiagnostics();
                shownWindow.ShowOverlay();
                await Task.Delay(300);
                if (!shownWindow.OverlayWindowVisible) options["failed"] = true;
            }
            // Records the same condition that the failure check below tests.
            options["videoRestored"] = playbackService?.IsPlaying == true
                && playbackService.BackgroundAudio is false && picturesAfterSettle > picturesAfterShow;
            if (playbackService?.IsPlaying != true || playbackService.BackgroundAudio is not false
                || picturesAfterSettle <= picturesAfterShow)
                options["failed"] = true;

            // The preference is reset to "stop" before stopping, so later runs do not start with
            // background audio.
            model.Preferences.Put("backgroundPlayback", "stop");
            await model.Stop();
        }
        catch (Exception error)
        {
            // Only the exception's type name is kept, not its message.
            options["failed"] = true;
            options["errorType"] = error.GetType().Name;
        }
        finally
        {
            // Printed before teardown, so the results appear even if logout or shutdown throws.
            Console.WriteLine(JsonSerializer.Serialize(options));
            await model.Logout();
            // Poster downloads still running are awaited before shutdown.
            await Poster.Drain();
            await model.Shutdown();

            // Remove this run's fresh temporary data directory. Normal users keep
            // their account, preferences, metadata cache, and recordings.
            var verifyDirectory = Path.GetFullPath(model.DataDirectory);
            // GetTempPath ends with a separator, so it is trimmed before comparing it with
            // GetDirectoryName, which has none. The delete only runs for a direct child of the
            // temp root named "MineLin-verify-" plus a GUID, so a normal data directory never
            // matches.
            var temporaryRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
            // The directory name is compared ignoring case. For example,
            // /tmp/MineLin-verify-<guid> is deleted, while /tmp/MineLin-verify-x fails the GUID
            // parse and is kept.
            if (Path.GetDirectoryName(verifyDirectory)?.Equals(temporaryRoot,
                    StringComparison.OrdinalIgnoreCase) == true
                && Path.GetFileName(verifyDirectory).StartsWith("MineLin-verify-", StringComparison.Ordinal)
                && Guid.TryParse(Path.GetFileName(verifyDirectory)["MineLin-verify-".Length..], out _)
                && Directory.Exists(verifyDirectory))
                Directory.Delete(verifyDirectory, recursive: true);
        }
    }
}
