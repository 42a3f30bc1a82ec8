/*
 * Checks that the playback engine can start and prints the result as a single JSON line on
 * standard output. The report holds process architecture and OS description, plus either the
 * engine version or the error type and HResult. Run returns 1 on failure and 0 on success.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using MineLin.Core;
using LibVLCSharp.Shared;

namespace MineLin.Desktop;

internal static class EngineDiagnostics
{
    public static int Run()
    {
        var result = new Dictionary<string, object?>
        {
            ["mode"] = "engine",
            ["architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
            ["platform"] = RuntimeInformation.OSDescription
        };
        try
        {
            // Runs the initialization on the thread pool and blocks until it finishes; GetResult
            // rethrows the task's own exception rather than an AggregateException.
            result["version"] = Task.Run<string?>(() =>
            {
                PlaybackService.CoreInitialize();
                using var library = new LibVLC(VideoQuality.EngineOptions());
                using var player = new MediaPlayer(library);
                return library.Version;
            }).GetAwaiter().GetResult();
            result["initialized"] = true;
        }
        catch (Exception error)
        {
            result["failed"] = true;
            result["errorType"] = error.GetType().Name;
            result["errorCode"] = error.HResult;
            if (OperatingSystem.IsWindows())
            {
                // On Windows, reports which of the three expected engine files are absent from
                // libvlc/win-x64 under the application folder.
                result["missingFiles"] = new[] { "libvlc.dll", "libvlccore.dll", "plugins/codec/libavcodec_plugin.dll" }
                    .Where(name => !File.Exists(Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64", name))).ToArray();
            }
        }
        Console.WriteLine(JsonSerializer.Serialize(result));
        return result.ContainsKey("failed") ? 1 : 0;
    }
}
