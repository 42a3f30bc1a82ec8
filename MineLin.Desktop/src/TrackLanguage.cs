using System.Text.RegularExpressions;

namespace MineLin.Desktop;

/// <summary>Guesses a track's language from the name LibVLC gives it ("Track 1 - [Polish]", "pol").</summary>
internal static partial class TrackLanguage
{
    public static bool ProbablyPolish(string? name) => name is not null && Polish().IsMatch(name);

    [GeneratedRegex(@"\b(pl|pol|polish|polsk\w*)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Polish();
}
