/*
 * Fetches account status, catalogues, movie and series details and programme guides from a player
 * API over HTTP, and turns the JSON into Entry, Episode and Programme records. Every request goes
 * through Json, which builds the query URL with Api, applies the OfflineOnly block, a time limit
 * and a size cap, and turns transport, status and parse failures into SourceException. Catalog,
 * Movie, Series and Guide read the optional Cache first and write results back only if the token
 * is still not cancelled. Cached and parsed addresses carry the account password, so cached
 * entries pass through Authorize to put in the current password. JsonValues supplies the
 * fallback-based readers that all parsing relies on.
 */
using System.Net;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace MineLin.Core;

/// <summary>Client for the Frog Xtream player API.</summary>
public sealed class FrogClient : IDisposable
{
    /// <summary>
    /// Uses the MINELIN_SOURCE environment variable when it is set and non-empty, otherwise the
    /// built-in address; Authorize only rewrites URLs whose scheme, host and port match this value.
    /// </summary>
    public static readonly Uri Production = new(Environment.GetEnvironmentVariable("MINELIN_SOURCE") is { Length: > 0 } source ? source : "https://media-source.example/");
    private readonly HttpClient http;
    private readonly Uri server;
    private readonly bool ownsHttp;
    public EncryptedCache? Cache { get; set; }

    /// <summary>Blokuje zapytania do serwera, gdy klient działa offline.</summary>
    public bool OfflineOnly { get; set; }

    /// <summary>
    /// When no HttpClient is passed, the client builds its own with a 45-second timeout and owns
    /// it, so Dispose releases only that one and never a caller's client.
    /// </summary>
    public FrogClient(HttpClient? http = null, Uri? server = null)
    {
        this.http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
        ownsHttp = http is null;
        this.server = server ?? Production;
    }

    public void Dispose()
    {
        if (ownsHttp) http.Dispose();
    }

    /// <summary>
    /// Builds "player_api.php?username=…&amp;password=…[&amp;action=…]&amp;extra" with every key
    /// and value escaped. For example, action "get_vod_info" plus ("vod_id", "7") ends with
    /// "&amp;action=get_vod_info&amp;vod_id=7". The relative path is resolved against server, so a
    /// base path keeps its last segment only if it ends with a slash.
    /// </summary>
    private Uri Api(Account account, string action = "", params (string Key, string Value)[] args)
    {
        var values = new List<(string Key, string Value)>
        {
            ("username", account.Username.Trim()),
            ("password", account.Password)
        };
        if (action.Length > 0) values.Add(("action", action));
        values.AddRange(args);
        return new Uri(server, "player_api.php?" + string.Join("&", values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
    }

    /// <summary>
    /// Returns a parsed document that the caller must dispose. Cancellation by the caller passes
    /// through as OperationCanceledException, while the internal deadline or the HttpClient timeout
    /// becomes a network SourceException.
    /// </summary>
    private async Task<JsonDocument> Json(Account account, string action, CancellationToken token, params (string Key, string Value)[] args)
    {
        token.ThrowIfCancellationRequested();
        if (OfflineOnly) throw new SourceException("Praca offline: zaloguj się ponownie po odzyskaniu połączenia ze źródłem.", SourceError.Network);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Guide lookups get 8 seconds and every other action gets 45, both linked to the caller's
        // token.
        deadline.CancelAfter(TimeSpan.FromSeconds(action == "get_simple_data_table" ? 8 : 45));
        var requestToken = deadline.Token;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Api(account, action, args));
            request.Headers.UserAgent.ParseAdd("MineLin-Desktop/0.1");
            // Reading only the headers first lets the body be streamed, so the 80 MiB cap below
            // can stop a large response before it is fully buffered.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new SourceException("Serwer odrzucił dostęp. Sprawdź login i hasło.", SourceError.Authentication);
            if (!response.IsSuccessStatusCode) throw new SourceException($"Serwer zwrócił błąd {(int)response.StatusCode}. Spróbuj ponownie.");
            // A declared Content-Length over the cap fails at once; the loop below also checks the
            // running total, because the header may be absent.
            if (response.Content.Headers.ContentLength > 80 * 1024 * 1024L) throw new SourceException("Odpowiedź katalogu jest zbyt duża.");
            using var input = await response.Content.ReadAsStreamAsync(requestToken).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, requestToken).ConfigureAwait(false)) > 0)
            {
                if (bytes.Length + read > 80 * 1024 * 1024L) throw new SourceException("Odpowiedź katalogu jest zbyt duża.");
                bytes.Write(buffer, 0, read);
            }
            // The buffer must be rewound, or the parser would start at the end and see no data.
            bytes.Position = 0;
            return await JsonDocument.ParseAsync(bytes, cancellationToken: requestToken).ConfigureAwait(false);
        }
        catch (HttpRequestException) { throw new SourceException("Nie udało się połączyć z Frogiem. Sprawdź połączenie z internetem.", SourceError.Network); }
        catch (IOException) { throw new SourceException("Połączenie z Frogiem zostało przerwane podczas pobierania danych. Spróbuj ponownie.", SourceError.Network); }
        catch (JsonException) { throw new SourceException("Serwer zwrócił nieprawidłowe dane katalogu."); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new SourceException("Serwer nie odpowiedział na czas. Spróbuj ponownie.", SourceError.Network); }
    }

    /// <summary>Verifies one Obvelix account without downloading its whole catalogue.</summary>
    public async Task Authenticate(Account account, CancellationToken token = default)
    {
        // An empty action asks the API for the bare login response, which carries user_info.
        using var document = await Json(account, "", token).ConfigureAwait(false);
        var info = JsonValues.Object(document.RootElement, "user_info");
        if (JsonValues.Number(info, "auth") != 1) throw new SourceException("Nieprawidłowy login lub hasło.", SourceError.Authentication);
        // A missing status counts as "Active", so only an explicit other value rejects the
        // account.
        if (!JsonValues.Text(info, "status", "Active").Equals("Active", StringComparison.OrdinalIgnoreCase)) throw new SourceException("Konto jest nieaktywne lub wygasło.", SourceError.Authentication);
    }

    public async Task<AccountUsage> Usage(Account account, CancellationToken token = default)
    {
        using var document = await Json(account, "obvelix_account_status", token).ConfigureAwait(false);
        var info = JsonValues.Object(document.RootElement, "user_info");
        var active = JsonValues.Number(info, "active_cons", -1);
        var max = JsonValues.Number(info, "max_connections", -1);
        // A negative or missing active count becomes null. A max of zero or less also becomes
        // null, so "0" does not mean zero allowed connections.
        return new(active < 0 ? null : (int)active, max <= 0 ? null : (int)max);
    }

    /// <summary>Puts the account's current password into a catalogue URL only after verifying scheme, host, port, path
    /// and user. Any other URL is returned unchanged.</summary>
    public static Entry Authorize(Account account, Entry entry)
    {
        // Any URL that is relative or points somewhere other than the configured source is
        // returned untouched.
        if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Production.Scheme || parsed.Host != Production.Host || parsed.Port != Production.Port)
            return entry;
        // Segments are unescaped before comparison, so an escaped user name still matches the
        // plain trimmed name.
        var parts = parsed.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        // Stream paths have exactly four segments, kind/user/password/file; the user segment must
        // match the account's trimmed name, as addresses are built with it, otherwise the entry is
        // left unchanged.
        var isStreamPath = parts.Length == 4 && new[] { "live", "movie", "series" }.Contains(parts[0]);
        if (!isStreamPath || parts[1] != account.Username.Trim()) return entry;
        parts[2] = account.Password;
        // The path is rebuilt against Production with each segment escaped again; any query string
        // or fragment of the old URL is dropped. For example, "movie/u/old/12.mp4" becomes
        // "movie/u/<current password>/12.mp4".
        return entry with { Url = new Uri(Production, string.Join("/", parts.Select(Uri.EscapeDataString))).AbsoluteUri };
    }

    /// <summary>Returns only cached metadata.</summary>
    public IReadOnlyList<Entry>? CachedCatalog(Account account, Section section) => Cache?.Read<Entry[]>("catalog", section.ToString())?.Select(e => Authorize(account, e)).ToArray();

    /// <summary>Streams and parses Frog JSON without blocking the application thread.</summary>
    public Task<IReadOnlyList<Entry>> Catalog(Account account, Section section, CancellationToken token = default, bool force = false) => Task.Run<IReadOnlyList<Entry>>(async () =>
    {
        // The work runs on the thread pool, so JSON parsing of large catalogues stays off the
        // caller's thread.
        token.ThrowIfCancellationRequested();
        var cache = Cache;
        // With force set, the old cached list is kept only so it can be compared with the fresh
        // one and stale detail entries can be dropped.
        var previous = force ? cache?.Read<Entry[]>("catalog", section.ToString())?.Select(e => Authorize(account, e)).ToArray() : null;
        if (!force && cache?.Read<Entry[]>("catalog", section.ToString()) is { } cached) return cached.Select(e => Authorize(account, e)).ToArray();
        // Categories are fetched first so each stream can be given its category name; a non-array
        // reply leaves the map empty and every item falls into "Pozostałe".
        using var categoryDocument = await Json(account, section switch { Section.Live => "get_live_categories", Section.Movies => "get_vod_categories", _ => "get_series_categories" }, token).ConfigureAwait(false);
        // When the same category_id appears twice, the first name wins.
        var categories = categoryDocument.RootElement.ValueKind != JsonValueKind.Array ? new Dictionary<string, string>() :
            categoryDocument.RootElement.EnumerateArray().GroupBy(x => JsonValues.Text(x, "category_id"))
            .ToDictionary(x => x.Key, x => JsonValues.Text(x.First(), "category_name"));
        using var document = await Json(account, section switch { Section.Live => "get_live_streams", Section.Movies => "get_vod_streams", _ => "get_series" }, token).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Array) throw new SourceException("Nieprawidłowa odpowiedź katalogu.");
        var entries = new List<Entry>();
        var usedNumbers = new HashSet<int>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var id = JsonValues.Text(item, section == Section.Series ? "series_id" : "stream_id");
            if (string.IsNullOrWhiteSpace(id)) continue;
            // Numbers must be positive and unique. A missing, non-positive or repeated "num"
            // starts from the count of entries so far plus one and moves up to the next free
            // value. Example: items numbered 1, 1, 3 give 1, 2 (count 1 plus 1), 3.
            var number = (int)JsonValues.Number(item, "num", entries.Count + 1);
            if (number < 1 || !usedNumbers.Add(number)) { number = entries.Count + 1; while (!usedNumbers.Add(number)) number++; }
            var extension = JsonValues.Text(item, "container_extension", section == Section.Live ? "ts" : "mp4");
            var raw = JsonValues.Text(item, "name", "Bez tytułu");
            // Series entries get an empty URL because their playable addresses belong to the
            // episodes. Other sections prefer direct_source and otherwise build a
            // kind/user/password/id.ext address. The year falls back to the part of releaseDate
            // before the first dash, so "2019-05-01" gives "2019".
            entries.Add(Metadata(new(
                id,
                CatalogRules.Title(JsonValues.First(JsonValues.Text(item, "display_name"), raw), section),
                section,
                categories.GetValueOrDefault(JsonValues.Text(item, "category_id"), "Pozostałe"),
                section == Section.Series ? "" : JsonValues.First(JsonValues.Text(item, "direct_source"), Stream(account, section == Section.Live ? "live" : "movie", id, extension)),
                JsonValues.First(JsonValues.Text(item, "stream_icon"), JsonValues.Text(item, "cover")),
                JsonValues.Text(item, "plot"),
                JsonValues.First(JsonValues.Text(item, "year"), JsonValues.Text(item, "releaseDate").Split('-')[0]),
                number,
                JsonValues.Number(item, "added", JsonValues.Number(item, "last_modified", 0)),
                "", 0, 0, raw, "", JsonValues.Text(item, "epg_channel_id")), item));
        }
        // Movie and series detail caches for items that disappeared or whose catalogue fields
        // changed are invalidated, so Movie and Series fetch them again. Live channels have no
        // detail cache.
        if (previous is not null && section != Section.Live)
        {
            var metadata = entries.ToDictionary(x => x.Id);
            foreach (var old in previous) if (!metadata.TryGetValue(old.Id, out var current) || !SameDetails(old, current)) cache?.Invalidate("detail", (section == Section.Movies ? "movie-" : "series-") + old.Id);
        }
        // Checking the token before writing keeps a cancelled run from replacing the stored
        // catalogue.
        token.ThrowIfCancellationRequested();
        cache?.Write("catalog", section.ToString(), entries);
        return entries;
    }, token);

    /// <summary>
    /// Each of the four segments is escaped on its own, so a password with "/" or "?" stays inside
    /// its segment.
    /// </summary>
    private string Stream(Account account, string kind, string id, string ext) =>
        new Uri(server, string.Join("/", new[] { kind, account.Username.Trim(), account.Password, id + "." + ext }.Select(Uri.EscapeDataString))).AbsoluteUri;

    /// <summary>Uses the server's direct media URL and fills metadata omitted by the compact catalogue.</summary>
    public Task<Entry> Movie(Account account, Entry entry, CancellationToken token = default) => Task.Run<Entry>(async () =>
    {
        token.ThrowIfCancellationRequested();
        // A cached detail still holds the password it was built with, so Authorize swaps in the
        // current one.
        var cache = Cache; if (cache?.Read<Entry>("detail", "movie-" + entry.Id) is { } cached) return Authorize(account, cached);
        using var document = await Json(account, "get_vod_info", token, ("vod_id", entry.Id));
        var info = JsonValues.Object(document.RootElement, "info");
        var data = JsonValues.Object(document.RootElement, "movie_data");
        // Metadata runs on movie_data first and then on info, so a value present in info overrides
        // the one from movie_data, and fields missing from both keep the catalogue values.
        var result = Metadata(Metadata(entry with
        {
            Plot = JsonValues.First(JsonValues.Text(info, "plot"), entry.Plot),
            Poster = JsonValues.First(JsonValues.Text(info, "movie_image"), JsonValues.Text(info, "cover_big"), entry.Poster),
            Year = JsonValues.First(JsonValues.Text(info, "year"), entry.Year),
            Url = JsonValues.First(JsonValues.Text(data, "direct_source"), entry.Url)
        }, data), info);
        token.ThrowIfCancellationRequested();
        cache?.Write("detail", "movie-" + entry.Id, result); return result;
    }, token);

    public Task<SeriesDetails> Series(Account account, Entry entry, CancellationToken token = default) => Task.Run<SeriesDetails>(async () =>
    {
        token.ThrowIfCancellationRequested();
        // Both the series entry and each episode entry are re-authorized, because every stored
        // episode URL embeds the password.
        var cache = Cache; if (cache?.Read<SeriesDetails>("detail", "series-" + entry.Id) is { } cached) return cached with
        {
            Entry = Authorize(account, cached.Entry),
            Episodes = cached.Episodes.Select(e => e with { Entry = Authorize(account, e.Entry) }).ToArray()
        };
        using var document = await Json(account, "get_series_info", token, ("series_id", entry.Id));
        var root = document.RootElement;
        var info = JsonValues.Object(root, "info");
        var result = Metadata(entry with
        {
            Plot = JsonValues.First(JsonValues.Text(info, "plot"), entry.Plot),
            Poster = JsonValues.First(JsonValues.Text(info, "cover"), entry.Poster),
        }, info);
        var episodes = new List<Episode>();
        var listing = JsonValues.Object(root, "episodes");
        // Seasons come either as an object keyed by season number, where a non-numeric key becomes
        // 1, or as an array whose position plus one is the season.
        var seasons = listing.ValueKind == JsonValueKind.Object
            ? listing.EnumerateObject().Select(p => (Key: int.TryParse(p.Name, out var n) ? n : 1, p.Value))
            : listing.ValueKind == JsonValueKind.Array
                ? listing.EnumerateArray().Select((rows, i) => (Key: i + 1, rows)).ToArray()
                : [];
        foreach (var group in seasons)
        {
            if (group.Value.ValueKind != JsonValueKind.Array) continue;
            foreach (var item in group.Value.EnumerateArray())
            {
                var id = JsonValues.Text(item, "id"); if (id.Length == 0) continue;
                // An explicit "season" on the episode overrides the group key. The episode number
                // falls back to the running count across all seasons, not within one season.
                var season = (int)JsonValues.Number(item, "season", group.Key);
                var number = (int)JsonValues.Number(item, "episode_num", episodes.Count + 1);
                var episodeInfo = JsonValues.Object(item, "info");
                var title = JsonValues.First(JsonValues.Text(item, "title"), $"{entry.Title} · S{season}:E{number}");
                // Episodes inherit quality, languages, tags and the subtitles flag from the series
                // result. The item and then its info object may override them, item first.
                episodes.Add(new Episode(season, number, Metadata(Metadata(new(
                    "episode-" + id, CatalogRules.Title(title, Section.Series), Section.Series, entry.Group,
                    JsonValues.First(JsonValues.Text(item, "direct_source"), Stream(account, "series", id, JsonValues.Text(item, "container_extension", "mp4"))),
                        JsonValues.First(JsonValues.Text(episodeInfo, "movie_image"), entry.Poster), JsonValues.Text(episodeInfo, "plot"), entry.Year,
                        0, 0, entry.Id, season, number, title, result.Quality, "", null,
                        result.AudioLanguages, result.SubtitleLanguages, result.Tags, result.SubtitlesOnly, 0), item), episodeInfo)));
            }
        }
        // Episodes are sorted by season and then number, whatever order the provider sent.
        var detail = new SeriesDetails(result, episodes.OrderBy(e => e.Season).ThenBy(e => e.Number).ToArray());
        token.ThrowIfCancellationRequested();
        cache?.Write("detail", "series-" + entry.Id, detail); return detail;
    }, token);

    public Task<IReadOnlyList<Programme>> Guide(Account account, Entry channel, CancellationToken token = default, bool refresh = false) => Task.Run<IReadOnlyList<Programme>>(async () =>
    {
        // The key includes the local date, so each day misses the previous day's cached guide.
        var key = DateTime.Today.ToString("yyyy-MM-dd") + "-" + channel.Id;
        token.ThrowIfCancellationRequested();
        var cache = Cache; if (!refresh && cache?.Read<Programme[]>("guide", key) is { } cached) return cached;
        using var document = await Json(account, "get_simple_data_table", token, ("stream_id", channel.Id));
        var listings = JsonValues.Object(document.RootElement, "epg_listings");
        // A reply without a listing array gives an empty result and is not cached, so the next
        // call asks again.
        if (listings.ValueKind != JsonValueKind.Array) return Array.Empty<Programme>();
        // Listings with no usable start time, or whose end is not after the start (including a
        // missing end), are dropped.
        var programmes = listings.EnumerateArray().Select(x => new Programme(Decode(JsonValues.Text(x, "title")), Decode(JsonValues.Text(x, "description")),
            Time(x, "start_timestamp", "start"), Time(x, "stop_timestamp", "end")))
            .Where(x => x.Start != DateTimeOffset.MinValue && x.End > x.Start).OrderBy(x => x.Start).ToArray();
        token.ThrowIfCancellationRequested(); cache?.Write("guide", key, programmes); return programmes;
    }, token);

    private static DateTimeOffset Time(JsonElement e, string stamp, string fallback)
    {
        // The end time also accepts end_timestamp. When neither numeric stamp is positive, the
        // text field ("start" or "end") is parsed, and failure gives MinValue.
        var value = JsonValues.Number(e, stamp, stamp == "stop_timestamp" ? JsonValues.Number(e, "end_timestamp", 0) : 0);
        if (value > 0) { try { return DateTimeOffset.FromUnixTimeSeconds(value); } catch (ArgumentOutOfRangeException) { return DateTimeOffset.MinValue; } }
        return DateTimeOffset.TryParse(JsonValues.Text(e, fallback), out var parsed) ? parsed : DateTimeOffset.MinValue;
    }
    /// <summary>
    /// Text that is not valid Base64 is returned as it is, so plain-text titles survive.
    /// </summary>
    private static string Decode(string value) { try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value)); } catch (FormatException) { return value; } }

    private static Entry Metadata(Entry entry, JsonElement data)
    {
        // Spaces and dashes are removed before matching, so "Full HD" becomes "FULLHD" and maps to
        // "FHD", and "720p" maps to "HD". An unknown label keeps the entry's existing quality.
        var q = JsonValues.Text(data, "quality").ToUpperInvariant().Replace(" ", "").Replace("-", "");
        q = q switch { "UHD" or "2160" or "2160P" => "4K", "1080" or "1080P" or "FULLHD" => "FHD", "720" or "720P" => "HD", "480" or "480P" or "576P" => "SD",
            "FHD" or "4K" or "8K" or "HD" or "SD" => q, _ => entry.Quality };
        var subtitles = JsonValues.Object(data, "subtitles_only");
        var ratingText = JsonValues.Text(data, "rating");
        // Each field falls back to the entry's current value, which lets Metadata be layered over
        // several JSON objects.
        return entry with
        {
            Quality = q,
            AudioLanguages = Languages(data, "audio_languages") ?? entry.AudioLanguages,
            SubtitleLanguages = Languages(data, "subtitle_languages") ?? entry.SubtitleLanguages,
            Tags = Languages(data, "tags") ?? entry.Tags,
            SubtitlesOnly = subtitles.ValueKind is JsonValueKind.True or JsonValueKind.False ? subtitles.GetBoolean() : entry.SubtitlesOnly,
            Rating = double.TryParse(ratingText, NumberStyles.Float, CultureInfo.InvariantCulture, out var rating) ? rating : entry.Rating,
            DurationMs = JsonValues.Number(data, "duration_secs", entry.DurationMs / 1000) * 1000
        };
    }

    /// <summary>
    /// Null, rather than an empty list, tells Metadata that the key was missing or not an array, so
    /// the previous value is kept.
    /// </summary>
    internal static IReadOnlyList<string>? Languages(JsonElement obj, string key)
    {
        var value = JsonValues.Object(obj, key);
        if (value.ValueKind != JsonValueKind.Array) return null;
        // Upstream metadata is untrusted and can contain very long strings. Bound the number and width so an
        // atypical provider payload cannot turn filter values into an unbounded allocation.
        return value.EnumerateArray().Take(16).Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!.Trim().ToLowerInvariant()).Where(x => x.Length is > 0 and <= 60).Distinct().ToArray();
    }

    /// <summary>
    /// A null language or tag list counts as equal to an empty one. The catalogue number is not
    /// compared, so renumbering alone does not invalidate a detail cache.
    /// </summary>
    private static bool SameDetails(Entry a, Entry b) => a.Title == b.Title && a.RawTitle == b.RawTitle && a.Group == b.Group
        && a.Url == b.Url && a.Poster == b.Poster && a.Plot == b.Plot && a.Year == b.Year && a.Quality == b.Quality
        && a.Rating == b.Rating && a.DurationMs == b.DurationMs && a.Added == b.Added && a.SubtitlesOnly == b.SubtitlesOnly
        && (a.AudioLanguages ?? []).SequenceEqual(b.AudioLanguages ?? []) && (a.SubtitleLanguages ?? []).SequenceEqual(b.SubtitleLanguages ?? []) && (a.Tags ?? []).SequenceEqual(b.Tags ?? []);
}

/// <summary>
/// Tolerant readers for provider JSON: numbers may come as strings and the other way round, and a
/// missing key, an empty value or a non-object gives the fallback.
/// </summary>
public static class JsonValues
{
    /// <summary>
    /// Returns a default (undefined) element when the input is not an object or lacks the key, and
    /// lookups on that element keep returning defaults, so nested reads never throw.
    /// </summary>
    public static JsonElement Object(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) ? value : default;

    public static string Text(JsonElement element, string key, string fallback = "")
    {
        var value = Object(element, key);
        // Numbers come back as their JSON text, so 42 gives "42" and 1.5 gives "1.5".
        if (value.ValueKind == JsonValueKind.Number) return value.GetRawText();
        return value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()! : fallback;
    }

    public static long Number(JsonElement element, string key, long fallback = 0)
    {
        var value = Object(element, key);
        // Only integer text parses, so "12" and 12 give 12, while 1.5 or "abc" give the fallback.
        var text = value.ValueKind switch { JsonValueKind.Number => value.GetRawText(), JsonValueKind.String => value.GetString()!.Trim(), _ => "" };
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : fallback;
    }

    /// <summary>
    /// Returns the first value that is not blank, or an empty string when every value is blank or
    /// none is given.
    /// </summary>
    public static string First(params string[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
}
