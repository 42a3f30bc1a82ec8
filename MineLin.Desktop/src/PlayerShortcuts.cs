using MineLin.Core;

namespace MineLin.Desktop;

/// <summary>The player's keys, as the tooltips and menu gestures state them.</summary>
internal static class PlayerShortcuts
{
    /// <summary>Maps a key name (Avalonia's, with Enter, PageUp, PageDown, Back, Escape) to an action;
    /// keys for channels act only on live TV.</summary>
    public static PlayerAction Map(string key, bool live, bool shift, bool ctrlOrAlt)
    {
        if (ctrlOrAlt) return key == "Z" ? PlayerAction.Subtitles : PlayerAction.None;
        if (shift) return key switch { "N" => PlayerAction.Next, "P" => PlayerAction.Previous, _ => PlayerAction.None };
        return key switch
        {
            "Space" => PlayerAction.TogglePause,
            "Left" => PlayerAction.SeekBack,
            "Right" => PlayerAction.SeekForward,
            "Up" => PlayerAction.VolumeUp,
            "Down" => PlayerAction.VolumeDown,
            "M" => PlayerAction.Mute,
            "F" or "F11" => PlayerAction.Fullscreen,
            "I" => PlayerAction.Info,
            "PageUp" when live => PlayerAction.ChannelUp,
            "PageDown" when live => PlayerAction.ChannelDown,
            "Back" when live => PlayerAction.LastChannel,
            "Enter" => PlayerAction.ListPanel,
            "G" when live => PlayerAction.GuidePanel,
            "Escape" => PlayerAction.Escape,
            _ => PlayerAction.None
        };
    }

    /// <summary>The digit a key types ("D7", "NumPad7" give 7), or -1.</summary>
    public static int Digit(string key)
    {
        var digit = key.StartsWith("NumPad") ? key[6..] : key.StartsWith('D') ? key[1..] : "";
        return digit.Length == 1 && char.IsAsciiDigit(digit[0]) ? digit[0] - '0' : -1;
    }

    /// <summary>The volume one step up or down, kept within 0–100.</summary>
    public static double Volume(double current, int direction, double step) => Math.Clamp(current + direction * step, 0, 100);
}
