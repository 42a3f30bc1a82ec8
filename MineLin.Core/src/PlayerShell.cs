namespace MineLin.Core;

/// <summary>
/// Classifies why a source failed, so authentication failures can be told apart from network ones.
/// </summary>
public enum SourceError
{
    Other,
    Network,
    Authentication
}

/// <summary>
/// A failure with a message fit to show the user, and the reason behind it.
/// </summary>
public sealed class SourceException(string message, SourceError reason = SourceError.Other) : Exception(message)
{
    public SourceError Reason { get; } = reason;
}

/// <summary>
/// Catalogue section.
/// </summary>
public enum Section
{
    Live,
    Movies,
    Series
}

/// <summary>
/// Player transport-bar actions.
/// </summary>
public enum PlayerAction
{
    None,
    TogglePause,
    SeekBack,
    SeekForward,
    VolumeUp,
    VolumeDown,
    Mute,
    Fullscreen,
    Subtitles,
    Info,
    ChannelUp,
    ChannelDown,
    Next,
    Previous,

    LastChannel,
    ListPanel,
    GuidePanel,
    Escape
}

/// <summary>
/// Ordered from innermost to outermost: each escape undoes the nearest open layer before leaving
/// the player.
/// </summary>
public enum EscapeStep
{
    ClosePanel,
    CloseInfo,
    ExitFullscreen,
    LeavePlayer
}
