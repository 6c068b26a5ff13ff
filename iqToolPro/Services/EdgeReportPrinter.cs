using Microsoft.JSInterop;

namespace iqToolPro.Services;

/// <summary>
/// Prints the report to PDF with Microsoft Edge and hands the file to the browser as a download.
/// </summary>
public sealed class EdgeReportPrinter(IJSRuntime js) : IReportPrinter
{
    public string Caption => "Save PDF report";

    public async Task DeliverAsync(string html, string fileName, CancellationToken ct = default)
    {
        var pdf = await EdgePdfPrinter.PrintAsync(html, ct);
        await js.InvokeVoidAsync("downloadFile", ct, fileName, "application/pdf", pdf);
    }
}
