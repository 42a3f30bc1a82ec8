/*
 * Appends exception text to logs/errors.log under the default data directory, replacing URL-like
 * text first. Writes are serialized by a lock, and the file is rotated to errors.log.old once it
 * grows past 1 MiB.
 */
using System.Text.RegularExpressions;

namespace MineLin.Desktop;

internal static partial class ErrorLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Matches a scheme such as http followed by :// and the run of non-whitespace after it, so
    /// each whole address becomes &lt;adres&gt;.
    /// </summary>
    [GeneratedRegex(@"[a-zA-Z][a-zA-Z0-9+.-]*://\S+")]
    private static partial Regex Address();
    internal static string Redact(string text) => Address().Replace(text, "<adres>");
    internal static void Write(Exception? error, string source)
    {
        if (error is null) return;
        try
        {
            string folder = Path.Combine(MainModel.DefaultDataDirectory(), "logs");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "errors.log");
            string line = $"{DateTimeOffset.Now:O} [{source}] {Redact(error.ToString())}{Environment.NewLine}";
            lock (Gate)
            {
                // Past 1,048,576 bytes the log is renamed over any earlier .old file, keeping at
                // most two files; the current line then starts a fresh log.
                if (File.Exists(file) && new FileInfo(file).Length > 1024 * 1024) File.Move(file, file + ".old", true);
                File.AppendAllText(file, line);
            }
        }
        catch (Exception logging) when (logging is IOException or UnauthorizedAccessException)
        {
            // Logging an error must never create a second failure.
        }
    }
}
