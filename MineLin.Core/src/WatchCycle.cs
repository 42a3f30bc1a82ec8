using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLin.Core;

public sealed record PlayedRange(long Start, long End);

/// <summary>
/// A movie or episode counts one play once ≥90% of its duration has been
/// played in steps of at most 3.5s. Ranges are bounded by the video timeline,
/// so restarting from 0:00 never adds duration. A counted cycle starts over
/// when playback begins again near the start.
/// </summary>
public sealed record WatchCycle(
    int Count = 0,
    bool Counted = false,
    IReadOnlyList<PlayedRange>? Ranges = null)
{
    /// <summary>
    /// Ranges are kept merged and non-overlapping, so the sum is real coverage.
    /// </summary>
    public long Covered => (Ranges ?? Array.Empty<PlayedRange>())
        .Sum(x => x.End - x.Start);

    public WatchCycle Begin(long position, long duration)
    {
        // Only a counted cycle resets, and only if playback starts within 30 s or the first 5% of
        // the title, whichever is smaller: for 10 min that is 30 s.
        if (!Counted || duration <= 0 ||
            position > Math.Min(30000, duration / 20))
            return this;
        return this with { Counted = false, Ranges = [] };
    }

    public WatchCycle Record(long start, long end, long duration)
    {
        // Steps longer than 3.5 s are treated as seeks and ignored rather than counted as watched.
        if (Counted || duration <= 0 || start < 0 || end <= start ||
            end - start > 3500)
            return this;
        var added = new PlayedRange(
            Math.Min(start, duration), Math.Min(end, duration));
        if (added.End <= added.Start)
            return this;

        var ranges = new List<PlayedRange>();
        // Sorting by start and merging overlapping or touching ranges: (0,3000) and (3000,6000)
        // become (0,6000).
        foreach (var item in (Ranges ?? Array.Empty<PlayedRange>()).Append(added)
            .OrderBy(x => x.Start))
        {
            if (ranges.Count > 0 && item.Start <= ranges[^1].End)
                ranges[^1] = ranges[^1] with {
                    End = Math.Max(ranges[^1].End, item.End)
                };
            else ranges.Add(item);
        }
        // For a 100 s title, 90 s of merged coverage counts one play and closes the cycle.
        var counted = ranges.Sum(x => x.End - x.Start) / (double)duration >= 0.9;
        // Keeps at most the 200 longest ranges, then restores start order for the next merge.
        return new WatchCycle(counted ? Count + 1 : Count, counted,
            ranges.OrderByDescending(x => x.End - x.Start).Take(200)
                .OrderBy(x => x.Start).ToArray());
    }
}

/// <summary>
/// Resume-position rules: a saved position is resumed only after enough
/// playback, and not inside the credits (the last 10%, at most 5 min),
/// where playback restarts from 0:00.
/// </summary>
public static class ResumeRules
{
    /// <summary>
    /// Required playback is a fifth of the duration, between 5 s and 10 min; an unknown duration
    /// needs the full 10 min.
    /// </summary>
    public static long MinimumPlayed(long duration) =>
        duration <= 0 ? 600000 : Math.Min(600000, Math.Max(5000, duration / 5));

    /// <summary>
    /// Credits are the last 10%, capped at 5 min: a 20 min title starts them at 18 min, a 2 h title
    /// at 1 h 55 min.
    /// </summary>
    public static bool AtCredits(long position, long duration) =>
        duration > 0 &&
        position >= duration - Math.Min(300000, Math.Max(1, duration / 10));

    public static long Position(long saved, long duration, long played)
    {
        if (saved <= 0)
            return 0;
        if (played < MinimumPlayed(duration))
            return 0;
        return AtCredits(saved, duration) ? 0 : saved;
    }
}
