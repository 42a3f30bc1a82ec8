/*
 * Builds the home library's sections from movies, series and channels, with callbacks supplying
 * play and seen values, completion and options. Media is ranked by its played value, highest
 * first, and any entry matching the resume session is moved to the front.
 */
namespace MineLin.Core;

public sealed record HomeLibrary(
  Entry? Latest,
  IReadOnlyList<Entry> Continuing,
  IReadOnlyList<Entry> Series,
  IReadOnlyList<Entry> Channels,
  Entry? Completed);

public static class HomeLibraryRules
{
  public static HomeLibrary Build(
    IReadOnlyList<Entry> movies,
    IReadOnlyList<Entry> series,
    IReadOnlyList<Entry> channels,
    ResumeItem? session,
    bool resume,
    Func<Entry, long> played,
    Func<Entry, long> seen,
    Func<Entry, bool> finished,
    Func<Entry, bool> canContinue,
    Func<Entry, bool> watched,
    Func<Entry, IReadOnlyList<Entry>> options)
  {
    var media = movies.Concat(series).ToArray();
    // DistinctBy keeps each key's first entry, so ToDictionary does not throw when a key recurs
    // across the lists.
    var playedAt = media.Concat(channels).DistinctBy(x => x.Key).ToDictionary(x => x.Key, played);
    var seenAt = series.ToDictionary(x => x.Key, seen);
    var mediaHistory = media.Where(x => playedAt[x.Key] > 0).OrderByDescending(x => playedAt[x.Key]).ToArray();
    var pinned = session == null
      ? null
      : media.FirstOrDefault(x => options(x).Any(v => v.Key == session.Key || (session.ParentId.Length > 0 && v.IsSeries && v.Id == session.ParentId)));
    var history = (pinned == null
        ? mediaHistory
        : [pinned, .. mediaHistory])
      .DistinctBy(x => x.Key)
      .ToArray();
    var latest = history.FirstOrDefault(x => !finished(x));
    var seriesHistory = series.Where(x => seenAt[x.Key] > 0).OrderByDescending(x => seenAt[x.Key]).ToArray();
    var category = seriesHistory.FirstOrDefault()?.Category;
    return new(
      latest,
      resume ? mediaHistory.Where(x => x.Key != latest?.Key && canContinue(x)).Take(6).ToArray() : [],
      series.OrderByDescending(x => seenAt[x.Key]).ThenByDescending(x => category != null && x.Category == category).Take(6).ToArray(),
      channels.Where(watched).OrderByDescending(x => playedAt[x.Key]).Take(6).ToArray(),
      history.FirstOrDefault(x => x.Section == Section.Movies && finished(x)));
  }
}
