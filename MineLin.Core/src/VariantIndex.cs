/*
 * Collapses entries that are variants of one item, such as the same film in several qualities or
 * one channel in HD and SD feeds, into a single representative each. The constructor does all the
 * grouping once and records, for every member key, its group and its representative. Options,
 * Representative and CanonicalKey are lookups that fall back to the entry or key itself when it is
 * unknown. VersionLabel produces the text that tells the variants in a group apart.
 */
namespace MineLin.Core;

using System.Text.RegularExpressions;

public sealed class VariantIndex
{
    private readonly Dictionary<string, IReadOnlyList<Entry>> members = new();
    private readonly Dictionary<string, Entry> representatives = new();
    public IReadOnlyList<Entry> Entries { get; }

    public VariantIndex(IReadOnlyList<Entry> items, bool channels = false)
    {
        // Duplicate keys are removed first, keeping the first occurrence, so each key lands in
        // exactly one group.
        var realItems = items.DistinctBy(x => x.Key).ToArray();
        var groups = new List<IReadOnlyList<Entry>>();
        if (channels)
        {
            // The channel key drops quality markers, case and all whitespace, so "TVN HD" and
            // "TVN" both become "tvn".
            foreach (var candidate in realItems.GroupBy(x => Regex.Replace(CleanChannel(x.Title).ToLowerInvariant(), @"\s+", "")))
            {
                // Candidates with at most one distinct non-empty EPG id stay together. Otherwise
                // they split by EPG id, and each entry without an id forms its own group under its
                // Key.
                IEnumerable<IReadOnlyList<Entry>> epgGroups = candidate.Select(x => x.EpgId.Trim().ToLowerInvariant()).Where(x => x.Length > 0).Distinct().Count() <= 1
                    ? new[] { candidate.ToArray() }
                    : candidate.GroupBy(x => { var id = x.EpgId.Trim().ToLowerInvariant(); return id.Length > 0 ? id : x.Key; })
                        .Select(g => g.ToArray()).ToArray();
                // A group merges only if it has a non-empty cleaned title and either some member
                // shows a quality marker or all members share one non-empty EPG id. Otherwise
                // every member stands alone.
                foreach (var group in epgGroups)
                    if (group.Count > 1 && CleanChannel(group[0].Title).Length > 0 &&
                        (group.Any(x => ChannelMarkers.IsMatch(x.RawTitle.Length > 0 ? x.RawTitle : x.Title) || ChannelMarkers.IsMatch(x.Group)) ||
                         group.All(x => x.EpgId.Length > 0) && group.Select(x => x.EpgId.Trim().ToLowerInvariant()).Distinct().Count() == 1))
                        groups.Add(group);
                    else groups.AddRange(group.Select(x => new[] { x }));
            }
        }
        else
        {
            foreach (var candidate in realItems.GroupBy(e => (e.Section, Title: VariantTitle(e), Year: Year(e))))
            {
                var group = candidate.ToArray();
                // Same-titled entries merge only outside Live and only with a year or some quality
                // evidence. Two bare identical titles with neither stay separate.
                if (group.Length > 1 && candidate.Key.Title.Length > 0 && group[0].Section != Section.Live &&
                    (candidate.Key.Year.Length > 0 || group.Any(e => e.Quality.Length > 0 ||
                        Quality.IsMatch(e.RawTitle.Length > 0 ? e.RawTitle : e.Title) || Quality.IsMatch(e.Group))))
                    groups.Add(group);
                else
                    groups.AddRange(group.Select(e => new[] { e }));
            }
        }
        var entries = new List<Entry>();
        foreach (var group in groups)
        {
            // Choosing the ordinal-smallest Key makes the representative independent of input
            // order.
            var first = group.MinBy(x => x.Key, StringComparer.Ordinal)!;
            var value = first;
            if (group.Count > 1)
            {
                if (!channels)
                    value = first with
                    {
                        Added = group.Max(e => e.Added),
                        Poster = first.Poster.Length > 0 ? first.Poster : group.FirstOrDefault(e => e.Poster.Length > 0)?.Poster ?? "",
                    };
                else
                    value = first with
                    {
                        Title = CleanChannel(first.Title),
                        Group = CleanChannel(first.Group) is { Length: > 0 } cleanGroup ? cleanGroup : "Telewizja",
                        Poster = first.Poster.Length > 0 ? first.Poster : group.FirstOrDefault(e => e.Poster.Length > 0)?.Poster ?? ""
                    };
            }
            // Channels are renumbered 1, 2, 3… only when the group count differs from the input
            // count. For example, 5 items merged into 3 groups get Numbers 1 to 3.
            if (channels && groups.Count != items.Count)
                value = value with { Number = entries.Count + 1 };
            entries.Add(value);
            foreach (var member in group)
            {
                members[member.Key] = group;
                representatives[member.Key] = value;
            }
        }
        Entries = entries;
    }

    /// <summary>
    /// An unknown entry yields a one-element list containing itself.
    /// </summary>
    public IReadOnlyList<Entry> Options(Entry entry) =>
        members.GetValueOrDefault(entry.Key) ?? new[] { entry };

    public Entry Representative(Entry entry) =>
        representatives.GetValueOrDefault(entry.Key) ?? entry;

    /// <summary>
    /// Maps any member key to the representative's key, which is the ordinal-smallest key of its
    /// group.
    /// </summary>
    public string CanonicalKey(string key) =>
        representatives.GetValueOrDefault(key)?.Key ?? key;


    /// <summary>
    /// Removes quality markers, then the empty brackets they leave, collapses whitespace and trims
    /// separators. For example, "Polsat (HD)" becomes "Polsat ()", then "Polsat ", then "Polsat".
    /// </summary>
    static string CleanChannel(string value) =>
        Regex.Replace(Regex.Replace(ChannelMarkers.Replace(value, ""), @"[\[({]\s*[\])}]", ""), @"\s+", " ")
            .Trim([' ', '-', '_', '|', '·', ':']);

    private static readonly Regex YearSuffix = new(@"\s*\((19\d{2}|20\d{2})\)\s*$");

    /// <summary>
    /// An explicit Quality wins; otherwise the strongest marker found in the title and group is
    /// used. FHD is shown as "Full HD", RAW is appended, and then the edition label is added. For
    /// example, "Film 1080p" with no Quality gives "Full HD".
    /// </summary>
    public static string VersionLabel(Entry entry)
    {
        var raw = entry.RawTitle.Length > 0 ? entry.RawTitle : entry.Title;
        var markers = Quality.Matches(raw + " " + entry.Group).Select(x => x.Value.ToUpperInvariant()).ToHashSet();
        var quality = entry.Quality.Length > 0 ? entry.Quality :
            markers.Overlaps(["4K", "UHD", "2160P"]) ? "4K" :
            markers.Overlaps(["FHD", "1080P"]) ? "FHD" :
            markers.Overlaps(["HD", "720P"]) ? "HD" :
            markers.Contains("SD") ? "SD" : "Zwykła";
        if (quality == "FHD") quality = "Full HD";
        if (markers.Contains("RAW")) quality += " · RAW";
        var edition = EditionRules.Describe(entry);
        return quality + (edition.Label.Length > 0 ? " · " + edition.Label : "");
    }

    /// <summary>
    /// Uses an explicit 19xx or 20xx Year, otherwise a trailing "(yyyy)" in Title, otherwise
    /// returns empty.
    /// </summary>
    internal static string Year(Entry entry) =>
        Regex.IsMatch(entry.Year, @"^(?:19|20)\d{2}$")
            ? entry.Year
            : YearSuffix.Match(entry.Title).Groups[1].Value;

    /// <summary>
    /// Applies NFC normalization so that composed and decomposed diacritics compare equal when
    /// grouping.
    /// </summary>
    internal static string VariantTitle(Entry entry) =>
        Regex.Replace(
            YearSuffix.Replace(entry.Title, "").Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant(),
            @"\s+", " ").Trim();

    private static readonly Regex Quality = new(@"(?<![\p{L}\p{N}])(4K|UHD|FHD|HD|SD|2160P|1080P|720P|RAW)(?![\p{L}\p{N}])", RegexOptions.IgnoreCase);
    /// <summary>
    /// Unlike Quality, this uses \b, and it skips tokens followed by "+", so "HD+" is kept as part
    /// of a channel name.
    /// </summary>
    private static readonly Regex ChannelMarkers = new(@"\b(UHD|FHD|HD|SD|4K|2160P|1080P|720P|RAW)\b(?!\+)", RegexOptions.IgnoreCase);
}
