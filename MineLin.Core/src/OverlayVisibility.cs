namespace MineLin.Core;

/// <summary>
/// The overlay shows on any activity, then hides after a delay that
/// restarts on every activity. Hiding is suppressed while pinned.
/// </summary>
public sealed class OverlayVisibility
{
    private long lastActivity;

    /// <summary>
    /// Times are caller-supplied milliseconds; the default hides after 3 s without activity.
    /// </summary>
    public OverlayVisibility(long hideAfterMs = 3000) => HideAfterMs = hideAfterMs;

    public bool Visible { get; private set; }

    public long HideAfterMs { get; }

    /// <summary>Records activity; true when the overlay must be shown now.</summary>
    public bool Activity(long now)
    {
        lastActivity = now;
        // Reports true only on the hidden-to-visible transition, so repeated activity does not
        // re-show.
        var shown = !Visible;
        Visible = true;
        return shown;
    }

    /// <summary>Periodic check; true when the overlay must be hidden now.</summary>
    public bool Tick(long now, bool pinned)
    {
        if (pinned)
        {
            // Pinning refreshes the activity time, so after unpinning the full delay runs again
            // instead of hiding at once.
            lastActivity = now;
            return false;
        }

        if (!Visible || now - lastActivity < HideAfterMs)
            return false;

        Visible = false;
        return true;
    }

    public void Reset()
    {
        Visible = false;
        lastActivity = 0;
    }
}
