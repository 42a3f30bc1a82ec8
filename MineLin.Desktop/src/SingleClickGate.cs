namespace MineLin.Desktop;

public enum ClickAction
{
    TogglePlayback,
    ToggleFullscreen,
    ToggleCompact
}

/// <summary>
/// Single click vs double click on the picture. A single click toggles playback at once; a click
/// closer than bounceMs to the one before is dropped, and a double click that follows within
/// undoMs of a toggle asks for that toggle to be undone. Times are Environment.TickCount64 ms.
/// </summary>
internal sealed class SingleClickGate(long bounceMs, long undoMs)
{
    private long clicked = long.MinValue / 2;
    private long toggled = long.MinValue / 2;
    private bool pending;

    public void Click(long now)
    {
        pending = now - clicked >= bounceMs;
        clicked = now;
    }

    /// <summary>The actions of a burst of count presses: one press plays/pauses, two toggle
    /// fullscreen, three the mini window.</summary>
    public IEnumerable<ClickAction> Clicks(int count)
    {
        if (!pending) yield break;
        pending = false;
        if (count <= 1)
        {
            toggled = clicked;
            yield return ClickAction.TogglePlayback;
        }
        else yield return count == 2 ? ClickAction.ToggleFullscreen : ClickAction.ToggleCompact;
    }

    /// <summary>A double click cancels a pending click; true when a toggle already made by its
    /// first click must be undone.</summary>
    public bool DoubleClick(long now)
    {
        pending = false;
        var undo = now - toggled <= undoMs;
        toggled = long.MinValue / 2;
        return undo;
    }
}
