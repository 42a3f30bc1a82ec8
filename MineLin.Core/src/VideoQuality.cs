using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text;
using System;
using System.Runtime.CompilerServices;

namespace MineLin.Core;

public static partial class VideoQuality
{
    /// <summary>
    /// Applied per media item rather than engine-wide; "any" lets libVLC pick whichever hardware
    /// decoder is available and fall back to software.
    /// </summary>
    public const string DecodingOption = ":avcodec-hw=any";

    public static string[] EngineOptions() =>
    [
        "--quiet",
        "--no-video-title-show",
        "--no-video-on-top",
        // Deinterlacing stays in libVLC's auto mode (-1) and uses the
        // Yadif2x filter whenever it is engaged.
        "--deinterlace=-1",
        "--deinterlace-mode=yadif2x"
    ];

    /// <summary>
    /// Builds per-media options; a null subtitle language becomes "none", while a null audio
    /// language is passed through as an empty value.
    /// </summary>
    public static string[] MediaOptions(
        int bufferMs,
        string audioLanguage,
        string subtitleLanguage,
        int subtitleFontSize)
    {
        // The buffer is clamped to 500–10000 ms, so 200 becomes 500 and 30000 becomes 10000.
        return
        [
            $":network-caching={Math.Clamp(bufferMs, 500, 10000)}",
            ":http-user-agent=MineLin/0.2",
            DecodingOption,
            $":audio-language={audioLanguage}",
            $":sub-language={subtitleLanguage ?? "none"}",
            $":freetype-rel-fontsize={subtitleFontSize}"
        ];
    }

    /// <summary>
    /// libVLC's deinterlace log lines carry the filter diagnostic:
    /// <c>deinterlace 0, mode blend, is_needed 0</c>. Returns the setting,
    /// the mode and whether deinterlacing is needed; null for other lines.
    /// </summary>
    public static DeinterlaceState? ParseDeinterlaceLog(string message)
    {
        var match = DeinterlaceLine().Match(message);
        if (!match.Success)
            return null;

        // The pattern only admits an optional minus and digits, so parsing here cannot fail on
        // format; invariant culture keeps it locale-independent.
        var setting = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var mode = match.Groups[2].Value;
        // Any digit other than 0 counts as needed.
        var needed = match.Groups[3].Value != "0";
        return new DeinterlaceState(setting, mode, needed);
    }

    public sealed record DeinterlaceState(int Setting, string Mode, bool Needed);

    [GeneratedRegex(@"deinterlace (-?\d+), mode (\S+), is_needed (\d)")]
    private static partial Regex DeinterlaceLine();

    /// <summary>
    /// libVLC logs <c>Using OpenMAX OMX.bcm.video_decode.avc.decode for
    /// hardware decoding</c>; returns the decoder name or null.
    /// </summary>
    public static string? ParseHardwareLog(string message)
    {
        var match = HardwareLine().Match(message);
        // Trims the captured decoder name because the greedy group can pick up surrounding
        // whitespace.
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    [GeneratedRegex(@"Using (.+) for hardware decoding")]
    private static partial Regex HardwareLine();

    /// <summary>FourCC codes from libVLC arrive as 32-bit integers; unprintable bytes become spaces.</summary>
    public static string Fourcc(uint code)
    {
        // Bytes come out in machine order, so on little-endian hosts the low byte becomes the
        // first character.
        var bytes = BitConverter.GetBytes(code);
        var text = new string(bytes.Select(b => b is >= 32 and < 127 ? (char)b : ' ').ToArray()).Trim();
        // A code whose bytes are all unprintable trims to nothing and is shown as "?".
        return text.Length == 0 ? "?" : text;
    }

    /// <summary>Frame-rate rational as a readable float: 25000/1000 → 25.</summary>
    public static string FrameRate(uint num, uint den) =>
        num == 0 || den == 0 ? "?" : ((double)num / den).ToString("0.###", CultureInfo.InvariantCulture);
}
