using System.Text;
using System.Text.RegularExpressions;

namespace BellaLor.Core;

/// <summary>
/// The program's log: one line per event in <c>%LOCALAPPDATA%\BellaLor.Net\app.log</c>, read back by <see cref="Tail"/> for the
/// support bundle and the failure report. Writing never throws: a line that cannot be written is lost, nothing else.
/// </summary>
public static class AppLog
{
    // Serialises writes and reads within this process.
    private static readonly object Gate = new();

    // UTF-8 without a byte order mark, so the file is lines from its first byte on.
    private static readonly UTF8Encoding NoMark = new(false);

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLor.Net", "app.log");

    /// <summary>The version of the program writing the log.</summary>
    public static string Version => BuildInfo.Version;

    public static void Info(LogArea area, string message) => Write("INFO", area, message);

    public static void Warn(LogArea area, string message) => Write("WARN", area, message);

    /// <summary>An error, with the exception behind it when there is one; <paramref name="important"/> marks the line for a reader scanning the log.</summary>
    public static void Error(LogArea area, string message, Exception? error = null, bool important = false) =>
        Write(important ? "ERROR!" : "ERROR", area, error is null ? message : $"{message}: {error}");

    private static void Write(string level, LogArea area, string message)
    {
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z {level,-6} {area,-8} {message}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line, NoMark);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The last <paramref name="maxBytes"/> of the log; a line cut by the limit is left out whole. Empty when there is no log.
    /// </summary>
    public static string Tail(int maxBytes)
    {
        lock (Gate)
        {
            var end = ReadEnd(FilePath, maxBytes);
            var text = Encoding.UTF8.GetString(end);
            // Reaching the limit means the first line may have been cut: it starts after the first line break.
            if (end.Length >= maxBytes && text.IndexOf('\n') is var cut and >= 0)
                text = text[(cut + 1)..];
            return text;
        }
    }

    private static byte[] ReadEnd(string path, long maxBytes)
    {
        try
        {
            if (maxBytes <= 0 || !File.Exists(path)) return [];
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var take = (int)Math.Min(stream.Length, maxBytes);
            stream.Seek(-take, SeekOrigin.End);
            var buffer = new byte[take];
            stream.ReadExactly(buffer);
            return buffer;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    // A warning or an error line whose text speaks of a connection or a download.
    private static readonly Regex Trouble = new(
        @"^\S+ \S+Z (?:WARN|ERROR!?) .*(?:download|connect|network|server|offline|timed out|timeout|http|proxy|certificate|did not answer)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The last <paramref name="lines"/> warnings and errors about connections and downloads, oldest first, from the last
    /// 512 KB of the log.
    /// </summary>
    public static string ConnectionAndDownloadTrouble(int lines)
    {
        var found = Tail(512 * 1024).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => Trouble.IsMatch(l)).ToList();
        return string.Join(Environment.NewLine, found.Skip(Math.Max(0, found.Count - lines)));
    }

    /// <summary>
    /// A code as the log may show it: the first four characters, every later letter or digit as <c>*</c>, so a line can be
    /// matched to a code the user reads out without the log holding the code.
    /// </summary>
    public static string Masked(string code)
    {
        var text = (code ?? "").Trim();
        var masked = text.ToCharArray();
        for (var i = 4; i < masked.Length; i++)
            if (char.IsLetterOrDigit(masked[i])) masked[i] = '*';
        return new string(masked);
    }
}
