/*
 * Formats log entries as text lines and collapses runs of entries with equal level, message and
 * detail, whatever their timestamps. A run becomes the first entry plus one "repeated N more
 * times" line. Add returns null while a run continues, and Flush emits and resets the pending
 * summary.
 */
using System;
using System.Text;
using LogString = System.String;

namespace iqToolPro.Services;

public sealed class LogText
{
    private LogEntry? _last;
    /// <summary>
    /// Counts entries after _last that matched it; _lastRepeat is the newest such timestamp.
    /// </summary>
    private int _repeats;
    private DateTime _lastRepeat;
    private const string Indent = "    ";

    public LogString? Add(LogEntry entry)
    {
        var last = _last;
        if (last != null && last.Level == entry.Level && last.Message == entry.Message && last.Detail == entry.Detail)
        {
            _repeats++;
            _lastRepeat = entry.Timestamp;
            return null;
        }
        _last = entry;
        // A differing entry closes the previous run first. For A, A, A, B, A prints, the next two
        // return null, then B returns "repeated 2 more times" followed by B.
        return Flush() + Format(entry);
    }

    public LogString Flush()
    {
        if (_repeats == 0)
            return "";
        var line = $"{Indent}... repeated {_repeats} more time{(_repeats == 1 ? "" : "s")}, " +
            $"the last at {_lastRepeat:yyyy-MM-dd HH:mm:ss.fff}{Environment.NewLine}";
        // _last is kept, so a matching entry after Flush starts a new count instead of printing
        // again.
        _repeats = 0;
        return line;
    }

    public static LogString Format(LogEntry entry)
    {
        var sb = new StringBuilder()
            .Append(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ')
            .Append(entry.Level.ToString().PadRight(7)).Append(' ')
            .Append(entry.Message).Append(Environment.NewLine);
        if (entry.Detail != null && entry.Detail.Length > 0)
            foreach (var line in entry.Detail.Split('\n'))
                sb.Append(Indent).Append(line.TrimEnd('\r')).Append(Environment.NewLine);
        return sb.ToString();
    }
}
