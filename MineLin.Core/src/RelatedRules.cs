/*
 * Finds titles related to an anchor entry in two tiers: Parts are movies whose base title marks
 * them as the same series, and Similar are the other candidates scored on category, shared title
 * words and year proximity. Both share one deduplicated candidate pool, and each list holds up to
 * six entries.
 */
using System.Text.RegularExpressions;

namespace MineLin.Core;

public sealed record RelatedTitles(IReadOnlyList<Entry> Parts, IReadOnlyList<Entry> Similar);

public static class RecommendationRules
{
    /// <summary>
    /// Matches a single trailing sequel marker, a number or an ordinal word, case-sensitively
    /// against folded text.
    /// </summary>
    static readonly Regex Numbers = new(@"(?: [0-9]{1,2}| (?:ii|iii|iv|v|vi|vii|viii|ix|x|pierwszy|drugi|trzeci|czwarty|piaty|szosty|first|second|third|fourth))$");
    static readonly HashSet<string> Ignored = ["film", "serial", "the", "a", "i", "w", "z", "of", "and", "na"];

    static string[] Words(string text) => Regex.Split(SearchText.Fold(text), @"[^\p{L}\p{N}]+").Where(x => x.Length > 0).ToArray();

    /// <summary>
    /// Keeps the part before the first colon and drops one trailing marker, so "Shrek 2: X" and
    /// "Shrek" share a base.
    /// </summary>
    static string Base(Entry entry) => Numbers.Replace(SearchText.Fold(entry.Title).Split(':')[0], "").Trim();

    static bool IsPart(Entry a, Entry b)
    {
        if (a.Section != Section.Movies || b.Section != Section.Movies || a.Title == b.Title) return false;
        var left = Base(a);
        var right = Base(b);
        if (left == right && Words(left).Any(x => x.Length >= 4 && !Ignored.Contains(x))) return true;
        // Otherwise, at least two leading words of three or more characters, excluding Ignored,
        // must match in order.
        return Words(left).Zip(Words(right)).TakeWhile(x => x.First == x.Second).Count(x => x.First.Length >= 3 && !Ignored.Contains(x.First)) >= 2;
    }

    public static RelatedTitles Find(Entry anchor, IEnumerable<Entry> catalog)
    {
        // Candidates exclude Live entries, child entries with a ParentId, and the anchor by key or
        // folded title, and duplicates by section, title and year are removed.
        var candidates = catalog.Where(x => x.Section != Section.Live && x.ParentId.Length == 0 && x.Key != anchor.Key && SearchText.Fold(x.Title) != SearchText.Fold(anchor.Title))
            .DistinctBy(x => (x.Section, SearchText.Fold(x.Title), x.Year)).ToArray();
        // Parts run by year, with unparsable years last, then by title.
        var parts = candidates.Where(x => IsPart(anchor, x)).OrderBy(x => int.TryParse(x.Year, out var year) ? year : int.MaxValue).ThenBy(x => x.Title).Take(6).ToArray();
        var partKeys = parts.Select(x => x.Key).ToHashSet();
        var tokens = Words(anchor.Title).Where(x => x.Length >= 4 && !Ignored.Contains(x)).ToHashSet();
        var meaningful = anchor.Category is not ("" or "Pozostałe" or "Filmy" or "Seriale");
        var similar = candidates.Where(x => !partKeys.Contains(x.Key)).Select(x =>
        {
            var yearGap = int.TryParse(anchor.Year, out var anchorYear) && int.TryParse(x.Year, out var candidateYear) ? Math.Abs(anchorYear - candidateYear) : int.MaxValue;
            // Same meaningful category scores 100, each title word shared with the anchor scores
            // 20, and a year gap under 10 adds 10 minus the gap, so 2 shared words and a 3-year
            // gap give 47.
            var score = (meaningful && x.Category == anchor.Category ? 100 : 0) + Words(x.Title).Count(tokens.Contains) * 20 + (yearGap < 10 ? 10 - yearGap : 0);
            return (Entry: x, Score: score);
        }).Where(x => x.Score >= 20).OrderByDescending(x => x.Score).ThenByDescending(x => x.Entry.Rating ?? 0).ThenBy(x => x.Entry.Key, StringComparer.Ordinal).Take(6).Select(x => x.Entry).ToArray();
        return new RelatedTitles(parts, similar);
    }
}
