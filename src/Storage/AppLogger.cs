namespace Scribe0_WinUI_App.Storage;

using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Plain-text log, one file a day under <see cref="LogDirectory"/>, one line an entry. Writes
/// are serialised by a lock, so the audio thread, the decoder and the UI can all log at once.
/// Logging never throws: a failed write is dropped rather than taking the caller down with it.
/// </summary>
public static class AppLogger
{
    private static readonly object WriteLock = new();

    /// <summary>
    /// %LOCALAPPDATA%\Scribe0\logs unless the app start or a test points it elsewhere.
    /// </summary>
    public static string LogDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Scribe0", "logs");

    /// <summary>
    /// Today's file; a new one starts at local midnight.
    /// </summary>
    public static string CurrentLogFilePath =>
        Path.Combine(LogDirectory, $"scribe0-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Info(string message, params (string Key, string? Value)[] fields)
        => Write("INFO", message, null, fields);

    public static void Warning(string message, params (string Key, string? Value)[] fields)
        => Write("WARN", message, null, fields);

    public static void Error(string message, Exception ex, params (string Key, string? Value)[] fields)
        => Write("ERROR", message, ex, fields);

    /// <summary>
    /// The last <paramref name="maxEntries"/> entries of today's log, oldest first, or "" when
    /// there are none.
    /// </summary>
    public static string ReadRecent(int maxEntries)
    {
        var path = CurrentLogFilePath;
        if (!File.Exists(path))
        {
            return string.Empty;
        }

        var lines = new List<string>();
        lock (WriteLock)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (reader.ReadLine() is { } line)
            {
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
            }
        }

        return string.Join(Environment.NewLine, lines.TakeLast(Math.Max(0, maxEntries)));
    }

    private static void Write(string level, string message, Exception? ex, (string Key, string? Value)[] fields)
    {
        var line = new StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(' ').Append(level).Append(' ').Append(OneLine(message));
        foreach (var (key, value) in fields)
        {
            line.Append(" | ").Append(key).Append('=').Append(OneLine(value ?? string.Empty));
        }
        if (ex is not null)
        {
            line.Append(" | exception=").Append(OneLine($"{ex.GetType().Name}: {ex.Message}"));
        }

        try
        {
            lock (WriteLock)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(CurrentLogFilePath, line.Append('\n').ToString(), Encoding.UTF8);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Line breaks inside a value would split one entry over several lines, so they become spaces.
    /// </summary>
    private static string OneLine(string text) => text.Replace("\r", " ").Replace("\n", " ");
}
