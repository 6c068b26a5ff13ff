using System.Net;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components;

namespace iqToolPro.Components.Pages;

public partial class Events
{
    // ── IODD text ────────────────────────────────────────────────────────

    /// <summary>The user-facing text of an event, for the Description cell. Device
    /// events resolve against the loaded IODD straight away and against the master's
    /// built-in catalogue otherwise. Port status events are built in.</summary>
    private MarkupString EventText(byte port, galnoria.com.iqCommLib.Utils.IOLink.Smi.EventEntry ioLinkEvent)
    {
        var code = ioLinkEvent.EventCode;
        // An event raised from a port belongs to the master, not to any IODD, whatever
        // the port holds. Check the qualifier's source bit before touching the loaded device
        // text, otherwise IODD wording would shadow the built-in port catalogue.
        if (PortEventCodes.IsFromPort(ioLinkEvent.EventQualifier))
        {
            var onPort = PortEventCodes.Describe(code);
            // Null means the code is not in the built-in port catalogue.
            return onPort is null
                ? Hint("not defined by the IO-Link specification")
                : Described(onPort.Definition, onPort.Action);
        }

        var device = Iodd.For(port);
        var fromIodd = device?.Device.Event(code);
        // A non-null fromIodd implies device was non-null, hence the `!`. A missing name text
        // becomes an empty string; a missing description leaves only the name.
        if (fromIodd is not null)
            return Described(device!.Device.Text(fromIodd.Name) ?? "", device.Device.Text(fromIodd.Description));

        // This is reached both with no IODD for the port and with an IODD that lacks this code.
        // The built-in catalogue then answers in the IODD service's language.
        var fromDevice = DeviceEventCodes.Describe(code, Iodd.Language);
        // The hint tells apart "no IODD loaded" from "IODD loaded but the code isn't in it".
        return fromDevice is not null
            ? Described(fromDevice.Definition, fromDevice.Action)
            : Hint(device is null ? "load an IODD to resolve" : "not in IODD");
    }

    /// <summary>An event's name, with what it means below it in dimmer text.</summary>
    private static MarkupString Described(string name, string? description)
        => new(description is null
            ? WebUtility.HtmlEncode(name)
            : $"{WebUtility.HtmlEncode(name)}<div class=\"text-muted small\">{WebUtility.HtmlEncode(description)}</div>");

    /// <summary>Pale, small. For when there is nothing to say.</summary>
    private static MarkupString Hint(string text) => new($"<span class=\"text-muted small\">{text}</span>");

    // ── Lifecycle ────────────────────────────────────────────────────────

    protected override void OnInitialized()
    {
        // Refresh whenever the connection changes or a new event is logged.
        Connection.StateChanged += OnChanged;
        EventLog.Changed += OnChanged;
        // This pairs with PageClosed in Dispose, and each handler added here is removed there. A
        // handler left attached would keep calling into a page that is gone.
        EventLog.PageOpened();
    }

    /// <summary>Also called from a thread that is not Blazor's renderer, when the
    /// connection or the event log changes. StateHasChanged will then
    /// fail, which is why this goes through InvokeAsync.</summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Connection.StateChanged -= OnChanged;
        EventLog.Changed -= OnChanged;
        EventLog.PageClosed();
    }

    // ── Event qualifier ──────────────────────────────────────────────────
    // An IO-Link event carries a qualifier byte alongside its code.
    // Bits 0–2 give the *instance* (how severe)
    // Bit 3 gives the *source*     (where it came from)

    /// <summary>
    /// Bits 0–2 of an event qualifier: how severe the event is.
    /// </summary>
    private static MarkupString QualifierInstanceBadge(byte q) => (q & 0b111) switch
    {
        0 => new MarkupString("<span class=\"badge text-bg-warning\">Unknown</span>"),
        1 => new MarkupString("<span class=\"badge text-bg-warning\">Reserved</span>"),
        2 => new MarkupString("<span class=\"badge text-bg-warning\">Reserved</span>"),
        4 => new MarkupString("<span class=\"badge text-bg-info\">Application</span>"),
        5 => new MarkupString("<span class=\"badge text-bg-info\">System</span>"),
        _ => new MarkupString("<span class=\"badge text-bg-secondary\">Reserved</span>"),
    };

    /// <summary>
    /// Bit 3 of an event qualifier: where the event was raised from.
    /// </summary>
    private static MarkupString QualifierSourceBadge(byte q) => ((q >> 3) & 1) switch
    {
        0 => new MarkupString("<span class=\"badge text-bg-success\">Device</span>"),
        1 => new MarkupString("<span class=\"badge text-bg-primary\">Master port</span>"),
        _ => new MarkupString("<span class=\"badge text-bg-secondary\">Unknown</span>"),
    };

    /// <summary>
    /// Bits 4–5 of an event qualifier: what the event is — a notification, a warning, or an
    /// error.
    /// </summary>
    private static MarkupString QualifierTypeBadge(byte q)
    {
        // Bits 4–5 give the type. For q = 0x54, (0x54 >> 4) & 3 = 5 & 3 = 1, which is a
        // Notification; 0 is shown as Reserved.
        var (text, css) = ((q >> 4) & 3) switch
        {
            1 => ("Notification", "text-bg-info"),
            2 => ("Warning", "text-bg-warning"),
            3 => ("Error", "text-bg-danger"),
            _ => ("Reserved", "text-bg-secondary"),
        };
        return new MarkupString($"<span class=\"badge {css}\">{text}</span>");
    }

    /// <summary>
    /// Bits 6–7 of an event qualifier: whether the event appears, disappears, or is a
    /// single-shot.
    /// </summary>
    private static MarkupString QualifierModeBadge(byte q)
    {
        // Bits 6–7 give the mode. For q = 0xF4, (0xF4 >> 6) & 3 = 3, which means Appears; 0 has no
        // word and shows as its number.
        var (text, css) = ((q >> 6) & 3) switch
        {
            1 => ("Single-shot", "text-bg-secondary"),
            2 => ("Disappears", "text-bg-light text-dark border"),
            3 => ("Appears", "text-bg-primary"),
            _ => (((q >> 6) & 3).ToString(), "text-bg-secondary"),
        };
        return new MarkupString($"<span class=\"badge {css}\">{text}</span>");
    }
}
