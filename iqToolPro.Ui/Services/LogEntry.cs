namespace iqToolPro.Services;

/// <summary>A single log record.</summary>
public sealed record LogEntry(DateTime Timestamp, LogLevel Level, string Message, string? Detail);
