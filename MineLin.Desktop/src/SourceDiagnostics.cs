/*
 * Runs an end-to-end check and prints one JSON report: it reads a username and password as JSON
 * from standard input, authenticates, loads the live, movie and series catalogs plus one guide,
 * one series and one movie detail, then plays one item from each section through LibVLC with dummy
 * outputs. Every outcome is recorded in the shared report dictionary, and the presence of its
 * "failed" key decides the exit code. The network calls run in sequence after authentication and
 * share a single cancellation token.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using MineLin.Core;
using LibVLCSharp.Shared;

namespace MineLin.Desktop;

internal static class SourceDiagnostics
{
    public static async Task<int> Run()
    {
        // The report is seeded before the try block so that the error path still prints the
        // version and platform.
        var report = new Dictionary<string, object?>
        {
            ["version"] = "0.1.3",
            ["platform"] = RuntimeInformation.OSDescription,
            ["mediaProxy"] = false
        };
        try
        {
            var json = await Console.In.ReadToEndAsync();
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var account = new Account(root.GetProperty("username").GetString()!, root.GetProperty("password").GetString()!);
            using var frog = new FrogClient();
            // This one 120-second budget covers all the network calls together, not each call
            // separately.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            await frog.Authenticate(account, timeout.Token);
            report["authenticated"] = true;
            var live = await frog.Catalog(account, Section.Live, timeout.Token);
            var vod = await frog.Catalog(account, Section.Movies, timeout.Token);
            var series = await frog.Catalog(account, Section.Series, timeout.Token);
            report["catalogs"] = new { live = live.Count, vod = vod.Count, series = series.Count };
            // Indexing an empty catalog throws here, as First() does below for a series without
            // episodes; either case ends in the catch block with exit code 1.
            var epg = await frog.Guide(account, live[0], timeout.Token);
            report["epgEntries"] = epg.Count;
            var details = await frog.Series(account, series[0], timeout.Token);
            report["episodeCount"] = details.Episodes.Count;
            var movie = await frog.Movie(account, vod[0], timeout.Token);
            report["movieDetails"] = movie.Plot.Length > 0;

            PlaybackService.CoreInitialize();
            using var lib = new LibVLC("--quiet", "--vout=dummy", "--aout=dummy", "--no-video-title-show");
            using var player = new MediaPlayer(lib);
            var playback = new List<object>();
            var candidates = new[] { live[0], movie, details.Episodes.First().Entry };
            foreach (var candidate in candidates)
            {
                using var media = new Media(lib, new Uri(candidate.Url));
                media.AddOption(":http-user-agent=MineLin/0.2");
                var stopwatch = Stopwatch.StartNew();
                var played = player.Play(media);
                // Polls every 200 ms until playback passes 2500 ms, the player errors, or 15 s
                // elapse. A stream reaching 2.6 s after 3 s exits early, while a stalled one waits
                // the full 15 s.
                while (stopwatch.Elapsed < TimeSpan.FromSeconds(15) && player.Time <= 2500 && player.State != VLCState.Error)
                    await Task.Delay(200);
                var stats = media.Statistics;
                playback.Add(new { section = candidate.Section.ToString(), played, state = player.State.ToString(), time = player.Time, decodedVideo = stats.DecodedVideo, decodedAudio = stats.DecodedAudio });
                // Any item that failed to start, or decoded no video or no audio frames, marks the
                // run failed, but the loop continues so all three items are reported.
                if (!played || stats.DecodedVideo == 0 || stats.DecodedAudio == 0) report["failed"] = true;
                // Stop is awaited on a worker task so the wait does not block the calling async
                // flow.
                await Task.Run(player.Stop);
            }
            report["playback"] = playback;
            report["note"] = "Bounded decode checks with dummy audio/video outputs. Not a GUI/GPU performance benchmark.";
            // Integer division truncates to whole mebibytes, e.g. 157,286,400 bytes gives 150.
            report["workingSetMB"] = Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024;
            Console.WriteLine(JsonSerializer.Serialize(report));
            return report.ContainsKey("failed") ? 1 : 0;
        }
        catch (Exception exception)
        {
            report["failed"] = true;
            report["errorType"] = exception.GetType().Name;
            // Only the exception's type name is emitted; its message is deliberately left out.
            report["detail"] = "Suppressed to protect credentials and media addresses.";
            Console.WriteLine(JsonSerializer.Serialize(report));
            return 1;
        }
    }
}
