/*
 * Cleans raw provider titles and category names and orders catalog entries for display. Title and
 * Category normalise text through a shared set of regular expressions and a folded-name lookup
 * table, and both leave Live entries almost untouched. SortModes pairs internal keys with the
 * Polish labels that Sort actually switches on, and SortKey and SortLabel translate between the
 * two. Sort, Suggestions and Shuffle take a caller-supplied seed, so the same seed reproduces the
 * same random order.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MineLin.Core;

public static class CatalogRules
{
    /// <summary>
    /// Shared alternation of quality, codec and streaming-service tags, reused by Tag, Leading and
    /// Trailing so that all three strip the same vocabulary.
    /// </summary>
    const string Tokens = @"(?:4K|UHD|FHD|HD|SD|RAW|2160P|1080P|720P|HDR10\+?|HDR|DV|DOLBY\s+VISION|HEVC|H\.?265|H\.?264|WEB[- ]?DL|BLU[- ]?RAY|D\+|DISNEY\+|NF|NFX|NETFLIX|AMZN|AMAZON|ATVP|APPLE\s*TV\+|HMAX|HBO\s*MAX)";
    static readonly Regex Prefix = new(@"^PL(?:\s+VIP)?\s*[-:]\s*", RegexOptions.IgnoreCase);
    /// <summary>
    /// The lookarounds forbid a letter or digit on either side, so "HD" is matched in "[HD]" but
    /// not inside "HDTV".
    /// </summary>
    static readonly Regex Tag = new($@"(?<![\p{{L}}\p{{N}}])(?:{Tokens}|PL)(?![\p{{L}}\p{{N}}])", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches only innermost bracket groups of 1 to 80 characters, because the content excludes
    /// every bracket character.
    /// </summary>
    static readonly Regex Brackets = new(@"[\[(]([^\[\]()]{1,80})[\])]");
    static readonly Regex Leading = new($@"^\s*{Tokens}(?:\s*[-–—|:/]\s*|\s+|$)", RegexOptions.IgnoreCase);
    static readonly Regex Trailing = new($@"(?:\s*[-–—|:/]\s*|\s+){Tokens}\s*$", RegexOptions.IgnoreCase);
    static readonly Regex YearSuffix = new(@"\s*(\((?:19|20)\d{2}\))\s*$");
    static readonly Regex Spaces = new(@"\s+");
    /// <summary>
    /// Keys are folded names, values are the canonical Polish label.
    /// </summary>
    static readonly Dictionary<string, string> Categories = CreateCategories();

    public static readonly IReadOnlyList<(string Key, string Label)> SortModes =
    [("default", "Kolejność dostawcy"), ("shuffle", "Losowo"), ("added", "Ostatnio dodane"),
     ("year", "Najnowszy rok"), ("az", "Tytuł A–Z"), ("za", "Tytuł Z–A"), ("seen", "Ostatnio oglądane")];

    /// <summary>
    /// FirstOrDefault on a tuple list yields (null, null) when nothing matches, which is why the
    /// null-coalescing fallback works.
    /// </summary>
    public static string SortKey(string label) => SortModes.FirstOrDefault(x => x.Label == label).Key ?? "default";
    public static string SortLabel(string key, Section section) => SortModes.FirstOrDefault(x => x.Key == key).Label ?? (section == Section.Live ? "Kolejność dostawcy" : "Losowo");
    public static string SortSetting(Section section) => "sort-" + section switch { Section.Movies => "MOVIES", Section.Live => "LIVE", _ => "SERIES" };

    public static string Title(string raw, Section section)
    {
        var text = raw.Normalize(NormalizationForm.FormKC).Trim();
        if (section == Section.Live) return Prefix.Replace(text, "").Trim();

        var result = text;
        // Stripping one layer can expose another, for example a tag left at the end once a bracket
        // is removed, so the steps repeat a fixed four times instead of looping until nothing
        // changes.
        for (var pass = 0; pass < 4; ++pass)
        {
            result = Prefix.Replace(result, "");
            // A bracket group is replaced by a space only when nothing but tags and separators
            // remains inside it, so "[4K HDR]" goes but "(1999)" stays.
            result = Brackets.Replace(result, match => Regex.Replace(Tag.Replace(match.Groups[1].Value, ""), @"[\s,|+/;:_–—-]+", "").Length == 0 ? " " : match.Value);
            result = Trailing.Replace(Leading.Replace(result, ""), "").Trim();
            var year = YearSuffix.Match(result);
            // A trailing "(1999)" is set aside, tags just before it are stripped, and it is
            // appended again; "Matrix 4K (1999)" becomes "Matrix (1999)".
            if (year.Success) result = Trailing.Replace(result[..year.Index], "").Trim() + " " + year.Groups[1].Value;
            result = result.Trim(' ', '-', '–', '—', '|', ':', '/');
        }

        result = Spaces.Replace(result, " ").Trim();
        // If cleaning removed everything, the prefix-stripped original is returned, so a title
        // made only of tags is kept rather than blanked.
        return result.Length > 0 ? result : Prefix.Replace(text, "").Trim();
    }

    public static string Category(string raw, Section section)
    {
        // Whitespace runs collapse to one space, and an empty category becomes the catch-all
        // label.
        var folded = Spaces.Replace(raw.Trim(), " ");
        if (folded.Length == 0) folded = "Pozostałe";
        if (section == Section.Live) return folded;
        // A whole-string match wins first, so names containing separators, such as "Action
        // movies", still map.
        if (Categories.TryGetValue(SearchText.Fold(folded), out var mapped)) return mapped;
        var parts = Regex.Split(folded, @"\s*[/|,;·]\s*|\s+[&+]\s+");
        var localized = new List<string>();
        foreach (var item in parts)
        {
            // Every part must be known; "Comedy, Unknown" returns unchanged, while "Comedy /
            // Drama" becomes "Komedia / Dramat".
            if (!Categories.TryGetValue(SearchText.Fold(item), out var localizedItem)) return folded;
            localized.Add(localizedItem);
        }
        return string.Join(" / ", localized.Distinct());
    }

    static Dictionary<string, string> CreateCategories()
    {
        var result = new Dictionary<string, string>();
        foreach (var definition in new[]
        {
            "Komedia|Comedy|Comedies|Komedie", "Dramat|Drama|Dramas|Dramaty", "Akcja|Action|Action movies|Filmy akcji",
            "Przygodowe|Adventure|Adventures|Przygodowy", "Animacja|Animation|Animated|Animacje", "Familijne|Family|Familijny|Rodzinne",
            "Dla dzieci|Kids|Children|Children's|Dzieci", "Dokumentalne|Documentary|Documentaries|Dokument|Dokumentalny",
            "Kryminał|Crime|Criminal|Kryminalne|Kryminalny|Kryminały", "Thriller|Thrillers|Thrillery", "Horror|Horrors|Horrory",
            "Romans|Romance|Romantic|Romanse|Romantyczne", "Science fiction|Sci-Fi|Sci Fi|Science Fiction|SF", "Fantasy|Fantastyka",
            "Historyczne|History|Historical|Historyczny", "Wojenne|War|War movies|Wojenny", "Western|Westerns|Westerny",
            "Muzyczne|Music|Musical|Musicals|Muzyczny", "Tajemnica|Mystery|Mysteries", "Biograficzne|Biography|Biographical|Biograficzny",
            "Sportowe|Sports|Sport", "Reality show|Reality|Reality TV", "Pozostałe|Other|Others|Uncategorized|Bez kategorii"
        })
        {
            var names = definition.Split('|');
            // The indexer lets a later duplicate folded name overwrite an earlier one without
            // throwing.
            foreach (var name in names) result[SearchText.Fold(name)] = names[0];
        }
        return result;
    }

    /// <summary>
    /// mode is a Polish label from SortModes, not a key; unknown modes return the source order, and
    /// lastSeen defaults to 0 for every entry.
    /// </summary>
    public static IReadOnlyList<Entry> Sort(IEnumerable<Entry> source, string mode, ulong seed, Func<Entry, long>? lastSeen = null)
    {
        var rows = source.ToArray();
        lastSeen ??= _ => 0;
        // An all-Live catalog keeps provider order even when the random label is chosen.
        if (mode == "Losowo" && rows.All(x => x.Section == Section.Live)) return rows;
        // Random mode shuffles each (Section, Category) group separately, mixing a hash of the
        // group into the seed so that groups get independent but repeatable orders; groups appear
        // in first-seen order and Live groups stay unshuffled.
        return mode switch
        {
            "Losowo" => rows.GroupBy(x => (x.Section, x.Category)).SelectMany(g => g.Key.Section != Section.Live
                ? Shuffle(g, seed ^ Hash(g.Key.Section + "|" + g.Key.Category)) : (IEnumerable<Entry>)g).ToArray(),
            "Ostatnio dodane" => rows.OrderByDescending(x => x.Added).ToArray(),
            "Najnowszy rok" => rows.OrderByDescending(x => int.TryParse(x.Year.Length >= 4 ? x.Year[..4] : x.Year, out var year) ? year : 0).ToArray(),
            "Tytuł A–Z" => rows.OrderBy(x => x.Title, StringComparer.Create(CultureInfo.GetCultureInfo("pl-PL"), false)).ToArray(),
            "Tytuł Z–A" => rows.OrderByDescending(x => x.Title, StringComparer.Create(CultureInfo.GetCultureInfo("pl-PL"), false)).ToArray(),
            "Ostatnio oglądane" => rows.OrderByDescending(lastSeen).ToArray(),
            _ => rows
        };
    }

    public static IReadOnlyList<Entry> Suggestions(IEnumerable<Entry> rows, ulong seed) => Shuffle(rows, seed).Take(6).ToArray();

    /// <summary>
    /// A SHA-256 digest gives a value that is stable across process runs, unlike
    /// string.GetHashCode.
    /// </summary>
    static ulong Hash(string text) => BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0);

    /// <summary>
    /// Fisher–Yates shuffle over a copy, driven by a 64-bit mixing generator; a given seed always
    /// gives the same order, and zero or one items come back unchanged.
    /// </summary>
    static IReadOnlyList<Entry> Shuffle(IEnumerable<Entry> rows, ulong seed)
    {
        var items = rows.ToArray();
        var state = seed;
        for (var i = items.Length - 1; i > 0; --i)
        {
            state += 0x9E3779B97F4A7C15;
            var z = (state ^ (state >> 30)) * 0xBF58476D1CE4E5B9;
            var value = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            // The modulo keeps j within 0..i, so an item swaps with itself or with one not yet
            // fixed.
            var j = (int)((value ^ (value >> 31)) % (ulong)(i + 1));
            (items[i], items[j]) = (items[j], items[i]);
        }
        return items;
    }
}
