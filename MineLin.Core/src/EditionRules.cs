/*
 * Builds readable edition labels for an Entry, such as voice-over, dubbing and subtitle languages,
 * and decides whether it counts as subtitles-only. Parse scans one title and group pair for
 * markers and rewrites what it finds into normalized names. Describe merges the title result and
 * the tags result with the entry's explicit subtitle and audio language lists. Allowed uses
 * Describe to filter subtitles-only entries by mode.
 */
namespace MineLin.Core;

using System.Text.RegularExpressions;

public sealed record EditionInfo(IReadOnlyList<string> Labels, bool SubtitlesOnly)
{
    public string Label => string.Join(" · ", Labels);
}

public static class EditionRules
{
    /// <summary>
    /// Text comes from four places: the group, every bracketed part of the title (added only if one
    /// of them holds a marker), a trailing marker and a leading "marker -" prefix. For example,
    /// "Film NAPISY PL 1080p" loses " 1080p", so Suffix matches "NAPISY PL", which yields "Napisy
    /// PL" and SubtitlesOnly true.
    /// </summary>
    static EditionInfo Parse(string title, string group)
    {
        var labels = new List<string>();
        if (EditionMarker.IsMatch(group)) labels.Add(group);
        var brackets = Brackets.Matches(title).Select(x => x.Groups[1].Value).ToArray();
        if (brackets.Any(EditionMarker.IsMatch)) labels.AddRange(brackets);
        // A trailing "(yyyy)" year and up to three trailing quality tokens are stripped so that
        // the $-anchored Suffix can still reach a marker that sits before them.
        var value = Regex.Replace(title, @"\s*\((19|20)\d{2}\)\s*$", "");
        for (var i = 0; i < 3; i++)
            value = Regex.Replace(value, @"\s+(HD|FHD|UHD|4K|1080P|2160P)\s*$", "", RegexOptions.IgnoreCase);
        var suffix = Suffix.Match(value.Trim());
        // The suffix counts only when some text precedes it, so a title made of nothing but a
        // marker adds no label.
        if (suffix.Success && value.Trim()[..suffix.Index].Trim().Length > 0) labels.Add(suffix.Value);
        var prefix = Prefix.Match(title);
        if (prefix.Success) labels.Add(prefix.Value);
        if (labels.Count == 0) return new EditionInfo([], false);

        var text = string.Join(" ", labels);
        bool Has(string pattern) => Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase);
        var subtitles = Has(@"\b(NAPISY|NAPISAMI|SUBTITLES|SUBBED|SUB|PLSUB)\b");
        var voiceOver = Has(@"\bLEKTOR\b");
        var dubbed = Has(@"\b(DUBBING|DUBBED|PLDUB)\b");
        // One language applies to every name, and PL takes priority over EN when both appear.
        var lang = Has(@"\b(PL|POL)\b|PLSUB|PLDUB") ? " PL" : Has(@"\b(EN|ENG)\b") ? " EN" : "";
        var named = new List<string>();
        if (voiceOver) named.Add("Lektor" + lang);
        if (dubbed) named.Add("Dubbing" + lang);
        if (subtitles) named.Add(lang.Length == 0 ? "Z napisami" : "Napisy" + lang);
        // The entry is subtitles-only only when subtitles were found and neither voice-over nor
        // dubbing was found.
        return new EditionInfo(named, subtitles && !voiceOver && !dubbed);
    }

    /// <summary>
    /// RawTitle is preferred over Title. Tags are parsed as a group with an empty title, so they
    /// contribute only through EditionMarker on the joined tag string. A non-null
    /// entry.SubtitlesOnly overrides everything. Otherwise the title flag is used, and it is
    /// cleared when any audio language's primary subtag is pl or pol. Distinct removes only exact
    /// duplicate label strings.
    /// </summary>
    public static EditionInfo Describe(Entry entry)
    {
        var raw = Parse(entry.RawTitle.Length > 0 ? entry.RawTitle : entry.Title, entry.Group);
        var metadata = Parse("", string.Join(" ", entry.Tags ?? []));
        var labels = raw.Labels
            .Concat(metadata.Labels)
            .Concat((entry.SubtitleLanguages ?? []).Select(x => "Napisy " + x.ToUpperInvariant()))
            .Concat((entry.AudioLanguages ?? []).Select(x => "Dźwięk " + x.ToUpperInvariant()))
            .Distinct().ToArray();
        return new EditionInfo(labels, entry.SubtitlesOnly ?? raw.SubtitlesOnly &&
            !(entry.AudioLanguages ?? []).Any(x => x.Split('-')[0] is "pl" or "pol"));
    }

    /// <summary>
    /// Entries that are not subtitles-only always pass, and "hide" drops all the others. Any other
    /// mode keeps them only with Polish subtitles: these are read from explicit SubtitleLanguages
    /// when that list is non-empty, otherwise from the labels.
    /// </summary>
    public static bool Allowed(Entry entry, string mode = "polish")
    {
        var info = Describe(entry);
        if (!info.SubtitlesOnly) return true;
        if (mode == "hide") return false;
        return entry.SubtitleLanguages is { Count: > 0 } subtitles
            ? subtitles.Any(x => x.Split('-')[0] is "pl" or "pol")
            : info.Labels.Any(x => x is "Napisy PL" or "Napisy POL");
    }

    private static readonly Regex EditionMarker = new(@"\b(NAPISY|NAPISAMI|SUBTITLES|SUBBED|SUB|PLSUB|LEKTOR|DUBBING|DUBBED|PLDUB)\b", RegexOptions.IgnoreCase);
    private static readonly Regex Brackets = new(@"[\[(]([^\[\]()]+)[\])]");
    /// <summary>
    /// Matches a marker at the very end, with an optional PL or EN on either side.
    /// </summary>
    private static readonly Regex Suffix = new(@"(?:\b(?:PL|EN)\s+)?\b(NAPISY|SUBTITLES|SUBBED|PLSUB|LEKTOR|DUBBING|DUBBED|PLDUB)(?:\s+(?:PL|EN))?$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a marker at the start of the title followed by a "-", ":" or "|" separator.
    /// </summary>
    private static readonly Regex Prefix = new(@"^(?:(?:PL|EN)\s+)?(?:NAPISY|LEKTOR|DUBBING|SUBBED)(?:\s+(?:PL|EN))?\s*[-:|]\s+", RegexOptions.IgnoreCase);
}
