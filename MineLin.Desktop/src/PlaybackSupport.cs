using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using MineLin.Core;

namespace MineLin.Desktop;

/// <summary>
/// What the current network costs, as NetworkPolicy reads it from the setting or the system.
/// </summary>
public enum NetworkCost
{
    Unknown,
    Unmetered,
    Metered
}

/// <summary>
/// The "sleep" setting: playback stops once the chosen minutes have passed since it started.
/// </summary>
public sealed class PlaybackSleepTimer
{
    private int minutes;
    private DateTimeOffset? due;

    public void Configure(int minutes, DateTimeOffset now, bool playing)
    {
        // A running countdown keeps its deadline while the length is unchanged, so switching
        // channels does not extend it; a new length starts over from now.
        if (minutes <= 0 || !playing) due = null;
        else if (due is null || minutes != this.minutes) due = now.AddMinutes(minutes);
        this.minutes = minutes;
    }

    public void End() => due = null;

    /// <summary>
    /// True once, on the first check at or after the deadline.
    /// </summary>
    public bool TakeDue(DateTimeOffset now)
    {
        if (due is null || now < due) return false;
        due = null;
        return true;
    }
}

/// <summary>
/// The size of a film or episode file, asked from the source before playing on a metered network.
/// Sizes are kept per address; addresses carry the password, so Clear drops them at sign-out.
/// </summary>
public sealed class PlaybackDataEstimate : IDisposable
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private readonly ConcurrentDictionary<string, long> sizes = new();

    /// <summary>
    /// A sentence for the metered-network question, or "" when the size is unknown (live channels,
    /// local files, a source that does not say).
    /// </summary>
    public async Task<string> Describe(Entry entry, CancellationToken token)
    {
        if (entry.Section == Section.Live || !Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri) || uri.IsFile) return "";
        if (!sizes.TryGetValue(entry.Url, out var size))
        {
            try
            {
                // One byte is asked for, so the total comes back in Content-Range without the file
                // being sent; a server ignoring ranges answers 200 with the whole length.
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.Range = new(0, 0);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                size = response.Content.Headers.ContentRange?.Length
                    ?? (response.StatusCode == HttpStatusCode.OK ? response.Content.Headers.ContentLength : null) ?? 0;
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested) { size = 0; }
            if (size <= 0) return "";
            sizes[entry.Url] = size;
        }
        return "Ten materiał to ok. " + (size >= 1L << 30 ? (size / 1073741824d).ToString("0.0", CultureInfo.GetCultureInfo("pl-PL")) + " GB"
            : Math.Max(1, size >> 20) + " MB") + " danych. ";
    }

    public void Clear() => sizes.Clear();

    public void Dispose() => http.Dispose();
}

/// <summary>
/// The programme on air in a channel's guide.
/// </summary>
public static class LiveProgramme
{
    public static Programme? Current(IEnumerable<Programme> guide, DateTimeOffset now) =>
        guide.FirstOrDefault(p => p.Start <= now && now < p.End);

    /// <summary>
    /// Whole minutes left, rounded up: 90 seconds gives "jeszcze 2 min".
    /// </summary>
    public static string Remaining(Programme programme, DateTimeOffset now) =>
        $"jeszcze {Math.Max(0, (int)Math.Ceiling((programme.End - now).TotalMinutes))} min";

    /// <summary>
    /// The share of the programme already aired, 0 to 1.
    /// </summary>
    public static double Progress(Programme programme, DateTimeOffset now) =>
        Math.Clamp((now - programme.Start) / (programme.End - programme.Start), 0, 1);
}
