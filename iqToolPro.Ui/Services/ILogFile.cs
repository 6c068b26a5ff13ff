namespace iqToolPro.Services;

/// <summary>
/// Where app writes to disk, and the few answers the Advanced tab needs about it: where that is, how long to keep it,
/// and whether the last write failed.
/// </summary>
public interface ILogFile
{
    /// <summary>Absolute path of the log folder, shown on the Advanced tab.</summary>
    string Folder { get; }

    /// <summary>Days a file is kept for. Zero keeps everything.</summary>
    int KeepDays { get; }

    /// <summary>null when the last write went through.</summary>
    string? Problem { get; }

    /// <summary>
    /// Writes text to the log file. A failed write is reported through Problem, which goes back to
    /// null once a later write succeeds.
    /// </summary>
    void Append(string text);

    /// <summary>The current day's file by name, for offering it as a download.</summary>
    (string Name, byte[] Bytes)? ReadCurrent();

    /// <summary>Opens the folder where that is possible.</summary>
    void OpenFolder();
}
