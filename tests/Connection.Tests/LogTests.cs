/*
 * Checks the app's log as AppLogService writing through DailyLogFile, in a temporary folder named
 * afresh for each test instance. Entries go to a file named by the local date, and a second
 * DailyLogFile appends to the same file. Creating one removes dated files past the keep window. A
 * folder that cannot be written sets Problem and leaves the entries in memory. Flush followed by
 * ReadCurrent gives back the same folded text as ToText.
 */
using System.Text;
using iqToolPro.Services;

namespace Connection.Tests;

/// <summary>The app's log as Program.cs joins it: AppLogService writing through DailyLogFile.</summary>
public sealed class LogTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"iqlog-{Guid.NewGuid():N}");

    /// <summary>
    /// Dated(0) is today's file name and Dated(n) the name from n days back, in the same yyyy-MM-dd
    /// form that DailyLogFile uses.
    /// </summary>
    private string Dated(int daysBack) =>
        Path.Combine(_folder, $"iqToolPro-{DateTime.Now.Date.AddDays(-daysBack):yyyy-MM-dd}.log");

    [Fact]
    public void TheAppsLogIsWrittenToTheFileOfTheDay()
    {
        var log = new AppLogService(new DailyLogFile(_folder));

        log.LogInfo("iqToolPro started.");
        log.LogWarning("Connecting failed: no master.");

        var lines = File.ReadAllLines(Dated(0));
        Assert.Equal(2, lines.Length);
        // Each line has a timestamp to the millisecond, then the level padded to seven characters
        // plus a space, so "Info" is followed by four spaces and "Warning" by one, then the
        // message.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} Info    iqToolPro started\.$", lines[0]);
        Assert.EndsWith(" Warning Connecting failed: no master.", lines[1]);
    }

    [Fact]
    public void ARestartAppendsToTheSameDaysFile()
    {
        new DailyLogFile(_folder).Append("first run\n");
        var file = new DailyLogFile(_folder);

        file.Append("second run\n");

        var (name, bytes) = file.ReadCurrent()!.Value;
        Assert.Equal(Path.GetFileName(Dated(0)), name);
        Assert.Equal("first run\nsecond run\n"u8.ToArray(), bytes);
    }

    [Fact]
    public void FilesPastTheKeepWindowAreRemovedAtStart()
    {
        Directory.CreateDirectory(_folder);
        var other = Path.Combine(_folder, "iqToolPro-notes.log");
        // Files from 15 and 400 days back fall past the window and are deleted, while the file
        // from 14 days back is kept. A file whose name holds no date is left alone.
        foreach (var path in new[] { Dated(14), Dated(15), Dated(400), other })
            File.WriteAllText(path, "old");

        var file = new DailyLogFile(_folder);

        Assert.True(File.Exists(Dated(14)));
        Assert.False(File.Exists(Dated(15)));
        Assert.False(File.Exists(Dated(400)));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void AFolderThatCannotBeWrittenIsReportedAndTheLogKeptInMemory()
    {
        // A plain file at the folder's path means the folder cannot be created, so the entry is
        // kept only in Entries.
        File.WriteAllText(_folder, "a file where the folder should be");
        var file = new DailyLogFile(_folder);
        var log = new AppLogService(file);

        log.LogInfo("iqToolPro started.");

        Assert.Contains("cannot be written", file.Problem);
        Assert.Null(file.ReadCurrent());
        Assert.Single(log.Entries);
    }

    /// <summary>Save flushes the log, then hands out the day's file, which reads as the log's own text.</summary>
    [Fact]
    public void SaveHandsOutTheFoldedTextOfTheLog()
    {
        var file = new DailyLogFile(_folder);
        var log = new AppLogService(file);
        // The line break inside the message shows later as two indented lines under the entry.
        var failure = new IOException("no answer\r\nfrom the master");
        // Three identical exceptions fold into one entry plus a "repeated 2 more times" line, and
        // the two equal Info lines fold into one entry plus "1 more time".
        for (var i = 0; i < 3; i++)
            log.LogException("Reading the master's events failed", failure);
        log.LogInfo("Disconnected.");
        log.LogInfo("Disconnected.");

        log.Flush();
        var text = Encoding.UTF8.GetString(file.ReadCurrent()!.Value.Bytes);

        Assert.Equal(log.ToText(), text);
        var lines = text.Split(Environment.NewLine);
        Assert.EndsWith(" Error   Reading the master's events failed", lines[0]);
        Assert.Equal(["    System.IO.IOException: no answer", "    from the master"], lines[1..3]);
        Assert.StartsWith("    ... repeated 2 more times, the last at ", lines[3]);
        Assert.EndsWith(" Info    Disconnected.", lines[4]);
        Assert.StartsWith("    ... repeated 1 more time, the last at ", lines[5]);
        // The text ends with a newline, so the split leaves an empty last element.
        Assert.Equal("", lines[6]);
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        // Deletes the folder, or the plain file that one test put in its place; File.Delete does
        // nothing when no file is there.
        File.Delete(_folder);
    }
}
