/*
 * Blazor page that lists the in-memory application log as a table and offers save, open-folder and
 * clear actions. It builds its markup by hand in BuildRenderTree, handing off to header, file-note
 * and table helpers. OnInitialized subscribes to the log service's LogChanged event and takes a
 * snapshot of its Entries. Each change takes a fresh snapshot and queues a re-render, and Dispose
 * removes the handler. Save and open-folder failures go into _saveError, which each of those
 * actions clears first and which shows as an alert above the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using iqToolPro.Services;

namespace iqToolPro.Components.Pages;

/// <summary>The application log: every notable event since the program started - steps,
/// results, warnings and errors. Kept in memory; "Save log…" downloads it for sharing.</summary>
[Route("/logs")]
public class Logs : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppLogService Log { get; set; } = null!;

    /// <summary>
    /// Snapshot of Log.Entries shown by the table. It starts as an empty array rather than null so
    /// Count and foreach need no null checks, and it is replaced whole on each change or clear.
    /// </summary>
    private IReadOnlyList<LogEntry> _entries = Array.Empty<LogEntry>();
    /// <summary>
    /// Message for the last failed save or open-folder action. Null hides the alert.
    /// </summary>
    private string? _saveError;

    /// <summary>
    /// Sequence numbers here and in the helpers are fixed per call site and distinct across the
    /// whole page, so Blazor's diff can match frames between renders. Keep them unique when adding
    /// markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "iqToolPro — Logs")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        RenderHeader(builder);
        RenderFileNote(builder);

        if (_saveError != null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "alert alert-danger py-2");
            builder.AddContent(37, _saveError);
            builder.CloseElement();
        }

        // An empty snapshot, such as right after Clear, shows a placeholder instead of an empty
        // table.
        if (_entries.Count == 0)
            builder.AddMarkupContent(38, "<p class=\"text-muted\">No log entries.</p>");
        else
            RenderTable(builder);
    }

    /// <summary>Title and the action buttons (save, open folder, clear).</summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.AddMarkupContent(6, "<h1>Logs</h1>\n    ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex gap-2");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-light btn-sm");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(12, "title", "Download the log, to send with a support request");
        builder.AddMarkupContent(13, "Save log…");
        builder.CloseElement();

        // The folder button appears only when the service has file logging. OpenFolder also uses
        // ?. on File in case it is null by the time of the click.
        if (Log.File != null)
        {
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "btn btn-light btn-sm");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFolder));
            builder.AddContent(17, "Open log folder");
            builder.CloseElement();
        }

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn btn-light btn-sm");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
        builder.AddAttribute(21, "title", "Clears this list; the log file keeps everything");
        builder.AddContent(22, "Clear");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Where the log file lives and how long it is kept, or why file logging failed.</summary>
    private void RenderFileNote(RenderTreeBuilder builder)
    {
        var file = Log.File;
        if (file == null)
            return;

        // A non-null Problem replaces the folder note with a warning, so the path and retention
        // text appear only when file logging has no problem.
        var problem = file.Problem;
        if (problem != null)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "alert alert-warning py-2");
            builder.AddContent(25, problem);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(26, "p");
        builder.AddAttribute(27, "class", "text-muted small");
        builder.AddContent(28, "Also written to ");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "font-monospace");
        builder.AddContent(31, file.Folder);
        builder.CloseElement();
        builder.AddContent(32, ", one file per day, kept ");
        builder.AddContent(33, file.KeepDays);
        builder.AddContent(34, " days.");
        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "table-responsive");
        builder.OpenElement(41, "table");
        builder.AddAttribute(42, "class", "table table-sm table-hover font-monospace small align-middle");
        builder.AddMarkupContent(43, "<thead><tr><th style=\"width:160px\">Time</th>\n                    <th style=\"width:80px\">Level</th>\n                    <th>Message</th></tr></thead>\n            ");
        builder.OpenElement(44, "tbody");

        // Sequence numbers repeat on each iteration, which Blazor allows inside loops. Rows are
        // matched by position because no key is set.
        foreach (var entry in _entries)
        {
            builder.OpenElement(45, "tr");
            builder.AddAttribute(46, "class", RowClass(entry.Level));

            builder.OpenElement(47, "td");
            builder.AddAttribute(48, "class", "text-nowrap");
            // Only the time of day is shown, for example 09:04:07.250, so entries from different
            // days look alike here.
            builder.AddContent(49, entry.Timestamp.ToString("HH:mm:ss.fff"));
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                        ");

            builder.OpenElement(51, "td");
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "badge " + LevelBadge(entry.Level));
            builder.AddContent(54, entry.Level);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n                        ");

            builder.OpenElement(56, "td");
            builder.AddContent(57, entry.Message);
            // Detail, when present, is folded into a collapsed details element. pre-wrap keeps its
            // line breaks while still wrapping long lines.
            if (entry.Detail != null)
            {
                builder.OpenElement(58, "details");
                builder.AddMarkupContent(59, "<summary class=\"text-muted small\">details</summary>\n                                    ");
                builder.OpenElement(60, "pre");
                builder.AddAttribute(61, "class", "mt-1 mb-0 text-muted small");
                builder.AddAttribute(62, "style", "white-space:pre-wrap");
                builder.AddContent(63, entry.Detail);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Subscribing before taking the snapshot means an entry logged in between still triggers a
        // refresh.
        Log.LogChanged += OnLogChanged;
        _entries = Log.Entries;
    }

    private void OnLogChanged()
    {
        _entries = Log.Entries;
        // The re-render goes through InvokeAsync so it runs on the renderer's synchronization
        // context even if the event fires on another thread. The returned task is discarded
        // because this handler is synchronous.
        _ = InvokeAsync(StateHasChanged);
    }

    private void Clear()
    {
        Log.Clear();
        // The local snapshot is emptied directly, so the list clears on the re-render that follows
        // this click whether or not the service raises LogChanged.
        _entries = Array.Empty<LogEntry>();
    }

    /// <summary>Flush the file writer so the on-disk log contains every entry logged up to
    /// now, then hand that exact file to the browser for the user to download. Falls back to
    /// a time-stamped text dump of the in-memory entries if file logging hasn't initialised.
    /// Shows the error if any (so the user knows why the file isn't where they expected).</summary>
    private async Task SaveAsync()
    {
        _saveError = null;
        try
        {
            // Flushing first lets ReadCurrent see every entry logged so far. If File is null or
            // ReadCurrent returns null, the pattern fails and the fallback names the file from
            // local time as iqToolPro-yyyy-MM-dd-HHmmss.log, with the UTF-8 bytes of Log.ToText()
            // as content.
            Log.Flush();
            (string name, byte[] content) file = Log.File?.ReadCurrent() is { } f
                ? f
                : ($"iqToolPro-{DateTime.Now:yyyy-MM-dd-HHmmss}.log", System.Text.Encoding.UTF8.GetBytes(Log.ToText()));
            // downloadFile is a JavaScript function on the page. It receives the file name, the
            // MIME type and the raw bytes.
            await JS.InvokeVoidAsync("downloadFile", file.name, "text/plain", file.content);
        }
        catch (Exception ex)
        {
            // Any exception from flushing, reading or the interop call lands here. The message
            // shows in the alert on the re-render after the click, and the full exception is also
            // logged.
            _saveError = "Saving the log failed: " + ex.Message;
            Log.LogException("Saving the log failed", ex);
        }
    }

    /// <summary>Open the log folder in the OS file manager (only when file logging is available).</summary>
    private void OpenFolder()
    {
        _saveError = null;
        try { Log.File?.OpenFolder(); }
        catch (Exception ex)
        {
            _saveError = "Opening the log folder failed: " + ex.Message;
            Log.LogException("Opening the log folder failed", ex);
        }
    }

    /// <summary>
    /// Only warnings and errors get a coloured row. Any other level keeps the default styling.
    /// </summary>
    private static string RowClass(LogLevel level) => level switch
    {
        LogLevel.Warning => "table-warning",
        LogLevel.Error => "table-danger",
        _ => "",
    };

    /// <summary>
    /// Any level other than warning or error gets the neutral grey badge.
    /// </summary>
    private static string LevelBadge(LogLevel level) => level switch
    {
        LogLevel.Warning => "text-bg-warning",
        LogLevel.Error => "text-bg-danger",
        _ => "text-bg-secondary",
    };

    /// <summary>
    /// Unsubscribing stops the service from keeping this page alive and from calling
    /// StateHasChanged on a disposed component.
    /// </summary>
    public void Dispose() => Log.LogChanged -= OnLogChanged;
}
