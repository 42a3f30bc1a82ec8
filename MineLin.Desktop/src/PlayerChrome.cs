using MineLin.Core;

namespace MineLin.Desktop;

/// <summary>
/// The player's chrome state: the overlay hides a while after the last activity, the cursor
/// sooner after the pointer stops (both kept while pinned), and the side panel's open tab.
/// Times are Environment.TickCount64 milliseconds.
/// </summary>
internal sealed class PlayerChrome(int overlayMs, int cursorMs)
{
    private OverlayVisibility overlay = new(overlayMs);
    private readonly OverlayVisibility cursor = new(cursorMs);
    private bool pointerInside;

    public bool OverlayVisible => overlay.Visible;
    public bool CursorHidden => pointerInside && !cursor.Visible;
    public string? Panel { get; private set; }

    /// <summary>Seconds the overlay stays after activity (the "controlsSeconds" preference).</summary>
    public int ControlsSeconds
    {
        get => (int)(overlay.HideAfterMs / 1000);
        set
        {
            var shown = overlay.Visible;
            overlay = new OverlayVisibility(value * 1000L);
            if (shown) overlay.Activity(Environment.TickCount64);
        }
    }

    /// <summary>Records activity; true when the overlay must be shown now.</summary>
    public bool Activity(long now) => overlay.Activity(now);

    /// <summary>Activity noted without a caller's clock (menus, the seek bar).</summary>
    public void Noted() => Activity(Environment.TickCount64);

    /// <summary>Pointer movement shows the overlay and the cursor; true when either comes back.</summary>
    public bool PointerMoved(long now)
    {
        var hidden = CursorHidden;
        pointerInside = true;
        cursor.Activity(now);
        return overlay.Activity(now) || hidden;
    }

    public void PointerLeft() => pointerInside = false;

    /// <summary>Periodic check; true when the overlay or the cursor must be hidden now.</summary>
    public bool Tick(long now, bool pinned) => overlay.Tick(now, pinned) | cursor.Tick(now, pinned);

    public void Reset()
    {
        overlay.Reset();
        cursor.Reset();
        pointerInside = false;
    }

    public void OpenPanel(string tab) => Panel = tab;
    public void ClosePanel() => Panel = null;

    /// <summary>Escape closes the nearest open layer: panel, picture info, fullscreen, then the player.</summary>
    public EscapeStep Escape(bool infoVisible, bool fullscreen)
    {
        if (Panel is not null)
        {
            Panel = null;
            return EscapeStep.ClosePanel;
        }
        return infoVisible ? EscapeStep.CloseInfo : fullscreen ? EscapeStep.ExitFullscreen : EscapeStep.LeavePlayer;
    }
}
