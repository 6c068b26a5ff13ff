/*
 * Renders a Blazor page that reads and writes one IO-Link master port's configuration through the
 * connection's SMI interface, sends port power commands, and shows a port status that is polled in
 * the background. BuildRenderTree draws the page by hand with RenderTreeBuilder and hands each
 * card to a helper inside its own region, so every helper can number its sequence from zero.
 * LoadAsync fills _cfg and ResetEdits copies it into the _edit* fields that the form binds to;
 * WriteAsync builds a new configuration from those fields. A timer started in OnInitialized polls
 * status every 500 ms on a background task and brings each result back through InvokeAsync. The
 * shared _busy and _operation fields disable every input while an action runs and pick which
 * button shows the spinner.
 */
using iqToolPro.Components;
using iqToolPro.Services;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Threading;

namespace iqToolPro.Components.Pages;

/// <summary>
/// Page component at /port. It is IDisposable so that Dispose can stop the status timer and remove
/// the StateChanged handler when the page goes away.
/// </summary>
[Route("/port")]
public class Port : ComponentBase, IDisposable
{
    /// <summary>
    /// Log records each failed action, Iodd supplies event texts for the diagnostics rows, and
    /// Connection provides the master's state, its identity and the SMI channel that every action
    /// goes through.
    /// </summary>
    [Inject] private AppLogService Log { get; set; } = default!;
    [Inject] private IoddService Iodd { get; set; } = default!;
    [Inject] private IMasterConnection Connection { get; set; } = default!;

    /// <summary>
    /// Markup placed before the label of the one button whose action matches _operation while _busy
    /// is set.
    /// </summary>
    private const string Spinner = "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\"></span>";

    /// <summary>
    /// Selected port, bound to the number input whose max is MaxPorts. A poll tick copies it when
    /// it starts, so a tick that began before the port changed still stores the status of the port
    /// it began with.
    /// </summary>
    private byte _portNumber = 1;
    /// <summary>
    /// True only while LoadAsync, WriteAsync or SendPowerAsync runs. It disables every input and
    /// button on the page; the status poll neither sets it nor checks it.
    /// </summary>
    private bool _busy;
    private Op _operation;
    private string? _loadError;
    private string? _writeError;
    private bool _writeOk;
    /// <summary>
    /// Last configuration read or written. It is null until a read succeeds and is set back to null
    /// when a read fails. The configuration card is drawn only while it is set, and WriteAsync
    /// returns at once while it is null.
    /// </summary>
    private PortConfigResult? _cfg;

    // Read-only port status (API.md §9.7) — started by OnInitialized, polled in background.
    private PortStatusResult? _status;
    /// <summary>
    /// Set by a failed poll and cleared by the next successful one. While it is set, the status
    /// card shows the error in place of the table, even though _status still holds the last good
    /// result.
    /// </summary>
    private string? _statusError;
    /// <summary>
    /// True from the start of a poll tick until its result or its error is stored on the Blazor
    /// context. Any tick that arrives in between returns at once, so at most one poll is in flight.
    /// </summary>
    private bool _statusPolling;
    private Timer? _statusTimer;

    // Power control (API.md §9.9)
    private byte _powerMode = 2; // 0=timed power off(classic) / permanent off(legacy); 1=permanent off; 2=permanent on
    /// <summary>
    /// Sent with every power command, whatever the mode; its input is shown only for mode 0 on a
    /// non-legacy connection.
    /// </summary>
    private ushort _powerOffTimeMs = 1000;
    private string? _powerError;
    private bool _powerOk;

    /// <summary>
    /// Working copy of _cfg that the configuration card edits. ResetEdits overwrites it and
    /// WriteAsync reads it.
    /// </summary>
    private PortMode _editMode;
    private ValidationBackup _editValidation;
    private IqBehavior _editIq;
    private double _editCycleMs;
    private uint _editVendorId;
    private uint _editDeviceId;

    /// <summary>
    /// Sequence numbers are fixed for each position in the source, so the renderer's diff can match
    /// frames between renders; they must stay unique within this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "iqToolPro — Port")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<div class=\"page-header\"><h1>Port <small class=\"text-muted fs-5\">§E.3/E.4</small></h1></div>");

        // Without a live connection only the title and a warning are drawn, and nothing below is
        // rendered.
        if (Connection.State != ConnectionState.Connected)
        {
            builder.AddMarkupContent(4, "<div class=\"alert alert-warning\">Not connected. Go to <a href=\"/\">Connections</a> to connect to an IO-Link master.</div>");
            return;
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "mb-3 d-flex align-items-center gap-2");
        builder.AddMarkupContent(7, "<label class=\"form-label mb-0 me-1\">Port number</label>");
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "type", "number");
        builder.AddAttribute(10, "class", "form-control");
        builder.AddAttribute(11, "style", "width:80px");
        builder.AddAttribute(12, "min", "1");
        builder.AddAttribute(13, "max", MaxPorts);
        builder.AddAttribute(14, "disabled", _busy);
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_portNumber, CultureInfo.InvariantCulture));
        // The binder parses the text as a byte with the invariant culture, stores it, and then
        // reloads the configuration so the card matches the newly chosen port.
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder<byte>(this, async value =>
        {
            _portNumber = value;
            await LoadAsync();
        }, _portNumber, CultureInfo.InvariantCulture));
        // Tells the renderer that onchange updates "value", so the browser's current value is
        // taken as the baseline. This is the two-way binding pattern used by each bound input on
        // the page.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn btn-outline-secondary btn-sm");
        // Read reloads the current port without changing _portNumber.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(20, "disabled", _busy);
        if (_busy && _operation == Op.Reading)
            builder.AddMarkupContent(21, Spinner);
        builder.AddContent(22, "Read");
        builder.CloseElement();
        builder.CloseElement();

        if (_loadError != null)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "alert alert-danger");
            builder.AddContent(25, _loadError);
            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "d-flex flex-wrap gap-3 align-items-start");

        // The configuration card appears only after a successful read.
        if (_cfg != null)
        {
            // The region gives the helper its own sequence space, so the helper's numbers starting
            // at 0 cannot collide with the numbers used here.
            builder.OpenRegion(28);
            RenderConfigCard(builder);
            builder.CloseRegion();
        }

        // Power control appears once either the configuration or a status is known, so it stays
        // usable when a read fails but polling succeeds.
        if (_cfg != null || _status != null)
        {
            builder.OpenRegion(29);
            RenderPowerCard(builder);
            builder.CloseRegion();
        }

        // The status card is also shown when there is only an error, so a failing poll remains
        // visible.
        if (_status != null || _statusError != null)
        {
            builder.OpenRegion(30);
            RenderStatusCard(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the editable configuration table bound to the _edit* fields, plus the write result and
    /// the Write and Reset buttons. Nothing reaches the master until Write is pressed.
    /// </summary>
    private void RenderConfigCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddAttribute(2, "style", "max-width:520px");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        builder.OpenElement(5, "h5");
        builder.AddAttribute(6, "class", "card-title");
        builder.AddContent(7, "Configuration — port ");
        builder.AddContent(8, _portNumber);
        builder.CloseElement();

        builder.OpenElement(9, "table");
        builder.AddAttribute(10, "class", "table table-sm mb-0");
        builder.OpenElement(11, "tbody");

        builder.OpenRegion(12);
        // Each enum row sits in its own region because RenderEnumRow restarts numbering at 0 and
        // loops over its options.
        RenderEnumRow(builder, "<th scope=\"row\" style=\"width:45%\">Port Mode</th>", _editMode, v => _editMode = v, PortModeLabel);
        builder.CloseRegion();
        builder.OpenRegion(13);
        RenderEnumRow(builder, "<th scope=\"row\">Validation &amp; Backup</th>", _editValidation, v => _editValidation = v, ValidationLabel);
        builder.CloseRegion();
        builder.OpenRegion(14);
        RenderEnumRow(builder, "<th scope=\"row\">IQ Behavior</th>", _editIq, v => _editIq = v, IqLabel);
        builder.CloseRegion();

        // Cycle time
        builder.OpenElement(15, "tr");
        builder.AddMarkupContent(16, "<th scope=\"row\">Cycle Time</th>");
        builder.OpenElement(17, "td");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "type", "number");
        builder.AddAttribute(22, "class", "form-control form-control-sm");
        builder.AddAttribute(23, "style", "width:90px");
        builder.AddAttribute(24, "min", "0.4");
        builder.AddAttribute(25, "max", "130.2");
        builder.AddAttribute(26, "step", "0.1");
        // Shown with one decimal in the invariant culture; for example, 2.34 appears as "2.3".
        builder.AddAttribute(27, "value", _editCycleMs.ToString("F1", CultureInfo.InvariantCulture));
        builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // With NumberStyles.Any and the invariant culture, "1.5" parses to 1.5. Text that
            // fails to parse leaves _editCycleMs at 0, the value labelled fastest.
            double.TryParse(e.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out _editCycleMs);
        }));
        // Disabled on a legacy connection because WriteAsync sends a cycle time of 0 there no
        // matter what is typed.
        builder.AddAttribute(29, "disabled", _busy || Connection.IsLegacy);
        builder.CloseElement();
        builder.AddMarkupContent(30, "<span class=\"text-muted small\">ms (0 = fastest)</span>");
        builder.CloseElement();
        if (Connection.IsLegacy)
            builder.AddMarkupContent(31, "<div class=\"text-muted small mt-1\">Read only: a legacy iqLink cannot set it, so Write leaves it as it is.</div>");
        builder.CloseElement();
        builder.CloseElement();

        // Vendor ID
        builder.OpenElement(32, "tr");
        builder.AddMarkupContent(33, "<th scope=\"row\">Vendor ID</th>");
        builder.OpenElement(34, "td");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "type", "number");
        builder.AddAttribute(39, "class", "form-control form-control-sm");
        builder.AddAttribute(40, "style", "width:90px");
        builder.AddAttribute(41, "min", "0");
        builder.AddAttribute(42, "max", "65535");
        builder.AddAttribute(43, "disabled", _busy);
        // Bound as uint. The name beside the field resolves the value cast to ushort, which keeps
        // the low 16 bits, the same cast WriteAsync applies before sending.
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_editVendorId, CultureInfo.InvariantCulture));
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder<uint>(this, v => _editVendorId = v, _editVendorId, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "text-muted small");
        builder.AddContent(48, VendorIdLookup.Resolve((ushort)_editVendorId));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Device ID
        builder.OpenElement(49, "tr");
        builder.AddMarkupContent(50, "<th scope=\"row\">Device ID</th>");
        builder.OpenElement(51, "td");
        builder.OpenElement(52, "input");
        builder.AddAttribute(53, "type", "number");
        builder.AddAttribute(54, "class", "form-control form-control-sm");
        builder.AddAttribute(55, "style", "width:120px");
        builder.AddAttribute(56, "min", "0");
        // Unlike the vendor ID, the device ID keeps its full uint range all the way into the
        // written configuration.
        builder.AddAttribute(57, "max", "4294967295");
        builder.AddAttribute(58, "disabled", _busy);
        builder.AddAttribute(59, "value", BindConverter.FormatValue(_editDeviceId, CultureInfo.InvariantCulture));
        builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder<uint>(this, v => _editDeviceId = v, _editDeviceId, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Both write messages are cleared when a write starts and again by ResetEdits, which a
        // successful read also calls.
        if (_writeError != null)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "alert alert-danger mt-3 mb-0 py-2");
            builder.AddContent(63, _writeError);
            builder.CloseElement();
        }
        if (_writeOk)
            builder.AddMarkupContent(64, "<div class=\"alert alert-success mt-3 mb-0 py-2\">Configuration written successfully.</div>");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "mt-3 d-flex gap-2");
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "class", "btn btn-primary");
        // WriteAsync is a no-op unless a configuration has been read, and the card only exists
        // once one has.
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, WriteAsync));
        builder.AddAttribute(70, "disabled", _busy);
        if (_busy && _operation == Op.Writing)
            builder.AddMarkupContent(71, Spinner);
        builder.AddContent(72, "Write");
        builder.CloseElement();
        builder.OpenElement(73, "button");
        builder.AddAttribute(74, "class", "btn btn-outline-secondary");
        // Reset copies _cfg back into the edit fields without any exchange with the master.
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetEdits));
        builder.AddAttribute(76, "disabled", _busy);
        builder.AddContent(77, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one row with a select covering every value of the enum T, each labelled by the given
    /// function. BindConverter formats the current value, and CreateBinder&lt;T&gt; parses the
    /// chosen option back and passes it to the setter, which stores it in the matching _edit field.
    /// The option elements reuse sequence numbers 8 to 10 on each pass of the loop.
    /// </summary>
    private void RenderEnumRow<T>(RenderTreeBuilder builder, string headerMarkup, T value, Action<T> setter, Func<T, string> label)
        where T : struct, Enum
    {
        builder.OpenElement(0, "tr");
        builder.AddMarkupContent(1, headerMarkup);
        builder.OpenElement(2, "td");
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "class", "form-select form-select-sm");
        builder.AddAttribute(5, "disabled", _busy);
        builder.AddAttribute(6, "value", BindConverter.FormatValue<T>(value));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder<T>(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        foreach (var option in Enum.GetValues<T>())
        {
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", option);
            builder.AddContent(10, label(option));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the power card. Mode and off time are edited locally and only sent when Send is
    /// pressed.
    /// </summary>
    private void RenderPowerCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddAttribute(2, "style", "min-width:280px; max-width:360px");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        builder.OpenElement(5, "h5");
        builder.AddAttribute(6, "class", "card-title");
        builder.AddContent(7, "Power Control — port ");
        builder.AddContent(8, _portNumber);
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "mb-3");
        builder.AddMarkupContent(11, "<label class=\"form-label\">Mode</label>");
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "class", "form-select form-select-sm");
        builder.AddAttribute(14, "disabled", _busy);
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_powerMode));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder<byte>(this, v => _powerMode = v, _powerMode));
        builder.SetUpdatesAttributeName("value");
        // A legacy connection offers no timed power off, so this option is left out.
        // OnStateChanged moves mode 0 to 2 so that the select never holds a value with no matching
        // option.
        if (!Connection.IsLegacy)
        {
            builder.OpenElement(17, "option");
            builder.AddAttribute(18, "value", "0");
            builder.AddContent(19, "Timed power off (0x00)");
            builder.CloseElement();
        }
        builder.OpenElement(20, "option");
        builder.AddAttribute(21, "value", "1");
        builder.AddContent(22, "Permanent power off (0x01)");
        builder.CloseElement();
        builder.OpenElement(23, "option");
        builder.AddAttribute(24, "value", "2");
        builder.AddContent(25, "Permanent power on (0x02)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The off-time field is shown only for timed power off on a non-legacy connection; in
        // every other case the last value is still sent unseen.
        if (_powerMode == 0 && !Connection.IsLegacy)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "mb-3");
            builder.AddMarkupContent(28, "<label class=\"form-label\">Power-off time (ms)</label>");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", "number");
            builder.AddAttribute(31, "class", "form-control form-control-sm");
            builder.AddAttribute(32, "style", "width:120px");
            builder.AddAttribute(33, "min", "0");
            builder.AddAttribute(34, "max", "65535");
            builder.AddAttribute(35, "disabled", _busy);
            builder.AddAttribute(36, "value", BindConverter.FormatValue(_powerOffTimeMs, CultureInfo.InvariantCulture));
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder<ushort>(this, v => _powerOffTimeMs = v, _powerOffTimeMs, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_powerError != null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "alert alert-danger py-2 mb-2");
            builder.AddContent(40, _powerError);
            builder.CloseElement();
        }
        if (_powerOk)
            builder.AddMarkupContent(41, "<div class=\"alert alert-success py-2 mb-2\">Power command sent.</div>");

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", "btn btn-warning btn-sm");
        // SendPowerAsync sends _powerMode and _powerOffTimeMs together to the selected port.
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendPowerAsync));
        builder.AddAttribute(45, "disabled", _busy);
        if (_busy && _operation == Op.Power)
            builder.AddMarkupContent(46, Spinner);
        builder.AddContent(47, "Send");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the polled status. An error takes priority over the table, and the table is rebuilt
    /// from the latest _status on every render.
    /// </summary>
    private void RenderStatusCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddAttribute(2, "style", "min-width:320px; max-width:420px");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        builder.OpenElement(5, "h5");
        builder.AddAttribute(6, "class", "card-title d-flex align-items-center gap-2");
        builder.AddContent(7, "Status — port ");
        builder.AddContent(8, _portNumber);
        builder.OpenElement(9, "span");
        // The spinner is hidden with the invisible class instead of being removed, so it keeps its
        // space in the title.
        builder.AddAttribute(10, "class", "spinner-border spinner-border-sm text-secondary " + (_statusPolling ? "" : "invisible"));
        builder.AddAttribute(11, "role", "status");
        builder.AddAttribute(12, "title", "Polling…");
        builder.CloseElement();
        builder.CloseElement();

        if (_statusError != null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-danger py-2 mb-0");
            builder.AddContent(15, _statusError);
            builder.CloseElement();
        }
        else if (_status is { } s)
        {
            builder.OpenElement(16, "table");
            builder.AddAttribute(17, "class", "table table-sm mb-0");
            builder.OpenElement(18, "tbody");

            builder.OpenElement(19, "tr");
            builder.AddMarkupContent(20, "<th scope=\"row\" style=\"width:55%\">Port Status</th>");
            builder.OpenElement(21, "td");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "badge " + PortStatusBadgeClass(s.PortStatusInfo));
            builder.AddContent(24, PortStatusLabel(s.PortStatusInfo));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "tr");
            builder.AddMarkupContent(26, "<th scope=\"row\">Quality</th>");
            builder.OpenElement(27, "td");
            // QualityFlags always yields two entries, one for input and one for output process
            // data; an invalid entry gets the warning colour.
            foreach (var (label, bad) in QualityFlags(s.PortQualityInfo))
            {
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "badge " + (bad ? "text-bg-warning" : "text-bg-secondary") + " me-1");
                builder.AddContent(30, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Each text row gets its own region because RenderTextRow restarts numbering at 0.
            builder.OpenRegion(31);
            RenderTextRow(builder, "Revision", RevisionLabel(s.RevisionId));
            builder.CloseRegion();
            builder.OpenRegion(32);
            RenderTextRow(builder, "Baud Rate", TransmissionRateLabel(s.TransmissionRate));
            builder.CloseRegion();
            builder.OpenRegion(33);
            RenderTextRow(builder, "Master Cycle Time", ToCycleTimeString(s.MasterCycleTime));
            builder.CloseRegion();
            builder.OpenRegion(34);
            RenderTextRow(builder, "Input Data", s.InputDataLength + " byte(s)");
            builder.CloseRegion();
            builder.OpenRegion(35);
            RenderTextRow(builder, "Output Data", s.OutputDataLength + " byte(s)");
            builder.CloseRegion();
            builder.OpenRegion(36);
            RenderTextRow(builder, "Vendor ID", VendorIdLookup.Resolve(s.VendorId) + " " + s.VendorId);
            builder.CloseRegion();
            builder.OpenRegion(37);
            RenderTextRow(builder, "Device ID", s.DeviceId.ToString());
            builder.CloseRegion();

            // With entries present, each entry shows its qualifier and code in hex, for example
            // "Q=0x0A Code=0x00FF", followed by the IODD text when one exists. With no entries, a
            // single "None" row is shown.
            if (s.DiagEntries.Length != 0)
            {
                builder.OpenElement(38, "tr");
                builder.AddMarkupContent(39, "<th scope=\"row\">Diagnostics</th>");
                builder.OpenElement(40, "td");
                foreach (var d in s.DiagEntries)
                {
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "font-monospace small");
                    builder.AddContent(43, $"Q=0x{d.EventQualifier:X2} Code=0x{d.EventCode:X4}");
                    builder.CloseElement();
                    // DiagText returns null when the port has no loaded IODD or the IODD has no
                    // matching event, so the text line is left out.
                    var text = DiagText(d.EventCode);
                    if (!string.IsNullOrEmpty(text))
                    {
                        builder.OpenElement(44, "div");
                        builder.AddAttribute(45, "class", "small mb-1");
                        builder.AddContent(46, text);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(47, "<tr><th scope=\"row\">Diagnostics</th><td class=\"text-muted\">None</td></tr>");
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds a two-cell row. The header is inserted as raw markup, while the text is added as
    /// content and therefore escaped.
    /// </summary>
    private static void RenderTextRow(RenderTreeBuilder builder, string header, string text)
    {
        builder.OpenElement(0, "tr");
        builder.AddMarkupContent(1, "<th scope=\"row\">" + header + "</th>");
        builder.OpenElement(2, "td");
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The handler is attached before the timer starts. The timer, due at 0 with a 500 ms period,
    /// runs whether or not the master is connected; each tick returns while Smi is null.
    /// </summary>
    protected override void OnInitialized()
    {
        Connection.StateChanged += OnStateChanged;
        // Start polling once; first tick fires immediately.
        _statusTimer = new(OnStatusTick, null, 0, 500);
    }

    /// <summary>
    /// The first load happens only if the page is first drawn while connected; later loads come
    /// from the port input, the Read button or a page reload.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && Connection.State == ConnectionState.Connected)
            await LoadAsync();
    }

    /// <summary>
    /// Converts the encoded cycle-time byte to milliseconds with CycleTime.ToMs, shows one decimal
    /// in the current culture, and appends the raw byte in hex.
    /// </summary>
    private static string ToCycleTimeString(byte cycleTime)
        => CycleTime.ToMs(cycleTime).ToString("F1") + " ms (0x" + cycleTime.ToString("X2") + ")";

    private static string VendorId2String(uint vendorId)
        => VendorIdLookup.Resolve((ushort)vendorId) + " ms (0x" + vendorId.ToString() + ")";

    /// <summary>
    /// Returns quietly when there is no SMI channel. On success it stores the result and copies it
    /// into the edit fields, which also clears the write messages. On failure it drops _cfg, which
    /// hides the configuration card, and logs the exception.
    /// </summary>
    private async Task LoadAsync()
    {
        if (Connection.Smi is null) return;
        _loadError = null;
        _writeOk = false;
        _busy = true;
        _operation = Op.Reading;
        // Renders the busy state and the Read spinner before the await, since the read can take a
        // while.
        StateHasChanged();
        try
        {
            _cfg = await Connection.Smi.ReadbackPortConfigurationAsync(_portNumber);
            ResetEdits();
        }
        catch (Exception ex)
        {
            _loadError = "Read failed: " + ex.Message;
            _cfg = null;
            Log.LogException($"Port {_portNumber} ReadbackPortConfiguration failed", ex);
        }
        finally
        {
            _busy = false;
            _operation = Op.None;
        }
        // This explicit render is needed when the call comes from OnAfterRenderAsync, which does
        // not re-render on its own after the await.
        StateHasChanged();
    }

    /// <summary>
    /// Needs a prior read. It builds the configuration from the edit fields and sends it, with the
    /// cycle time forced to 0 on a legacy connection. Only the Write button's event callback calls
    /// it, and that callback re-renders once the task ends, so no final StateHasChanged is made
    /// here.
    /// </summary>
    private async Task WriteAsync()
    {
        if (Connection.Smi is null || _cfg is null) return;
        _writeError = null;
        _writeOk = false;
        _busy = true;
        _operation = Op.Writing;
        StateHasChanged();
        try
        {
            // CycleTime.FromMs encodes the millisecond value into the byte the master expects; the
            // vendor ID keeps only its low 16 bits.
            var newConfig = new PortConfigResult(
                _editMode,
                _editValidation,
                _editIq,
                CycleTime.FromMs(_editCycleMs),
                (ushort)_editVendorId,
                _editDeviceId);

            // API.md §9.8: cycle time is sent as 0x00 on legacy iqLink.
            var effective = Connection.IsLegacy
                ? newConfig with { PortCycleTime = 0x00 }
                : newConfig;

            await Connection.Smi.SetPortConfigurationAsync(_portNumber, effective);
            // Stores newConfig rather than effective, so the card and a later Reset keep the cycle
            // time the user typed, not the 0 sent on a legacy master.
            _cfg = newConfig;
            _writeOk = true;
        }
        catch (Exception ex)
        {
            _writeError = "Write failed: " + ex.Message;
            Log.LogException($"Port {_portNumber} PortConfiguration write failed", ex);
        }
        finally
        {
            _busy = false;
            _operation = Op.None;
        }
    }

    /// <summary>
    /// Sends the mode and the off time in one call. _powerOk and _powerError are cleared first, so
    /// only the latest outcome is shown.
    /// </summary>
    private async Task SendPowerAsync()
    {
        if (Connection.Smi is null) return;
        _powerError = null;
        _powerOk = false;
        _busy = true;
        _operation = Op.Power;
        StateHasChanged();
        try
        {
            await Connection.Smi.SetPortPowerAsync(_portNumber, _powerMode, _powerOffTimeMs);
            _powerOk = true;
        }
        catch (Exception ex)
        {
            _powerError = "Power command failed: " + ex.Message;
            Log.LogException($"Port {_portNumber} power command failed", ex);
        }
        finally
        {
            _busy = false;
            _operation = Op.None;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Does nothing until a read has succeeded. The cycle-time byte is converted back to
    /// milliseconds for the editor, and both write messages are cleared.
    /// </summary>
    private void ResetEdits()
    {
        if (_cfg is null) return;
        _editMode = _cfg.PortMode;
        _editValidation = _cfg.ValidationBackup;
        _editIq = _cfg.IqBehavior;
        _editCycleMs = CycleTime.ToMs(_cfg.PortCycleTime);
        _editVendorId = _cfg.VendorId;
        _editDeviceId = _cfg.DeviceId;
        _writeOk = false;
        _writeError = null;
    }

    /// <summary>
    /// Subscribed in OnInitialized and removed in Dispose.
    /// </summary>
    private void OnStateChanged()
    {
        // A legacy connection has no timed power off (API.md §9.9) — auto-switch to permanent
        // on so the Send button never silently ignores "Timed power off".
        if (Connection.IsLegacy && _powerMode == 0)
            _powerMode = 2;
        // Called from a connection-worker continuation, not on the Blazor context.
        _ = InvokeAsync(StateHasChanged);
    }

    // Fire-and-forget background poll — the poll itself runs on the SMI worker, this only
    // marshals the result back to the Blazor sync context. Overlapping ticks are dropped.
    private void OnStatusTick(object? _)
    {
        // Smi is read once into a local, so the background task uses the same channel even if the
        // connection changes during the poll.
        var smi = Connection.Smi;
        if (smi is null || _statusPolling) return;
        _statusPolling = true;
        // The port is captured now, so the result belongs to the port that was selected when the
        // tick started.
        var port = _portNumber;
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await smi.GetPortStatusAsync(port);
                // Status, error and the polling flag are all updated on the Blazor context.
                // Clearing _statusPolling here lets the next tick start a new poll.
                await InvokeAsync(() => { _status = result; _statusError = null; _statusPolling = false; StateHasChanged(); });
            }
            catch (Exception ex)
            {
                await InvokeAsync(() => { _statusError = "Status error: " + ex.Message; _statusPolling = false; StateHasChanged(); });
                Log.LogException($"Port {_portNumber} PortStatus poll failed", ex);
            }
        });
    }

    /// <summary>
    /// Stops the timer first, so no new tick starts after the handler is removed. A poll already
    /// running can still finish through InvokeAsync.
    /// </summary>
    public void Dispose()
    {
        _statusTimer?.Dispose();
        Connection.StateChanged -= OnStateChanged;
    }

    /// <summary>
    /// Known modes show their name and byte value; any other value falls back to the enum's
    /// ToString.
    /// </summary>
    private static string PortModeLabel(PortMode m) => m switch
    {
        PortMode.Deactivated   => "Deactivated (0x00)",
        PortMode.IoLinkManual  => "IO-Link Manual (0x01)",
        PortMode.IoLinkAutostart => "IO-Link Autostart (0x02)",
        PortMode.DigitalInput  => "DI on C/Q (0x03)",
        PortMode.DigitalOutput => "DO on C/Q (0x04)",
        _                      => m.ToString(),
    };

    private static string ValidationLabel(ValidationBackup v) => v switch
    {
        ValidationBackup.NoCheckBackupRestore => "No check (0x00)",
        ValidationBackup.TypeCompatV10        => "Type compatible V1.0 (0x01)",
        ValidationBackup.TypeCompatV11        => "Type compatible V1.1 (0x02)",
        ValidationBackup.CompatibleBackupRestore => "Compatible + Backup & Restore (0x03)",
        ValidationBackup.CompatibleRestoreOnly   => "Compatible + Restore only (0x04)",
        _                                     => v.ToString(),
    };

    private static string IqLabel(IqBehavior iq) => iq switch
    {
        IqBehavior.NoSupport => "No support (0x00)",
        IqBehavior.DigitalInput => "Digital Input (0x01)",
        IqBehavior.DigitalOutput => "Digital Output (0x02)",
        _ => iq.ToString(),
    };

    // ── Port status readback helpers (API.md §9.7, classic only) ─────────────

    private static string PortStatusBadgeClass(PortStatusInfo s) => s switch
    {
        PortStatusInfo.NoDeviceCqLine => "text-bg-danger",
        PortStatusInfo.Deactivated    => "text-bg-secondary",
        PortStatusInfo.PortDiagError  => "text-bg-warning",
        PortStatusInfo.PreOpError     => "text-bg-danger",
        PortStatusInfo.Operate        => "text-bg-success",
        PortStatusInfo.DigitalInput   => "text-bg-primary",
        PortStatusInfo.DigitalOutput  => "text-bg-primary",
        _                             => "text-bg-secondary",
    };

    /// <summary>
    /// Values without a case, such as PreOpError, are shown as their raw byte in hex, while the
    /// badge class for PreOpError is still danger.
    /// </summary>
    private static string PortStatusLabel(PortStatusInfo s) => s switch
    {
        PortStatusInfo.NoDeviceCqLine  => "No device (0x00)",
        PortStatusInfo.Deactivated     => "Deactivated (0x01)",
        PortStatusInfo.PortDiagError   => "Port diagnostic (0x02)",
        PortStatusInfo.Operate         => "Operate (0x04)",
        PortStatusInfo.DigitalInput    => "DI on C/Q (0x05)",
        PortStatusInfo.DigitalOutput   => "DO on C/Q (0x06)",
        _                              => $"0x{(byte)s:X2}",
    };

    /// <summary>
    /// Always yields exactly two entries, input then output, each marked true when its invalid flag
    /// is set in q.
    /// </summary>
    private static IEnumerable<(string label, bool bad)> QualityFlags(PortQualityInfo q)
    {
        yield return q.HasFlag(PortQualityInfo.PdInvalid)
            ? ("PDIn invalid", true)
            : ("PDIn valid", false);
        yield return q.HasFlag(PortQualityInfo.PdoutInvalid)
            ? ("PDOut invalid", true)
            : ("PDOut valid", false);
    }

    /// <summary>
    /// Revisions other than V1.0 and V1.1 are shown as their raw byte in hex.
    /// </summary>
    private static string RevisionLabel(RevisionId r) => r switch
    {
        RevisionId.V10 => "V1.0",
        RevisionId.V11 => "V1.1",
        _              => $"0x{(byte)r:X2}",
    };

    /// <summary>
    /// A zero value that matches none of the named cases reads "Not detected"; any other unnamed
    /// value is shown in hex.
    /// </summary>
    private static string TransmissionRateLabel(TransmissionRate t) => t switch
    {
        TransmissionRate.Com1 => "COM1 — 4.8 kBaud",
        TransmissionRate.Com2 => "COM2 — 38.4 kBaud",
        TransmissionRate.Com3 => "COM3 — 230.4 kBaud",
        _                     => t == 0 ? "Not detected" : $"0x{(byte)t:X2}",
    };

    /// <summary>
    /// Falls back to 1 until the master's identity is known, which limits the port input to port 1.
    /// </summary>
    private int MaxPorts => Connection.MasterIdent?.MaxNumberOfPorts ?? 1;

    /// <summary>
    /// Looks up the event code in the IODD loaded for the selected port and returns its text, or
    /// null when no IODD is loaded or the code is not defined as an event.
    /// </summary>
    private string? DiagText(ushort code)
    {
        var loaded = Iodd.For(_portNumber);
        if (loaded is null) return null;
        var evt = loaded.Device.Event(code);
        return evt is null ? null : loaded.Device.Text(evt.Name);
    }

    /// <summary>
    /// Running action that decides which button shows the spinner; None whenever _busy is false.
    /// </summary>
    private enum Op { None, Reading, Writing, Power }
}
