/*
 * Keeps user preferences as a flat dictionary of JSON elements in settings.json inside the given
 * directory, loaded once by the constructor and rewritten after every change. The typed readers
 * take the stored value when its JSON kind matches; otherwise they use the caller's fallback, then
 * the default from the static Definitions table, then a fixed value. Put and Import build a new
 * dictionary, save it through a temporary file and raise Changed. Export, and therefore every
 * save, writes only keys that have a definition; Import also checks each value's type and allowed
 * choices.
 */
using System.Text.Json;

namespace MineLin.Core;

public sealed class AppPreferences {
    private readonly string path;
    /// <summary>
    /// Every change swaps in a new dictionary instead of editing this one in place.
    /// </summary>
    private Dictionary<string, JsonElement> values = [];

    /// <summary>
    /// Receives the changed key, or "*" after an import that may have touched many keys.
    /// </summary>
    public event Action<string>? Changed;

    public AppPreferences(string directory) {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "settings.json");

        // A missing, unreadable or malformed file leaves the dictionary empty, and a JSON literal
        // null also becomes empty; other exception types propagate out of the constructor.
        try {
            if (File.Exists(path))
                values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? [];
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // The file is rewritten only when a retired key was actually present, so a clean load
        // never writes to disk.
        if (values.Keys.Any(RetiredKeys.Contains)) {
            values = values.Where(x => !RetiredKeys.Contains(x.Key)).ToDictionary();
            Save();
        }
    }

    /// <summary>
    /// One table drives the defaults, the settings screen, and which keys Export and Import accept.
    /// </summary>
    public static readonly IReadOnlyList<PreferenceDefinition> Definitions = Create();

    public static readonly IReadOnlySet<string> RetiredKeys = new HashSet<string>
        { "aspect", "deinterlace", "decoding", "quality", "mobileQuality" };

    /// <summary>
    /// Seconds the player controls stay visible; the key has no definition, so it is not shown in
    /// the settings and falls back to 3.
    /// </summary>
    public int ControlsSeconds => Number("controlsSeconds", 3);

    /// <summary>
    /// Returns null for a key with no definition, which sends the readers on to their fixed last
    /// resort.
    /// </summary>
    private object? Default(string key) =>
        Definitions.FirstOrDefault(d => d.Key == key)?.Default;

    /// <summary>
    /// A caller's fallback takes precedence over the definition default. Example: with "theme"
    /// absent and no fallback, the result is the definition's "dark"; a stored number for "theme"
    /// is ignored the same way.
    /// </summary>
    public string String(string key, string? fallback = null) =>
        values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? fallback ?? ""
            : fallback ?? Default(key) as string ?? "";

    /// <summary>
    /// The last resort is true, so an unknown key with no fallback reads as enabled. Example:
    /// "subtitles" absent gives the definition's false.
    /// </summary>
    public bool Bool(string key, bool? fallback = null) =>
        values.TryGetValue(key, out var v) &&
        v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : fallback ?? Default(key) as bool? ?? true;

    /// <summary>
    /// A stored number must fit in Int32, so 2.5 or 5e10 falls through to the fallback. Example:
    /// ControlsSeconds with no stored value returns 3. A definition default only applies if it is a
    /// boxed int.
    /// </summary>
    public int Number(string key, int? fallback = null) =>
        values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)
            ? n
            : fallback ?? Default(key) as int? ?? 0;

    /// <summary>
    /// The reader is picked from the runtime type of the default, and that default is passed as the
    /// fallback. A null default reaches String with a null fallback and yields "".
    /// </summary>
    public object Value(PreferenceDefinition definition) =>
        definition.Default switch {
            bool b => Bool(definition.Key, b),
            int n => Number(definition.Key, n),
            _ => String(definition.Key, (string)definition.Default!)
        };

    /// <summary>
    /// No validation against Definitions happens here. Keys without a definition stay in memory
    /// only, because Save writes the filtered Export output. Listeners are notified after the save
    /// attempt.
    /// </summary>
    public void Put<T>(string key, T value) {
        values = new Dictionary<string, JsonElement>(values) { [key] = JsonSerializer.SerializeToElement(value) };
        Save();
        Changed?.Invoke(key);
    }

    /// <summary>
    /// Writing to a temporary file and then moving it over the target keeps an interrupted write
    /// from truncating settings.json. I/O and permission errors are swallowed, so the in-memory
    /// values stay changed even when the disk copy is not.
    /// </summary>
    private void Save() {
        try {
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, Export());
            File.Move(temporary, path, true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Undefined keys, such as retired ones or values set by Put without a definition, are left out
    /// of the exported text.
    /// </summary>
    public string Export() =>
        JsonSerializer.Serialize(values.Where(x => Definitions.Any(d => d.Key == x.Key)).ToDictionary(),
            new JsonSerializerOptions { WriteIndented = true });

    public void Import(string text) {
        // The limit counts UTF-16 characters of the string, not encoded bytes.
        if (text.Length > 65_536)
            throw new SourceException("Kopia ustawień przekracza limit 64 KB.", SourceError.Other);
        Dictionary<string, JsonElement> imported;
        try {
            // A JSON null produces an empty import, which still saves and raises Changed.
            imported = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text) ?? [];
        } catch (JsonException) {
            throw new SourceException("Nieprawidłowy plik ustawień.", SourceError.Other);
        }
        // Imported keys are merged onto the current values, so settings missing from the import
        // keep their present values.
        var next = new Dictionary<string, JsonElement>(values);
        foreach (var (key, value) in imported) {
            var definition = Definitions.FirstOrDefault(x => x.Key == key);
            if (definition is null)
                continue;
            // A value whose kind does not match its definition is skipped without error. Example:
            // "theme": "blue" is dropped because theme's choices are dark, light and system, while
            // "accent": "blue" is accepted. Clone detaches each kept element from the parsed
            // document.
            if (definition.Default is bool && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                next[key] = value.Clone();
            else if (definition.Default is string && value.ValueKind == JsonValueKind.String &&
                     (definition.Choices is null || definition.Choices.Any(c => c.Value == value.GetString())))
                next[key] = value.Clone();
            else if (definition.Default is int && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out _))
                next[key] = value.Clone();
        }
        // The swap happens only after every entry has been checked, so a partly processed import
        // never becomes visible.
        values = next;
        Save();
        Changed?.Invoke("*");
    }

    /// <summary>
    /// Arguments are category, key, label, default, choices and description. Numeric-looking
    /// settings such as "buffer" or "speed" are stored as strings limited to their choices, so they
    /// are read with String. "background" passes null choices only to reach its description.
    /// </summary>
    private static IReadOnlyList<PreferenceDefinition> Create() => [
        new("Wygląd i urządzenie", "theme", "Motyw", "dark", Options("dark|Ciemny", "light|Jasny", "system|Systemowy")),
        new("Wygląd i urządzenie", "accent", "Kolor akcentu", "lime", Options("lime|Limonka", "blue|Błękit", "orange|Pomarańczowy")),
        new("Wygląd i urządzenie", "font", "Wielkość tekstu", "1.0", Options("0.9|Mały", "1.0|Standardowy", "1.15|Duży", "1.3|Bardzo duży")),
        new("Wygląd i urządzenie", "tv-movie-columns", "Kafelki filmów i seriali", "auto", Options("auto|Automatycznie", "3|Bardzo duże · 3 w rzędzie", "4|Duże · 4 w rzędzie", "5|Średnie · 5 w rzędzie", "6|Małe · 6 w rzędzie")),
        new("Wygląd i urządzenie", "tv-channel-columns", "Kafelki kanałów TV", "auto", Options("auto|Automatycznie", "4|Duże · 4 w rzędzie", "5|Średnie · 5 w rzędzie", "6|Mniejsze · 6 w rzędzie", "7|Najwięcej · 7 w rzędzie")),
        new("Wygląd i urządzenie", "channel-layout", "Układ kanałów", "list", Options("list|Lista", "tiles|Kafelki")),
        new("Wygląd i urządzenie", "animation", "Animacja logo przy uruchamianiu", true),
        new("Wygląd i urządzenie", "playerLogo", "Logo MineLin podczas oglądania", true),
        new("Wygląd i urządzenie", "clock", "Zegar podczas oglądania", true),
        new("Wygląd i urządzenie", "clockSize", "Wielkość zegara", "20", Options("16|Mały", "20|Standardowy", "26|Duży")),
        new("Ekran startowy", "start", "Po połączeniu otwórz", "home", Options("home|Start", "live|Telewizja", "last|Ostatni kanał", "movies|Filmy", "series|Seriale")),
        new("Sortowanie", "sort-LIVE", "Telewizja", "default", Options("default|Kolejność dostawcy", "added|Ostatnio dodane", "year|Najnowszy rok", "az|Tytuł A–Z", "za|Tytuł Z–A", "seen|Ostatnio oglądane")),
        new("Sortowanie", "sort-MOVIES", "Filmy", "shuffle", Options("default|Kolejność dostawcy", "shuffle|Losowo", "added|Ostatnio dodane", "year|Najnowszy rok", "az|Tytuł A–Z", "za|Tytuł Z–A", "seen|Ostatnio oglądane")),
        new("Sortowanie", "sort-SERIES", "Seriale", "shuffle", Options("default|Kolejność dostawcy", "shuffle|Losowo", "added|Ostatnio dodane", "year|Najnowszy rok", "az|Tytuł A–Z", "za|Tytuł Z–A", "seen|Ostatnio oglądane")),
        new("Odtwarzanie", "resume", "Wznawiaj filmy i odcinki", true),
        new("Odtwarzanie", "backgroundPlayback", "Po zamknięciu okna podczas oglądania", "stop", Options("stop|Zatrzymaj odtwarzanie", "pip|Małe okno nad innymi aplikacjami", "audio|Odtwarzaj dźwięk w tle"), "Dźwięk w tle pozostawia aplikację w zasobniku. Polecenie Zakończ zawsze kończy odtwarzanie."),
        new("Odtwarzanie", "nextEpisode", "Automatyczny następny odcinek", true),
        new("Odtwarzanie", "keepScreen", "Nie wygaszaj ekranu podczas oglądania", true),
        new("Odtwarzanie", "speed", "Szybkość filmów i odcinków", "1", Options("0.5|0,5×", "0.75|0,75×", "1|Normalna", "1.25|1,25×", "1.5|1,5×", "2|2×")),
        new("Odtwarzanie", "buffer", "Bufor transmisji", "1500", Options("1500|Krótki · 1,5 sekundy", "3000|Standardowy · 3 sekundy", "5000|Długi · 5 sekund"), "Większy bufor może pomóc przy przerwach w sieci, ale zwiększa opóźnienie startu kanału."),
        new("Odtwarzanie", "sleep", "Wyłącz odtwarzanie po", "0", Options("0|Bez limitu", "30|30 minut", "60|60 minut", "120|2 godziny")),
        new("Dźwięk", "preferSoftwareAudio", "Preferuj zgodny dekoder programowy", false),
        new("Dźwięk", "audioLanguage", "Preferowany język dźwięku", "pl", Options("|Domyślny", "pl|Polski", "en|Angielski", "de|Niemiecki", "uk|Ukraiński")),
        new("Napisy", "subtitleEditions", "Pokazuj również wersje z polskimi napisami", "polish", Options("polish|Lektor, dubbing i potwierdzone polskie napisy", "hide|Ukryj wersje dostępne tylko z napisami"), "Język musi być potwierdzony przez źródło. Opcjonalne ścieżki napisów nie ukrywają filmu."),
        new("Napisy", "subtitles", "Napisy włączone domyślnie", false),
        new("Napisy", "subtitleLanguage", "Preferowany język napisów", "pl", Options("pl|Polski")),
        new("Napisy", "subtitleSize", "Wielkość napisów", "0.0533", Options("0.04|Małe", "0.0533|Standardowe", "0.07|Duże")),
        new("Sterowanie", "seek", "Przeskok przy przewijaniu", "10", Options("5|5 sekund", "10|10 sekund", "30|30 sekund", "60|60 sekund")),
        new("Sterowanie", "gestures", "Gesty przeciągania po obrazie (przewijanie, głośność)", true),
        new("Program TV i przypomnienia", "lead", "Przypomnij przed audycją", "5", Options("0|W chwili rozpoczęcia", "5|5 minut", "10|10 minut", "15|15 minut")),
        new("Program TV i przypomnienia", "background", "Po zamknięciu okna działaj w tle", false, null, "Potrzebne dla przypomnień i pobierania. Zakończ aplikację poleceniem Zakończ w menu ikony MineLin. Po pełnym zakończeniu lub wyłączeniu komputera przypomnienia nie działają."),
        new("Pobieranie", "wifiOnly", "Pobieraj tylko w sieci bez limitu", true),
        new("Historia i prywatność", "history", "Zapamiętuj oglądanie i liczbę obejrzeń", true),
        new("Sieć i zużycie danych", "mobileEstimate", "Pokazuj przewidywane zużycie danych", true),
        new("Sieć i zużycie danych", "networkType", "Rodzaj bieżącej sieci", "auto", Options("auto|Wykryj automatycznie", "free|Potwierdzam: sieć bez limitu", "metered|Sieć z limitem danych"), "Jeśli system nie podaje kosztu sieci, wybierz go ręcznie. Przy zmianie sieci przywróć wykrywanie automatyczne."),
        new("Sieć i zużycie danych", "mobilePlaybackPolicy", "Oglądanie w sieci taryfowej", "allow", Options("wifiOnly|Tylko sieć bez limitu", "allow|Zezwalaj", "ask|Pytaj")),
        new("Sieć i zużycie danych", "singleConnection", "Opcjonalnie: jedna transmisja na tym urządzeniu", false),
    ];

    /// <summary>
    /// Each row is split at its first '|' into value and label, so "|Domyślny" yields an empty
    /// value. A row without '|' throws because r[1] does not exist.
    /// </summary>
    internal static IReadOnlyList<PreferenceChoice> Options(params string[] rows) =>
        rows.Select(r => r.Split('|', 2)).Select(r => new PreferenceChoice(r[0], r[1])).ToArray();
}

/// <summary>
/// Default is bool, int, string or null, and its runtime type decides how Value reads the key and
/// how Import validates it.
/// </summary>
public sealed record PreferenceDefinition(string Category, string Key, string Label, object? Default,
    IReadOnlyList<PreferenceChoice>? Choices = null, string Description = "");

/// <summary>
/// Value is what gets stored and compared on import; Label is only for display.
/// </summary>
public sealed record PreferenceChoice(string Value, string Label) {
    /// <summary>
    /// Choices display by label in the settings combo boxes.
    /// </summary>
    public override string ToString() => Label;
}
