/*
 * Builds one tab's validation run as a self-contained HTML document with its stylesheet inline.
 * Build writes, in order, a metadata table, the outcome counts, a detail section for failed cases,
 * one for warnings, and a single table for everything else. Each case's outcome comes from
 * OutcomeOf, which looks the case's ID up in the tab's results; cases marked Heading are left out
 * of the counts and of every section. The tab's rows are turned into lookups from case ID and from
 * row key, so that each case can be named after its row and parent row and placed under its
 * section. Every string taken from the run, the device or the IODD goes through E before it is
 * appended.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace iqToolPro.Services;

/// <summary>
/// What a run is written out as: one tab, top to bottom, as a complete HTML document.
/// </summary>
public static class ValidationReport
{
    /// <summary>
    /// The version a report is stamped with.
    /// </summary>
    public static string ToolVersion => AppVersion.Commit is null
        ? AppVersion.Number
        : AppVersion.Number + " · commit " + AppVersion.Commit;

    /// <summary>
    /// The outcome of a case: its result's if it has one, otherwise skipped when it has a skip reason and not run when it has none.
    /// </summary>
    public static ValidationOutcome OutcomeOf(ValidationTabState tab, ValidationCase item) =>
        tab.Results.TryGetValue(item.Id, out var result)
            ? result.Outcome
            : item.SkipReason is not null ? ValidationOutcome.Skipped : ValidationOutcome.Pending;

    /// <summary>
    /// A file name that names the tab, the device and the minute the run started at. Reruns afterwards do not change the name, because it comes from the run's start.
    /// </summary>
    public static string FileName(string tabTitle, ValidationTabState tab)
    {
        // With no run, the current time is used, so the name then changes from one call to the
        // next. The invariant culture keeps the stamp in ASCII digits whatever the locale; 09:05
        // on the clock, for instance, ends the name in -0905.
        var at = (tab.Run?.Started ?? DateTimeOffset.Now).ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
        // "no-iodd" stands in the name both when nothing has run and when the run had no device.
        var device = tab.Run?.Device?.DisplayName ?? "no-iodd";
        var raw = $"iqToolPro-validation-{tabTitle}-{device}-{at}";
        // Each character that is invalid in a file name, and each whitespace character, becomes
        // '-' one for one, with no collapsing: a tab titled "Tab 1" and a device "A/B" give
        // "...-Tab-1-A-B-...".
        var safe = new string(raw.Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsWhiteSpace(c) ? '-' : c).ToArray());
        return safe + ".pdf";
    }

    /// <summary>
    /// The page rule and the break-inside rules shape printed output: A4 pages, with no case box
    /// and no list row split across a page break. The badge and case class names match what Css
    /// returns for each outcome.
    /// </summary>
    private const string Style = """
        @page { size: A4; margin: 14mm 12mm; }
        body { font-family: "Segoe UI", Arial, sans-serif; font-size: 9.5pt; color: #1b1f24; }
        h1 { font-size: 16pt; margin: 0 0 8pt; }
        h2 { font-size: 12pt; margin: 16pt 0 6pt; border-bottom: 1px solid #c8ccd0; padding-bottom: 2pt; }
        h3 { font-size: 10.5pt; margin: 2pt 0 3pt; }
        .muted { color: #5f6b76; font-weight: normal; }
        .small { font-size: 8pt; }
        .mono { font-family: Consolas, "Courier New", monospace; font-size: 8.5pt; word-break: break-all; }
        table { border-collapse: collapse; width: 100%; }
        th, td { text-align: left; vertical-align: top; padding: 2pt 5pt; }
        table.meta th { width: 24%; color: #5f6b76; font-weight: 600; }
        table.meta td, table.meta th { border-bottom: 1px solid #e3e6e8; }
        table.kv { margin: 4pt 0; width: auto; }
        table.kv caption { text-align: left; font-weight: 600; font-size: 8.5pt; color: #5f6b76; padding: 2pt 0; white-space: nowrap; }
        table.kv th, table.kv td { vertical-align: baseline; padding-top: 1pt; padding-bottom: 1pt; }
        table.kv th { font-weight: normal; color: #5f6b76; white-space: nowrap; min-width: 6.5em; padding-right: 12pt; }
        table.list thead th { border-bottom: 1px solid #9aa3ab; }
        table.list td { border-bottom: 1px solid #eceef0; }
        table.list tr { break-inside: avoid; }
        table.list tr.section td { background: #f1f3f5; font-weight: 600; padding-top: 5pt; }
        table.list tr.heading td { font-weight: 600; }
        .case { border-left: 3pt solid #c8ccd0; padding: 3pt 8pt; margin: 0 0 9pt; break-inside: avoid; }
        .case.fail { border-left-color: #dc3545; }
        .case.warning { border-left-color: #e0a800; }
        .case .where { font-size: 8pt; color: #5f6b76; text-transform: uppercase; letter-spacing: .03em; }
        .message { margin: 3pt 0; }
        .badge { display: inline-block; padding: 0 5pt; border-radius: 3pt; font-size: 8pt; font-weight: 600; color: #fff; }
        .badge.pass { background: #198754; }
        .badge.warning { background: #e0a800; color: #1b1f24; }
        .badge.fail { background: #dc3545; }
        .badge.skipped { background: #6c757d; }
        .badge.pending { background: #e3e6e8; color: #5f6b76; }
        .banner { padding: 5pt 8pt; border-radius: 3pt; }
        .banner.fail { background: #f8d7da; color: #58151c; }
        .summary .badge { margin-left: 6pt; }
        .summary .badge:first-child { margin-left: 0; }
        """;

    /// <summary>
    /// The generation time is passed in rather than read from the clock, so the output depends only
    /// on its arguments.
    /// </summary>
    public static string Build(string tabTitle, ValidationTabState tab, DateTimeOffset generated)
    {
        var html = new StringBuilder();
        html.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        // The title and the heading both carry the tab title, encoded each time it is used.
        html.Append("<title>").Append(E("Validation report — " + tabTitle)).Append("</title>");
        html.Append("<style>").Append(Style).Append("</style></head><body>");
        html.Append("<h1>Validation report <span class=\"muted\">· ").Append(E(tabTitle)).Append("</span></h1>");

        AppendHeader(html, tab, generated);
        AppendSummary(html, tab);

        // The row each case is shown in, by the case's ID.
        var rowOf = tab.Rows
            .SelectMany(row => row.Cases.Select(item => (item.Id, row)))
            .ToDictionary(pair => pair.Id, pair => pair.row);

        // The rows by key, so a row's parent can be named.
        var rowByKey = tab.Rows.ToDictionary(row => row.Key);

        // The two lookups above throw on a duplicate, so a case ID may sit in only one row and row
        // keys must be unique.
        var checks = tab.Cases.Where(item => !item.Heading).ToList();
        // Failures come before warnings. Each section is written even when it is empty, with its
        // count in the heading and "None." beneath.
        AppendDetails(html, tab, checks, rowOf, rowByKey, ValidationOutcome.Fail, "Failed");
        AppendDetails(html, tab, checks, rowOf, rowByKey, ValidationOutcome.Warning, "Warnings");
        // AppendOthers takes every non-heading case that is neither Fail nor Warning, so each
        // non-heading case appears in exactly one of the three sections.
        AppendOthers(html, tab, rowOf, rowByKey);

        html.Append("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Writes only the rows the run can fill; with no run the table holds the generation time, the
    /// tool version and a line saying nothing has run.
    /// </summary>
    private static void AppendHeader(StringBuilder html, ValidationTabState tab, DateTimeOffset generated)
    {
        var run = tab.Run;
        html.Append("<table class=\"meta\">");
        Meta(html, "Report generated", Time(generated));
        Meta(html, "iqToolPro", ToolVersion);

        if (run?.Master is { } master)
        {
            // The master's VendorID is shown in four hex digits and its MasterID in eight, and the
            // serial port is added only when the run recorded one.
            Meta(html, "Master",
                 $"{VendorIdLookup.Resolve(master.VendorId)} (VendorID 0x{master.VendorId:X4}) · MasterID 0x{master.MasterId:X8} · {master.MaxNumberOfPorts} port(s)"
                     + (run.MasterSerialPort is { } serial ? " · on " + serial : ""));
        }

        if (run is not null)
        {
            // The port number is formatted with the invariant culture, like every other number in
            // the header.
            Meta(html, "Port", run.Port.ToString(CultureInfo.InvariantCulture));
        }

        if (run?.Device is { } device)
        {
            var identity = device.Identity;
            // The IDs are shown in hex and in decimal; a DeviceID of 298, for example, reads
            // "0x00012A = 298".
            Meta(html, "Device",
                 $"{device.DisplayName} · {identity.VendorName} (VendorID 0x{identity.VendorId:X4} = {identity.VendorId}) · "
                     + $"DeviceID 0x{identity.DeviceId:X6} = {identity.DeviceId}");

            // The IODD file, its version and release date, and where it came from.
            var source = new List<string>();
            if (device.SourcePath is { } path)
            {
                source.Add(Path.GetFileName(path));
            }

            if (device.DocumentInfo.Version is { } version)
            {
                source.Add("version " + version);
            }

            if (device.DocumentInfo.ReleaseDate is { } released)
            {
                source.Add("released " + released);
            }

            // The origin is added only when it does not already match one of the entries, ignoring
            // case, so an origin equal to the file name is not shown twice.
            if (run.IoddOrigin is { } origin && !source.Contains(origin, StringComparer.OrdinalIgnoreCase))
            {
                source.Add(origin);
            }

            // The IODD row is written whenever there is a device, with a dash when neither file
            // name, version, release date nor origin is known.
            Meta(html, "IODD", source.Count > 0 ? string.Join(" · ", source) : "—");
        }

        // The property pattern needs both IDs to be non-null; a half-known pair writes no row.
        if (run is { VendorId: { } seenVendor, DeviceId: { } seenDevice })
        {
            Meta(html, "Device on the port",
                 $"VendorID 0x{seenVendor:X4}, DeviceID 0x{seenDevice:X6}, as PortStatus reported it");
        }

        if (run is null)
        {
            Meta(html, "Run", "nothing has run on this tab");
        }
        else
        {
            // Three wordings: no full run means the times are those of single reruns; a full run
            // with an end time shows the end and how long it took; a full run without one is
            // marked as still running.
            var whenItRan = !run.FullRun
                ? "Start was not pressed; single cases rerun from " + Time(run.Started)
                : "started " + Time(run.Started)
                    + (run.Finished is { } finished ? $", ended {Time(finished)} ({Duration(finished - run.Started)})" : ", still running when this report was made");
            Meta(html, "Run", whenItRan);
            // The reruns row appears only after a full run, with at least one rerun and a recorded
            // time for the last.
            if (run.FullRun && run.Reruns > 0 && run.LastRerun is { } lastRerun)
            {
                Meta(html, "Reruns", $"{run.Reruns} rerun(s) after the run, the last at {Time(lastRerun)} — their results replace the run's");
            }
        }

        html.Append("</table>");
    }

    private static void Meta(StringBuilder html, string label, string value)
    {
        // Both the label and the value are encoded, since values carry names and text read from
        // the device and the IODD.
        html.Append("<tr><th>").Append(E(label)).Append("</th><td>").Append(E(value)).Append("</td></tr>");
    }

    private static void AppendSummary(StringBuilder html, ValidationTabState tab)
    {
        // The four badges for pass, warning, fail and skipped are always written, even at zero;
        // the not-run badge appears only when its count is above zero.
        html.Append("<h2>Summary</h2><p class=\"summary\">");
        Badge(html, ValidationOutcome.Pass);
        html.Append(' ').Append(Count(ValidationOutcome.Pass)).Append(" passed ");
        Badge(html, ValidationOutcome.Warning);
        html.Append(' ').Append(Count(ValidationOutcome.Warning)).Append(" warning(s) ");
        Badge(html, ValidationOutcome.Fail);
        html.Append(' ').Append(Count(ValidationOutcome.Fail)).Append(" failed ");
        Badge(html, ValidationOutcome.Skipped);
        html.Append(' ').Append(Count(ValidationOutcome.Skipped)).Append(" skipped");
        // Count has no line for Running, so a case whose result reads Running is counted in none
        // of the badges.
        var pending = Count(ValidationOutcome.Pending);
        if (pending > 0)
        {
            html.Append(' ');
            Badge(html, ValidationOutcome.Pending);
            html.Append(' ').Append(pending).Append(" not run");
        }

        // The plan count is taken from the tab as it stands and is not worked out from the counts
        // before it, so it need not equal their sum.
        html.Append(" <span class=\"muted\">· ").Append(tab.Countable).Append(" case(s) in the plan</span>");
        html.Append("</p>");

        if (tab.Error is { } error)
        {
            html.Append("<p class=\"banner fail\"><strong>The run did not finish.</strong> ").Append(E(error)).Append("</p>");
        }

        // The restore banner and the error banner are independent; a tab can show both.
        if (tab.RestoreFailed)
        {
            html.Append("<p class=\"banner fail\"><strong>Something was not restored.</strong> A test left the device or ")
                .Append("its port holding something it did not hold before. The failed cases below say what.</p>");
        }

        // The number of cases, headings left out, with the given outcome.
        int Count(ValidationOutcome outcome) => tab.Cases.Count(item => !item.Heading && OutcomeOf(tab, item) == outcome);
    }

    /// <summary>
    /// A detail section for one outcome, in the order the cases come in: each case with its section, its name, its check, its message and what its result holds.
    /// </summary>
    private static void AppendDetails(StringBuilder html, ValidationTabState tab, IReadOnlyList<ValidationCase> checks,
                                      IReadOnlyDictionary<string, CheckRow> rowOf, IReadOnlyDictionary<string, CheckRow> rowByKey,
                                      ValidationOutcome outcome, string heading)
    {
        // The selection keeps the order of checks, which is the tab's case order.
        var selected = checks.Where(item => OutcomeOf(tab, item) == outcome).ToList();
        html.Append("<h2>").Append(E(heading)).Append(" <span class=\"muted\">· ").Append(selected.Count).Append("</span></h2>");

        if (selected.Count == 0)
        {
            html.Append("<p class=\"muted\">None.</p>");
            return;
        }

        foreach (var item in selected)
        {
            // A case without a row gets an empty section line, is named by its own title and shows
            // no check label.
            rowOf.TryGetValue(item.Id, out var row);
            // OutcomeOf returns Fail or Warning only from a stored result, so every case reaching
            // here has one; the null checks below still cover its absence.
            tab.Results.TryGetValue(item.Id, out var result);

            html.Append("<div class=\"case ").Append(Css(outcome)).Append("\">");
            html.Append("<div class=\"where\">").Append(E(row is null ? "" : ShortSection(row.Section))).Append("</div>");
            html.Append("<h3>");
            Badge(html, outcome);
            html.Append(' ').Append(E(Name(row, item, rowByKey)));
            if (row is not null && ValidationLayout.CheckLabel(row, item) is { } check)
            {
                html.Append(" <span class=\"muted\">· ").Append(E(check)).Append("</span>");
            }

            html.Append("</h3>");
            if (item.Detail is { } detail)
            {
                html.Append("<div class=\"mono muted\">").Append(E(detail)).Append("</div>");
            }

            // The message is the result's, else the skip reason, else an empty paragraph.
            html.Append("<p class=\"message\">").Append(E(result?.Message ?? item.SkipReason ?? "")).Append("</p>");

            if (result is not null)
            {
                if (result.Steps.Count > 0)
                {
                    Steps(html, "What passed over the wire", result.Steps);
                }

                // Expected and actual are shown as a pair only when an expected value is set; a
                // missing actual value shows as a dash.
                if (result.Expected is not null)
                {
                    html.Append("<table class=\"kv\">")
                        .Append("<tr><th>expected</th><td class=\"mono\">").Append(E(result.Expected)).Append("</td></tr>")
                        .Append("<tr><th>actual</th><td class=\"mono\">").Append(E(result.Actual ?? "—")).Append("</td></tr>")
                        .Append("</table>");
                }

                if (result.ErrorCode is { } code)
                {
                    // The code is shown by name and by its value as four hex digits, so a value of
                    // 255 prints as "(0x00FF)".
                    html.Append("<p class=\"mono\">Error code: ").Append(E(code.ToString()))
                        .Append(" (0x").Append(((ushort)code).ToString("X4", CultureInfo.InvariantCulture)).Append(")</p>");
                }

                if (result.Parts.Count > 0)
                {
                    Steps(html, "Parts", result.Parts);
                }

                if (result.RestoreFailed)
                {
                    html.Append("<p><strong>Not restored:</strong> the device was left holding something other than what it held before.</p>");
                }

                // Elapsed time is only known from a result, so it is written inside this block.
                html.Append("<p class=\"muted small\">Took ").Append(E(Duration(result.Elapsed))).Append("</p>");
            }

            html.Append("</div>");
        }
    }

    /// <summary>
    /// Writes a two-column table under a caption, one row per step, label on the left and value in
    /// monospace.
    /// </summary>
    private static void Steps(StringBuilder html, string caption, IReadOnlyList<ValidationStep> steps)
    {
        html.Append("<table class=\"kv\"><caption>").Append(E(caption)).Append("</caption>");
        foreach (var step in steps)
        {
            html.Append("<tr><th>").Append(E(step.Label)).Append("</th><td class=\"mono\">").Append(E(step.Value)).Append("</td></tr>");
        }

        html.Append("</table>");
    }

    /// <summary>
    /// The cases on neither list above — passed, skipped and not run — as one table, one line each, under the heading of their section.
    /// </summary>
    private static void AppendOthers(StringBuilder html, ValidationTabState tab, IReadOnlyDictionary<string, CheckRow> rowOf,
                                     IReadOnlyDictionary<string, CheckRow> rowByKey)
    {
        // Cases keep the tab's order; headings are dropped here as in the summary.
        var others = tab.Cases.Where(item => !item.Heading && OutcomeOf(tab, item) is not (ValidationOutcome.Fail or ValidationOutcome.Warning)).ToList();
        html.Append("<h2>All other cases <span class=\"muted\">· passed, skipped and not run</span></h2>");
        html.Append("<table class=\"list\"><thead><tr><th>Name</th><th>Check</th><th>Result</th><th>Note</th></tr></thead><tbody>");
        // A section row is written each time the section differs from the last one written, so
        // sections that interleave repeat their heading: Identity, Parameters, Identity gives
        // three section rows. A case with no row neither writes a heading nor resets the current
        // section.
        CheckSection? section = null;
        foreach (var item in others)
        {
            rowOf.TryGetValue(item.Id, out var row);
            if (row is not null && row.Section != section)
            {
                section = row.Section;
                html.Append("<tr class=\"section\"><td colspan=\"4\">").Append(E(ShortSection(row.Section))).Append("</td></tr>");
            }

            var outcome = OutcomeOf(tab, item);
            tab.Results.TryGetValue(item.Id, out var result);
            // The note follows the same fallback as the detail message: the result's message, then
            // the skip reason, then nothing.
            var note = result?.Message ?? item.SkipReason ?? "";

            html.Append(item.Heading ? "<tr class=\"heading\">" : "<tr>");
            html.Append("<td>").Append(E(Name(row, item, rowByKey))).Append("</td>");
            // The check column is empty for a case with no row and for a row that holds a single
            // check.
            html.Append("<td>").Append(E(row is null ? "" : ValidationLayout.CheckLabel(row, item) ?? "")).Append("</td>");
            html.Append("<td>");
            Badge(html, outcome);
            html.Append("</td><td>").Append(E(note)).Append("</td></tr>");
        }

        html.Append("</tbody></table>");
    }

    /// <summary>
    /// The name a line shows: the row's own name, led by its parent row's where there is one, or the case's title when it has no row.
    /// </summary>
    private static string Name(CheckRow? row, ValidationCase item, IReadOnlyDictionary<string, CheckRow> rowByKey) =>
        row is null
            ? item.Title
            : row.ParentKey is { } parentKey && rowByKey.TryGetValue(parentKey, out var parent)
                ? parent.Title + " › " + row.Title
                : row.Title;

    /// <summary>
    /// The section heading without the explanation that follows its dash.
    /// </summary>
    private static string ShortSection(CheckSection section)
    {
        // Cuts at the first " — " by ordinal search: the Identity label yields "Identity". A label
        // without that separator is returned whole.
        var label = ValidationLayout.SectionLabel(section);
        var dash = label.IndexOf(" — ", StringComparison.Ordinal);
        return dash < 0 ? label : label[..dash];
    }

    /// <summary>
    /// The badge's class comes from Css and its word from Label, which differ for a running case.
    /// </summary>
    private static void Badge(StringBuilder html, ValidationOutcome outcome) =>
        html.Append("<span class=\"badge ").Append(Css(outcome)).Append("\">").Append(Label(outcome)).Append("</span>");

    /// <summary>
    /// The word a badge shows.
    /// </summary>
    private static string Label(ValidationOutcome outcome) => outcome switch
    {
        ValidationOutcome.Pass => "pass",
        ValidationOutcome.Warning => "warning",
        ValidationOutcome.Fail => "fail",
        ValidationOutcome.Skipped => "skipped",
        ValidationOutcome.Running => "running",
        _ => "not run",
    };

    /// <summary>
    /// Running has no style of its own and falls to "pending", so a running case is drawn like one
    /// not run while its badge reads "running".
    /// </summary>
    private static string Css(ValidationOutcome outcome) => outcome switch
    {
        ValidationOutcome.Pass => "pass",
        ValidationOutcome.Warning => "warning",
        ValidationOutcome.Fail => "fail",
        ValidationOutcome.Skipped => "skipped",
        _ => "pending",
    };

    /// <summary>
    /// The offset is part of every time shown, for example "14:03:07 +02:00" at the end, and the
    /// invariant culture fixes the digits and separators.
    /// </summary>
    private static string Time(DateTimeOffset time) => time.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Below a second the time is shown in whole milliseconds (0.45 s gives "450 ms"), below a
    /// minute in seconds to one decimal (12.34 s gives "12.3 s"), and above that in whole minutes
    /// and seconds (125 s gives "2 min 5 s"). Hours are not split out, so 90 minutes shows as "90
    /// min 0 s", and the decimal separator follows the current culture.
    /// </summary>
    private static string Duration(TimeSpan span) =>
        span.TotalSeconds < 1 ? $"{span.TotalMilliseconds:0} ms"
        : span.TotalMinutes < 1 ? $"{span.TotalSeconds:0.0} s"
        : $"{(int)span.TotalMinutes} min {span.Seconds} s";

    /// <summary>
    /// HTML encoding turns characters such as angle brackets, ampersands and quotes into entities,
    /// so text from the run and the IODD shows as text and cannot open tags or end an attribute.
    /// </summary>
    private static string E(string text) => WebUtility.HtmlEncode(text);
}
