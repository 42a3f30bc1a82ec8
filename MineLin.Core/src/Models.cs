using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MineLin.Core;

public sealed record Account(string Username, string Password)
{
    /// <summary>
    /// The password never appears in the string form.
    /// </summary>
    public override string ToString() => "Konto MineLin";
    /// <summary>
    /// Identity hashes only the trimmed username, so accounts differing in surrounding spaces share
    /// it; 24 hex characters keep the first 12 bytes.
    /// </summary>
    public string Identity => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Username.Trim()))).Substring(0, 24);
}

/// <summary>
/// Bounded backoff for unexpected live transport deaths. A live stream may drop
/// for a moment (server restart, network handoff, error burst). Without a retry,
/// one bad second would leave an Error state over content that is usually
/// healthy again. Retrying within a small budget turns those blips into a
/// silent rebuild.
///
/// A broken MEDIA PIPELINE (`demuxed > 0, decoded == 0`) is the provider
/// handing over something the decoder rejects. Reconnecting would fetch the
/// same dead codec again and again, so that case is a real error.
/// </summary>
public sealed class LiveReconnectPolicy
{
    /// <summary>1s, 2s, 4s. Three attempts: a blip heals or it doesn't.</summary>
    private static readonly TimeSpan[] Delays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)];

    /// <summary>
    /// How long playback must stand before the budget refills. A stream that
    /// plays for 30s has earned a fresh budget for the next blip.
    /// </summary>
    public static readonly TimeSpan StableAfter = TimeSpan.FromSeconds(30);

    private string? key;
    private int attempts;
    private DateTimeOffset? playingSince;

    /// <summary>Attempts spent on the current subject; 0 on a fresh one.</summary>
    public int Attempts => attempts;
    public static int Limit => Delays.Length;

    public void Begin(Entry entry)
    {
        key = entry.Section == Section.Live ? entry.Key : null;
        attempts = 0;
        playingSince = null;
    }

    /// <summary>
    /// The decoder produced a frame. From here on, a death counts as a fresh
    /// blip and not as part of the earlier burst.
    /// Idempotent: only the first frame opens the clock.
    /// </summary>
    public void Playing(DateTimeOffset now) => playingSince ??= now;

    /// <summary>
    /// The player left the playable states (user stop, a new selection): the next
    /// death is a fresh blip even if the subject is unchanged.
    /// </summary>
    public void Reset()
    {
        key = null;
        attempts = 0;
        playingSince = null;
    }

    public TimeSpan? Next(Entry entry, DateTimeOffset now)
    {
        // Only the live entry passed to Begin is retried; any other subject, or one after Reset,
        // gets null.
        if (entry.Section != Section.Live || entry.Key != key) return null;
        // A stretch that played for at least StableAfter since its first frame refills the budget;
        // e.g. first frame at 0s, death at 31s, attempts go back to 0 and the delay is 1s again.
        if (playingSince is { } stoodFrom && now - stoodFrom >= StableAfter) attempts = 0;
        // The clock is cleared on every death so only playback after this rebuild can earn the
        // next refill.
        playingSince = null;
        // Attempts 0, 1, 2 map to 1s, 2s, 4s; a fourth death within the burst returns null and the
        // caller gets no further retry.
        return attempts >= Delays.Length ? null : Delays[attempts++];
    }

    /// <summary>
    /// Bytes arriving with no decoded frame means the decoder rejects the content; zero bytes
    /// counts as a transmission fault.
    /// </summary>
    public static PlaybackFault Classify(long demuxedBytes, long decodedFrames) =>
        demuxedBytes > 0 && decodedFrames == 0 ? PlaybackFault.Decoder : PlaybackFault.Transmission;
}

/// <summary>
/// One live-source check per account within a window (one minute by default).
/// Decoder faults are local to the provider's bytes and never consult it.
/// </summary>
public sealed class SourceCheckLimiter
{
    private readonly TimeSpan window;
    private readonly Dictionary<string, DateTimeOffset> last = [];
    private readonly Lock gate = new();

    public SourceCheckLimiter(TimeSpan? window = null) => this.window = window ?? TimeSpan.FromMinutes(1);

    public bool TryTake(string account, PlaybackFault fault, DateTimeOffset now)
    {
        // An empty account never consumes a slot and is never checked.
        if (fault == PlaybackFault.Decoder || account.Length == 0) return false;
        lock (gate)
        {
            // A clock that went backwards (now before the stored time) does not block; the check
            // is taken and the stored time is overwritten.
            if (last.TryGetValue(account, out var previous) && now - previous < window && now >= previous) return false;
            last[account] = now;
            return true;
        }
    }

    public void Clear() { lock (gate) last.Clear(); }
}

public sealed record Entry(
    string Id,
    string Title,
    Section Section,
    string Group,
    string Url = "",
    string Poster = "",
    string Plot = "",
    string Year = "",
    int Number = 0,
    long Added = 0,
    string ParentId = "",
    int Season = 0,
    int Episode = 0,
    string RawTitle = "",
    string Quality = "",
    string EpgId = "",
    double? Rating = null,
    IReadOnlyList<string>? AudioLanguages = null,
    IReadOnlyList<string>? SubtitleLanguages = null,
    IReadOnlyList<string>? Tags = null,
    bool? SubtitlesOnly = null,
    long DurationMs = 0)
{
    public string Key => $"{Section}:{Id}";

    /// <summary>
    /// Computed once at construction, so a `with` copy changing Title keeps the old key.
    /// </summary>
    public string SearchKey { get; } = SearchText.Fold(RawTitle.Length > 0 ? RawTitle : Title) + "\n" + SearchText.Fold(Title);

    public string Category => CatalogRules.Category(Group, Section);

    public string Subtitle => Section != Section.Live
        ? string.Join(" · ", new[] { Year, Category, Quality }.Where(x => !string.IsNullOrWhiteSpace(x)))
        : $"{Number} · {Category}";

    /// <summary>
    /// An entry in the series section with Episode 0 is the series itself, not one of its episodes.
    /// </summary>
    public bool IsSeries => Section == Section.Series && Episode == 0;

    public override string ToString() => Title;
}

/// <summary>
/// A saved sign-in; the password stays in the secret store.
/// </summary>
public sealed record SavedAccount(string Id, string Username, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Connections in use and allowed; null where the server did not say.
/// </summary>
public sealed record AccountUsage(int? Active, int? Max)
{
    public string Label => (Active, Max) switch
    {
        (int active, int max) => $"Aktywne połączenia: {active} z {max}.",
        (int active, null) => $"Aktywne połączenia: {active}.",
        (null, int max) => $"Dozwolone połączenia: {max}.",
        _ => "Serwer nie podał stanu połączeń."
    };
}

/// <summary>
/// Where a film or episode was left; ParentId names the series of an episode.
/// </summary>
public sealed record ResumeItem(string Key, string Title, Section Section, long Position, long Duration, DateTimeOffset Updated, string ParentId = "");

/// <summary>
/// The search key: lower case without diacritics, so "Kryminał" and "kryminal" match.
/// </summary>
public static class SearchText
{
    public static string Fold(string text)
    {
        var builder = new StringBuilder(text.Length);
        // "ł" has no decomposed form, so it is mapped by hand.
        foreach (var c in text.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                builder.Append(c == 'ł' ? 'l' : c);
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}

public sealed record Episode(int Season, int Number, Entry Entry);

public sealed record SeriesDetails(Entry Entry, IReadOnlyList<Episode> Episodes);
