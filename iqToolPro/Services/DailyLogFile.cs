using System.Diagnostics;
using System.Text;

namespace iqToolPro.Services;

/// <summary>
/// The logbook on disk: iqToolPro-yyyy-MM-dd.log in one folder, a new file at
/// midnight, files older than the keep window deleted at startup. A failing
/// write is swallowed and announced through Problem - the log keeps
/// collecting in memory, and every later line is tried again anyway, so a
/// file that unlocks is used again without a restart. The file is locked
/// only around the short append, so the same file can be read or handed out
/// while the service is running.
/// </summary>
public sealed class DailyLogFile : ILogFile
{
    /// <summary>
    /// The default folder is "log", beside the application's files.
    /// </summary>
    public DailyLogFile()
        : this(Path.Combine(AppContext.BaseDirectory, "log"))
    {
    }

    public DailyLogFile(string folder)
    {
        Folder = folder;
        // A folder that cannot be created or cleaned only sets Problem. Construction never throws,
        // and Append still tries each line.
        try
        {
            Directory.CreateDirectory(folder);
            RemoveOld(folder, KeepDays);
        }
        catch (Exception ex)
        {
            Problem = $"The log folder {folder} cannot be written ({ex.Message}); the log is kept in memory only.";
        }
    }

    public string Folder { get; }

    /// <summary>
    /// With 14, the cutoff is today minus 14 days. A file dated 14 days back is kept, and one dated
    /// 15 days back is deleted at the next start.
    /// </summary>
    public int KeepDays => 14;

    public string? Problem { get; private set; }

    // The local date at the call, so a new file starts at midnight.
    private string CurrentPath =>
        Path.Combine(Folder, $"{Prefix}{DateTime.Now:yyyy-MM-dd}.log");

    private readonly object _lock = new();

    public void Append(string text)
    {
        // Append and ReadCurrent are serialised on this instance, so a read never sees half of an
        // append.
        lock (_lock)
        {
            try
            {
                // AppendAllText creates the file when it is missing and closes it after each call,
                // which keeps it unlocked between lines.
                File.AppendAllText(CurrentPath, text, Utf8);
                // Problem is cleared on success, so the warning disappears once the file is
                // writable again.
                Problem = null;
            }
            catch (Exception ex)
            {
                Problem = $"The log file in {Folder} cannot be written ({ex.Message}); the log is kept in memory only.";
            }
        }
    }

    public (string Name, byte[] Bytes)? ReadCurrent()
    {
        lock (_lock)
        {
            var path = CurrentPath;
            // Returns null when nothing has been written yet today.
            if (!File.Exists(path))
                return null;

            // Shared reading: the service keeps appending to the same file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return (Path.GetFileName(path), memory.ToArray());
        }
    }

    public void OpenFolder()
    {
        Directory.CreateDirectory(Folder);
        Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
    }

    private const string Prefix = "iqToolPro-";

    /// <summary>
    /// No byte-order mark is written, so appended text carries only the lines.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private static void RemoveOld(string folder, int keepDays)
    {
        var cutoff = DateTime.Now.Date.AddDays(-keepDays);
        foreach (var path in Directory.EnumerateFiles(folder, Prefix + "*.log"))
        {
            // This is the part after the prefix. A name that is not exactly yyyy-MM-dd fails
            // TryParseExact and is never deleted.
            var stamp = Path.GetFileNameWithoutExtension(path)[Prefix.Length..];
            if (DateTime.TryParseExact(stamp, "yyyy-MM-dd", null,
                    System.Globalization.DateTimeStyles.None, out var day) && day < cutoff)
            {
                try { File.Delete(path); }
                catch { /* gone already, or locked - tried again at the next start */ }
            }
        }
    }
}
