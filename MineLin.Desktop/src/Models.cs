using MineLin.Core;

namespace MineLin.Desktop;

/// <summary>One Home-page section: a title plus a reel of poster cards (a library or a sport).</summary>
public sealed record HomeShelf(string Label, IReadOnlyList<Entry> Entries);

/// <summary>One row in the TV-guide list — logo, number, title, and (for channels) what's on now.</summary>
public sealed record ChannelRow(
    Entry Entry, string Number, string Title, string Poster, string Now, bool Playing)
{
    /// <summary>
    /// True only when Now has text; an empty Now means no current programme to show, for
    /// episode-like or non-channel rows.
    /// </summary>
    public bool HasNow => Now.Length > 0;
}

/// <summary>One episode of an opened series.</summary>
public sealed record EpisodeRow(Entry Entry, string Label, string Title, bool Playing);
