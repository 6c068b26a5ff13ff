/*
 * Keeps timestamped log entries in memory under a lock. When a log file is given, it also writes
 * them out through a LogText, which folds runs of identical entries into one summary line.
 * LogChanged is raised after each add or clear. Flush writes any pending repeat summary to the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace iqToolPro.Services;

public sealed class AppLogService
{
    private readonly List<LogEntry> _entries = new();
    private readonly object _lock = new();
    private readonly LogText _text = new();

    public AppLogService(ILogFile? file = null) => File = file;

    public ILogFile? File { get; }

    public IReadOnlyList<LogEntry> Entries
    {
        // Returns a copy, so callers can walk it while other threads keep logging.
        get { lock (_lock) return [.. _entries]; }
    }

    public event Action? LogChanged;

    public void LogInfo(string message) => Add(LogLevel.Info, message, null);

    public void LogWarning(string message) => Add(LogLevel.Warning, message, null);

    public void LogError(string message) => Add(LogLevel.Error, message, null);

    public void LogException(string message, Exception ex) => Add(LogLevel.Error, message, ex.ToString());

    private void Add(LogLevel level, string message, string? detail)
    {
        var entry = new LogEntry(DateTime.Now, level, message, detail);
        lock (_lock)
        {
            _entries.Add(entry);
            if (File != null)
            {
                // A null block means the entry repeats the previous one. It is only counted here,
                // and the count reaches the file on the next differing entry or on Flush.
                var block = _text.Add(entry);
                if (block != null)
                    File.Append(block);
            }
        }
        // Raised after the lock is released, so handlers that read Entries don't block on it.
        LogChanged?.Invoke();
    }

    public void Flush()
    {
        lock (_lock)
        {
            if (File == null)
                return;
            var block = _text.Flush();
            if (block.Length > 0)
                File.Append(block);
        }
    }

    public string ToText()
    {
        // A fresh LogText folds repeats for this export alone and leaves the file writer's pending
        // count untouched.
        var text = new LogText();
        var sb = new StringBuilder();
        foreach (var entry in Entries)
            sb.Append(text.Add(entry));
        return sb.Append(text.Flush()).ToString();
    }

    public void Clear()
    {
        // _text is not reset, so an entry equal to the last one written is still folded after a
        // clear.
        lock (_lock)
            _entries.Clear();
        LogChanged?.Invoke();
    }
}
