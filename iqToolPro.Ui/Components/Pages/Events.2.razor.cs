/*
 * A page that reads the event queue of one IO-Link port about once a second while the master is
 * connected. Each reply's entries are stored with a local capture time and the polled port, then
 * shown as a table. Start and Stop create and dispose a timer, and each tick runs the device read
 * in a background task. A loss of connection stops polling, and disposal unsubscribes from
 * connection changes and disposes the timer. `_polling`, `_tickRunning` and `_events` are shared
 * between UI handlers and poll tasks, and changes to the list are marshalled onto the renderer.
 */
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Net;

namespace iqToolPro.Components.Pages;

[Route("/events")]
public class Events : ComponentBase, IDisposable
{
    [Inject] AppLogService        Log        { get; set; } = default!;
    [Inject] IoddService          Iodd       { get; set; } = default!;
    [Inject] IMasterConnection Connection { get; set; } = default!;

    /// <summary>
    /// The port chosen in the input, which starts at 1. Each tick copies it, so a change only
    /// affects later reads.
    /// </summary>
    private byte _portNumber = 1;
    /// <summary>
    /// Grows with every polled entry until Clear is pressed. Poll tasks add to it only through
    /// InvokeAsync, so rendering never enumerates it while an append is under way.
    /// </summary>
    private readonly List<CapturedEvent> _events = new();    // chronological
    private bool   _polling;
    private string? _error;
    private System.Threading.Timer? _pollTimer;
    private bool   _tickRunning;     // guard against overlapping poll callbacks

    // One captured event occurrence — entries themselves don't carry a timestamp.
    private sealed record CapturedEvent(DateTime Timestamp, EventEntry Event, byte Port);

    /// <summary>
    /// The sequence numbers are fixed constants so the renderer can diff frames. The method returns
    /// early when disconnected, or when there are no events to show.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "iqToolPro — Events")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<div class=\"page-header\"><h1>Events <small class=\"text-muted fs-5\">§11.2.15–16</small></h1></div>");

        // When disconnected, only the title, the header and this warning are rendered.
        if (Connection.State != ConnectionState.Connected)
        {
            builder.AddMarkupContent(5, "<div class=\"alert alert-warning\">Not connected. Go to <a href=\"/\">Connections</a> to connect to an IO-Link master.</div>");
            return;
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mb-3 d-flex align-items-center gap-2 flex-wrap");
        builder.AddMarkupContent(8, "<label class=\"form-label mb-0 me-1\">Port number</label>\n    ");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "number");
        builder.AddAttribute(11, "class", "form-control");
        builder.AddAttribute(12, "style", "width:80px");
        builder.AddAttribute(13, "min", "1");
        // The upper limit comes from the master's port count, or 1 when the master identification
        // is not known.
        builder.AddAttribute(14, "max", MaxPorts);
        // The input is locked while polling, so the user cannot change the port while the timer is
        // running.
        builder.AddAttribute(15, "disabled", _polling);
        builder.AddAttribute(16, "value", BindConverter.FormatValue(_portNumber, CultureInfo.InvariantCulture));
        builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder<byte>(this, value => _portNumber = value, _portNumber, CultureInfo.InvariantCulture));
        // Marks `value` as updated by the onchange binder, so re-rendering does not overwrite what
        // the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        if (_polling)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn btn-outline-danger");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopPolling));
            builder.AddMarkupContent(21, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\"></span>\n            Stop Polling\n        ");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn btn-primary");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPolling));
            builder.AddContent(25, "Start Polling");
            builder.CloseElement();
        }

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "btn btn-outline-secondary");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearEvents));
        builder.AddAttribute(29, "disabled", _polling);
        builder.AddContent(30, "Clear");
        builder.CloseElement();

        if (_events.Count > 0)
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "text-muted ms-1");
            builder.AddContent(33, _events.Count);
            builder.AddContent(34, " event(s)");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "alert alert-danger");
            builder.AddContent(37, _error);
            builder.CloseElement();
        }

        // The error alert above is still shown when the list is empty.
        if (_events.Count == 0)
        {
            builder.AddMarkupContent(38, "<div class=\"text-muted fst-italic\">No events captured yet.</div>");
            return;
        }

        builder.OpenElement(39, "table");
        builder.AddAttribute(40, "class", "table table-sm table-hover");
        builder.AddMarkupContent(41, "<thead><tr><th style=\"width:160px\">Time</th>\n                <th>Qualifier</th>\n                <th>Event Code</th>\n                <th>Description</th>\n                <th>Type</th>\n                <th>Mode</th>\n                <th>Source</th></tr></thead>\n        ");
        builder.OpenElement(42, "tbody");
        // One row per captured entry, in arrival order. Entries from the same poll share one
        // timestamp.
        foreach (CapturedEvent c in _events)
        {
            builder.OpenElement(43, "tr");

            builder.OpenElement(44, "td");
            builder.AddAttribute(45, "class", "text-muted font-monospace");
            builder.AddAttribute(46, "style", "font-size:.85em");
            builder.AddContent(47, c.Timestamp.ToString("HH:mm:ss.fff"));
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                    ");

            builder.OpenElement(49, "td");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "font-monospace");
            builder.AddContent(52, c.Event.EventQualifier);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                    ");

            builder.OpenElement(54, "td");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "font-monospace");
            builder.AddContent(57, c.Event.EventCode);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n                    ");

            builder.OpenElement(59, "td");
            // Resolved against the port the entry was captured on, not the port currently
            // selected.
            builder.AddContent(60, EventText(c.Event.EventCode, c.Port));
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n                    ");

            builder.OpenElement(62, "td");
            // Each of the three badges decodes its own bit field of the same qualifier byte. For
            // example, 0xF4 gives type 3 (Error), mode 3 (Appears) and source bit 0 (Device).
            builder.AddContent(63, QualifierTypeBadge(c.Event.EventQualifier));
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n                    ");

            builder.OpenElement(65, "td");
            builder.AddContent(66, QualifierModeBadge(c.Event.EventQualifier));
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n                    ");

            builder.OpenElement(68, "td");
            builder.AddContent(69, QualifierSourceBadge(c.Event.EventQualifier));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    // Master identification may not be known.
    private int MaxPorts => Connection.MasterIdent?.MaxNumberOfPorts ?? 1;

    // Resolves a diagnostic code to its IODD <Event> (name + description), for the port it was
    // captured on.
    private MarkupString EventText(ushort code, byte port)
    {
        // Descriptions are looked up for the given port, so each row resolves against the IODD
        // loaded for the port it was captured on.
        LoadedIodd? device = Iodd.For(port);
        // If no IODD is loaded for that port, a hint is shown instead of a description.
        if (device is null)
            return new MarkupString("<span class=\"text-muted small\">load an IODD to resolve</span>");
        galnoria.com.braroLia.Model.IoddEvent? e = device.Device.Event(code);
        if (e is null)
            return new MarkupString("<span class=\"text-muted small\">not in IODD</span>");

        // A MarkupString is inserted as raw HTML, so the IODD name and description are
        // HTML-encoded first. A missing name becomes an empty string, and the description div is
        // added only when text exists.
        string name = WebUtility.HtmlEncode(device.Device.Text(e.Name) ?? "");
        string? desc = device.Device.Text(e.Description);
        return new MarkupString(desc is null ? name : name + "<div class=\"text-muted small\">" + WebUtility.HtmlEncode(desc) + "</div>");
    }

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in Dispose.
        Connection.StateChanged += OnStateChanged;
    }

    private void StartPolling()
    {
        // A repeated Start is ignored. A due time of 0 fires the first read at once, followed by
        // one every 1000 ms.
        if (_polling) return;
        _polling = true;
        _error   = null;
        _pollTimer = new System.Threading.Timer(OnPollTick, null, 0, 1000);   // ~1 s
    }

    private void StopPolling()
    {
        // `_polling` is cleared first, so a tick that fires before the timer is disposed returns
        // at its guard.
        _polling = false;
        _pollTimer?.Dispose();
        _pollTimer = null;
    }

    /// <summary>
    /// The button is disabled while polling, so the list is only cleared while no reads are adding
    /// to it.
    /// </summary>
    private void ClearEvents() { _events.Clear(); _error = null; }

    // Runs on a threadpool thread. GetEvents is a blocking device read, so hop to a Task.
    private void OnPollTick(object? _)
    {
        // Skips the tick when there is no SMI, when polling has stopped, or when the previous read
        // is still pending. Slow reads are therefore dropped rather than stacked.
        if (Connection.Smi is null || _tickRunning || !_polling) return;
        _tickRunning = true;
        byte atTick = _portNumber;   // the port being polled — a reconnect can change the field mid-flight
        _ = Task.Run(async () =>
        {
            try
            {
                // Re-reads the SMI inside the task, because the connection can drop between the
                // guard and this point.
                var smi = Connection.Smi; if (smi is null) return;
                GetEventsResponse response = await smi.GetEventsAsync(atTick);
                // An empty queue clears any earlier error and skips the UI dispatch. The finally
                // block still re-renders.
                if (response.Events.Count == 0) { _error = null; return; }   // empty FIFO — quiet idle

                // Entries carry no time of their own, so the whole batch is stamped with one local
                // time.
                var now = DateTime.Now;
                await InvokeAsync(() =>
                {
                    foreach (EventEntry ev in response.Events)
                        _events.Add(new CapturedEvent(now, ev, atTick));
                });
                _error = null;
            }
            catch (Exception ex)
            {
                // Any failure, from the read or from the dispatch, ends polling and shows and logs
                // the message. The user must press Start again.
                StopPolling();
                _error = ex.Message;
                Log.Error("Events", "{Message}", ex.Message);
            }
            finally
            {
                // Runs on every path, including the early return when the SMI is missing. This
                // frees the guard for the next tick and refreshes the page.
                _tickRunning = false;
                _ = InvokeAsync(StateHasChanged);
            }
        });
    }

    private void OnStateChanged()
    {
        // A disconnect stops polling. Rendering goes through InvokeAsync because the event can be
        // raised off the renderer's thread.
        if (Connection.State != ConnectionState.Connected) StopPolling();
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Unsubscribing stops the connection from calling into a page that has gone away.
        // Disposing the timer stops further ticks.
        Connection.StateChanged -= OnStateChanged;
        _pollTimer?.Dispose();
    }

    // §11.2.15–16 Event entry qualifier: Instance (bits 0-2), Event Source (bit 3),
    // Message Type (bits 4-5) and Mode (bits 6-7), each shown as a badge.

    private static MarkupString QualifierInstanceBadge(byte q)
    {
        // The low three bits select the instance. For example, 0x05 gives "System" and 0x03 falls
        // through to "Reserved".
        var (label, cls) = (q & 0x07) switch
        {
            0 => ("Unknown",     "text-bg-warning"),
            1 => ("Reserved",    "text-bg-warning"),
            2 => ("Reserved",    "text-bg-warning"),
            4 => ("Application", "text-bg-info"),
            5 => ("System",      "text-bg-info"),
            _    => ("Reserved", "text-bg-secondary"),
        };
        return new MarkupString($"<span class=\"badge {cls}\">{label}</span>");
    }

    private static MarkupString QualifierSourceBadge(byte q)
    {
        // Only bit 3 is kept. For example, 0x08 gives 1, which is "Master port".
        int f = (q >> 3) & 0x01;
        var (label, cls) = f switch
        {
            0 => ("Device",      "text-bg-success"),
            1 => ("Master port", "text-bg-primary"),
            _ => ("Unknown",     "text-bg-secondary"),
        };
        return new MarkupString($"<span class=\"badge {cls}\">{label}</span>");
    }

    private static MarkupString QualifierTypeBadge(byte q)
    {
        // Bits 4–5 are kept. For example, 0x30 gives 3, which is "Error", and a field of 0 shows
        // "Reserved".
        int f = (q >> 4) & 0x03;
        var (label, cls) = f switch
        {
            1 => ("Notification", "text-bg-info"),
            2 => ("Warning",      "text-bg-warning"),
            3 => ("Error",        "text-bg-danger"),
            _ => ("Reserved",     "text-bg-secondary"),
        };
        return new MarkupString($"<span class=\"badge {cls}\">{label}</span>");
    }

    private static MarkupString QualifierModeBadge(byte q)
    {
        // Bits 6–7 are kept. For example, 0xC0 gives 3, which is "Appears", and a field of 0 is
        // shown as the raw digit "0".
        int f = (q >> 6) & 0x03;
        var (label, cls) = f switch
        {
            1 => ("Single-shot", "text-bg-secondary"),
            2 => ("Disappears",  "text-bg-light text-dark border"),
            3 => ("Appears",     "text-bg-primary"),
            _ => ($"{f}",        "text-bg-secondary"),
        };
        return new MarkupString($"<span class=\"badge {cls}\">{label}</span>");
    }
}
