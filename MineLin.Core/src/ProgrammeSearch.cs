/*
 * Searches today's programme guide for titles containing a query. Find folds the query and each
 * title with SearchText.Fold, keeps programmes that overlap the local calendar day, drops
 * duplicates by channel, start and title, and returns at most 100 matches ordered by start.
 */
namespace MineLin.Core;

public static class ProgrammeSearch
{
    public static IReadOnlyList<ProgrammeMatch> Find(IEnumerable<Entry> channels, IReadOnlyDictionary<string, IReadOnlyList<Programme>> guide, string query, DateTimeOffset now, bool includePastToday = true)
    {
        var needle = SearchText.Fold(query);
        // A query that folds to under two characters yields no matches.
        if (needle.Length < 2) return Array.Empty<ProgrammeMatch>();
        var today = now.ToLocalTime().Date;
        var start = new DateTimeOffset(today, TimeZoneInfo.Local.GetUtcOffset(today));
        // Each midnight gets its own UTC offset, so the day bounds stay correct on a
        // daylight-saving day.
        var end = new DateTimeOffset(today.AddDays(1), TimeZoneInfo.Local.GetUtcOffset(today.AddDays(1)));
        return channels.SelectMany(channel => (guide.GetValueOrDefault(channel.Id) ?? Array.Empty<Programme>())
                .Where(p => p.Start < end && p.End > start
                    && (includePastToday || p.End > now)
                    && SearchText.Fold(p.Title).Contains(needle))
                .Select(p => new ProgrammeMatch(channel, p)))
            .DistinctBy(x => (x.Channel.Id, x.Programme.Start, x.Programme.Title))
            .OrderBy(x => x.Programme.Start).Take(100).ToArray();
    }
}

public sealed record Programme(string Title, string Description, DateTimeOffset Start, DateTimeOffset End)
{
    /// <summary>
    /// Local clock times shown in lists, e.g. "20:00–21:30".
    /// </summary>
    public string Time => $"{Start.ToLocalTime():HH:mm}–{End.ToLocalTime():HH:mm}";
}

public sealed record ProgrammeMatch(Entry Channel, Programme Programme);
