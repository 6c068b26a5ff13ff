namespace iqToolPro.Services;

/// <summary>
/// Gives the finished report to whoever is looking at the page.
/// </summary>
public interface IReportPrinter
{
    /// <summary>
    /// Wording for the button that delivers the report.
    /// </summary>
    string Caption { get; }

    /// <summary>
    /// Hands the finished report html to the viewer under fileName. The same html is delivered
    /// whether the build is desktop or browser.
    /// </summary>
    Task DeliverAsync(string html, string fileName, CancellationToken ct = default);
}
