using System.Diagnostics;
using System.Text;

namespace iqToolPro.Services;

/// <summary>
/// Renders a PDF with Microsoft Edge, which ships with Windows: a hidden page is
/// loaded and printed with --print-to-pdf, and the file Edge writes is the PDF.
/// </summary>
public static class EdgePdfPrinter
{
    /// <summary>The ceiling on a printing run: a wedged Edge must not hang a report forever.</summary>
    private static readonly TimeSpan PrintTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long the PDF may take to be complete once Edge has exited.</summary>
    private static readonly TimeSpan FileTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Where Edge is installed: Program Files (x86) first, then Program Files,
    /// then the user's local application data.
    /// </summary>
    public static string? FindEdge()
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        };

        // GetFolderPath returns an empty string for a folder this system does not have, and those
        // roots are skipped. The result is null when no msedge.exe is found.
        return roots
            .Where(root => root.Length > 0)
            .Select(root => Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe"))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Prints the page and hands back the PDF bytes.
    /// </summary>
    public static async Task<byte[]> PrintAsync(string html, CancellationToken ct = default)
    {
        var edge = FindEdge()
            ?? throw new InvalidOperationException("Microsoft Edge was not found. The PDF is printed with Edge, which Windows normally includes.");

        // A fresh folder per call means parallel prints never share the page, the PDF or the Edge
        // profile.
        var work = Path.Combine(Path.GetTempPath(), "iqToolPro-report-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var page = Path.Combine(work, "report.html");
            var pdf = Path.Combine(work, "report.pdf");
            await File.WriteAllTextAsync(page, html, new UTF8Encoding(false), ct);

            var start = new ProcessStartInfo(edge)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            start.ArgumentList.Add("--headless=new");
            start.ArgumentList.Add("--disable-gpu");
            start.ArgumentList.Add("--no-first-run");
            start.ArgumentList.Add("--no-default-browser-check");
            start.ArgumentList.Add("--no-pdf-header-footer");
            // A private profile keeps this run from being handed to an Edge the user already has
            // open, which would return at once without printing.
            start.ArgumentList.Add("--user-data-dir=" + Path.Combine(work, "profile"));
            start.ArgumentList.Add("--print-to-pdf=" + pdf);
            start.ArgumentList.Add(new Uri(page).AbsoluteUri);

            // ArgumentList quotes each entry by itself, so paths with spaces need no hand quoting.
            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("Edge could not be started from " + edge + ".");

            // The wait ends when the caller cancels or after PrintTimeout, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(PrintTimeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // Leaving a wedged Edge running would keep its folder locked.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }

                // Caller cancellation surfaces as OperationCanceledException. Only the timeout
                // becomes a TimeoutException.
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException($"Edge did not print the report within {PrintTimeout.TotalSeconds:0} s.");
            }

            // The exit code of msedge is not trusted on its own: a run that did write the file
            // is good, one that did not is a failure whatever the code says.
            return await ReadWhenCompleteAsync(pdf, process.ExitCode, ct);
        }
        finally
        {
            // This runs on success, failure, timeout and cancellation alike.
            await DeleteAsync(work);
        }
    }

    /// <summary>
    /// Two reads in a row at the same length count as written, so a file that is still
    /// being written is not handed over.
    /// </summary>
    private static async Task<byte[]> ReadWhenCompleteAsync(string pdf, int exitCode, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + FileTimeout;
        long last = -1;

        // The file is polled every 250 ms for up to FileTimeout, about 40 checks. The earliest
        // return is on the second check.
        while (DateTime.UtcNow < deadline)
        {
            var length = File.Exists(pdf) ? new FileInfo(pdf).Length : 0;
            // A missing or empty file reads as length 0 and is never accepted.
            if (length > 0 && length == last)
            {
                return await File.ReadAllBytesAsync(pdf, ct);
            }

            last = length;
            // Cancellation by the caller ends the wait with OperationCanceledException.
            await Task.Delay(250, ct);
        }

        throw new InvalidOperationException($"Edge produced no PDF (exit code {exitCode}).");
    }

    /// <summary>
    /// The work folder may still be locked shortly after msedge exits, so a delete that
    /// fails is retried and, failing that, left to the next Temp cleanup.
    /// </summary>
    private static async Task DeleteAsync(string folder)
    {
        // Up to 10 attempts are made 300 ms apart, about 3 s in all. If every one fails, the
        // folder is left in place and no error is raised.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // No token is passed, so cleanup still waits after the caller has cancelled.
                await Task.Delay(300);
            }
        }
    }
}
