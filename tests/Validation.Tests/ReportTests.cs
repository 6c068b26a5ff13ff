/*
 * Tests the report helpers without a master. DataStorageComparison parses the master's index list
 * and sorts each address into a match category. ValidationReport turns a ValidationTabState into
 * HTML and a PDF file name. FinishedRun builds one fixed run, with a pass, a fail, a skip and a
 * case with no result, which both report tests share.
 */
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using iqToolPro.Services;

namespace Validation.Tests;

public sealed class ReportTests
{
    [Fact]
    public void DataStorageComparison_NamesEachAddressByHowItCompares()
    {
        DataStorageAddress a = new(64, 0), b = new(65, 0), c = new(66, 0), d = new(67, 1), stray = new(70, 0), stray2 = new(68, 0);
        // Big-endian indexes, a subindex each, ended by index 0.
        var listed = DataStorageComparison.ParseIndexList([0, 64, 0, 0, 65, 0, 0, 66, 0, 0, 67, 1, 0, 0, 0, 0, 99, 0]);
        Assert.Equal([a, b, c, d], listed);
        var expected = new Dictionary<DataStorageAddress, byte[]> { [a] = [1], [b] = [2], [c] = [3] };
        var actual = new Dictionary<DataStorageAddress, byte[]> { [a] = [1], [b] = [9], [d] = [4], [stray] = [5], [stray2] = [6] };

        var lines = DataStorageComparison.Compare(listed, expected, actual);

        // Listed addresses come first, in list order. d is listed but has no expected value, so it
        // is NotRead. Addresses found only in actual follow as Unlisted, here stray2 (index 68)
        // before stray (index 70).
        Assert.Equal([(a, DataStorageMatch.Same), (b, DataStorageMatch.Different), (c, DataStorageMatch.Missing),
            (d, DataStorageMatch.NotRead), (stray2, DataStorageMatch.Unlisted), (stray, DataStorageMatch.Unlisted)],
            lines.Select(line => (line.Address, line.Match)));
        Assert.False(DataStorageComparison.Agree(lines));
        Assert.True(DataStorageComparison.Agree(DataStorageComparison.Compare([a], expected, new Dictionary<DataStorageAddress, byte[]> { [a] = [1] })));
    }

    private static ValidationTabState FinishedRun()
    {
        // A fixed UTC start makes the printed times, the +00:00 offset and the file name
        // predictable.
        var started = new DateTimeOffset(2026, 1, 2, 12, 0, 0, TimeSpan.Zero);
        var tab = new ValidationTabState
        {
            Cases =
            [
                new() { Id = "a", Group = ValidationGroup.Identity, Title = "VendorID matches the description" },
                new() { Id = "b", Group = ValidationGroup.Identity, Title = "DeviceID <matches>" },
                new() { Id = "c", Group = ValidationGroup.NotExercised, Title = "Reset", SkipReason = "system command; never executed" },
                new() { Id = "d", Group = ValidationGroup.Identity, Title = "VendorName matches the description" },
            ],
            HasRun = true,
            RestoreFailed = true,
            Run = new ValidationRunInfo { Port = 1, FullRun = true, Started = started, Finished = started.AddSeconds(2) },
        };
        // Case d gets no result and is counted as not run. Case c has none either, but it is
        // reported as skipped with its SkipReason.
        tab.Results["a"] = new() { CaseId = "a", Outcome = ValidationOutcome.Pass, Message = "888" };
        tab.Results["b"] = new()
        {
            CaseId = "b", Outcome = ValidationOutcome.Fail, Message = "The device reports 1.", ErrorCode = SmiErrorCode.ParValGtLim,
            Steps = [new("read", "1")], RestoreFailed = true,
        };
        return tab;
    }


    [Fact]
    public void TheReportListsFailuresInFullAndEveryOtherCaseInOneLine()
    {
        var tab = FinishedRun();

        var html = ValidationReport.Build("Data Storage", tab, DateTimeOffset.Now);

        Assert.Contains("started 2026-01-02 12:00:00 +00:00, ended 2026-01-02 12:00:02 +00:00 (2.0 s)", html);
        Assert.Contains("1 passed", html);
        Assert.Contains("1 skipped", html);
        Assert.Contains("1 not run", html);
        Assert.Contains("Something was not restored.", html);
        Assert.Contains("<h2>Failed <span class=\"muted\">· 1</span></h2>", html);
        // The case title is HTML-encoded, so its angle brackets appear as entities.
        Assert.Contains("DeviceID &lt;matches&gt;", html);
        Assert.Contains("Error code: ParValGtLim (0x8031)", html);
        Assert.Contains("<h2>Warnings <span class=\"muted\">· 0</span></h2><p class=\"muted\">None.</p>", html);
        Assert.Contains("<td>Reset</td><td></td><td><span class=\"badge skipped\">skipped</span></td><td>system command; never executed</td>", html);
        // The name joins the suite name with its space made a hyphen, no-iodd, and the start date
        // and hour-minute.
        Assert.Equal("iqToolPro-validation-Data-Storage-no-iodd-20260102-1200.pdf", ValidationReport.FileName("Data Storage", tab));
    }

    [Fact]
    public async Task TheReportIsPrintedThroughTheEdgeStandIn_AndWithoutItThePrinterSaysWhy()
    {
        // With XDG_DATA_HOME on an empty folder, the first print finds no Edge. The old value is
        // put back in finally.
        var share = Directory.CreateTempSubdirectory().FullName;
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", share);
        try
        {
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => EdgePdfPrinter.PrintAsync("<p>report</p>"));
            Assert.StartsWith("Microsoft Edge was not found.", missing.Message);

            // Where the start script puts the stand-in.
            var folder = Directory.CreateDirectory(Path.Combine(share, "Microsoft", "Edge", "Application")).FullName;
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "edge", "msedge.exe"))) root = root.Parent!;
            File.CreateSymbolicLink(Path.Combine(folder, "msedge.exe"), Path.Combine(root.FullName, "stubs", "edge", "msedge.exe"));

            var pdf = await EdgePdfPrinter.PrintAsync(ValidationReport.Build("Parameters", FinishedRun(), DateTimeOffset.Now));

            Assert.Equal("%PDF"u8.ToArray(), pdf[..4]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            Directory.Delete(share, recursive: true);
        }
    }
}
