/*
 * Renders the start page for connecting to an IO-Link master over a serial port and, once
 * connected, shows the master's identification data. Apart from the port list and the current
 * selection, the page keeps no connection state of its own. It reads State, Progress,
 * ErrorMessage, MasterIdent and the rest from the injected IMasterConnection on each render, and
 * redraws when that service raises StateChanged. When AvailablePorts returns null, the port is
 * picked by the host at connect time, so the page swaps the port dropdown and refresh button for
 * help text and two picker links. Connect, Choose and Disconnect pass the work to the service, and
 * each connect attempt gets a fresh CancellationTokenSource that Disconnect and Dispose cancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text;
using iqToolPro.Services;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Components.Pages;

/// <summary>
/// Served at the site root. It implements IDisposable so it can unsubscribe from the connection's
/// StateChanged event and cancel a pending connect when it is removed.
/// </summary>
[Route("/")]
public class Home : ComponentBase, IDisposable
{
    [Inject] private IMasterConnection Connection { get; set; } = default!;

    /// <summary>
    /// Port names from the last RefreshPorts call. This stays empty while _hostPicksPort is true.
    /// </summary>
    private string[] _availablePorts = Array.Empty<string>();
    /// <summary>
    /// True when the connection reported no port list (null), meaning the port is chosen at connect
    /// time rather than from the dropdown.
    /// </summary>
    private bool _hostPicksPort;
    /// <summary>
    /// The dropdown selection. The empty string is the "Auto (scan all)" option, and Connect turns
    /// it into a null port.
    /// </summary>
    private string _selectedPort = "";
    /// <summary>
    /// Token source of the most recent Connect or Choose call. Disconnect and Dispose cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Only the Connecting state counts as busy. The dropdown, the Connect and refresh buttons and
    /// the picker links are disabled only while a connection attempt is running.
    /// </summary>
    private bool IsBusy => Connection.State == ConnectionState.Connecting;

    /// <summary>
    /// Any state other than the three named ones, including Disconnected, shows as "Disconnected".
    /// </summary>
    private string StatusText => Connection.State switch
    {
        ConnectionState.Connected => "Connected",
        ConnectionState.Connecting => "Connecting…",
        ConnectionState.Error => "Error",
        _ => "Disconnected"
    };

    /// <summary>
    /// These are Bootstrap badge classes matching StatusText case by case, with grey for every
    /// unlisted state.
    /// </summary>
    private string StatusBadgeClass => Connection.State switch
    {
        ConnectionState.Connected => "badge text-bg-success",
        ConnectionState.Connecting => "badge text-bg-warning",
        ConnectionState.Error => "badge text-bg-danger",
        _ => "badge text-bg-secondary"
    };

    /// <summary>
    /// The result is empty for any client kind besides the two listed. It is only rendered while
    /// connected.
    /// </summary>
    private string ClientKindText => Connection.ActiveClient switch
    {
        ClientKind.SmiG06 => "SMI (G06)",
        ClientKind.Legacy => "Legacy (iqInterface / iqLink)",
        _ => ""
    };

    /// <summary>
    /// Maps the master type byte to a label. Value 1 shows "Reserved" without the number, while 5
    /// through 255 fall to the default arm, so 7 yields "Reserved (7)".
    /// </summary>
    private static string MasterTypeText(byte v) => v switch
    {
        0 => "Unspecific (manufacturer specific)",
        1 => "Reserved",
        2 => "Master acc. to this specification or later",
        3 => "FS_Master",
        4 => "W_Master",
        _ => $"Reserved ({v})"
    };

    /// <summary>
    /// Bit positions and labels shown as badges for the Features1 byte. Bits not listed here are
    /// never displayed.
    /// </summary>
    private static readonly (int Bit, string Name)[] Features1Bits =
    [
        (0, "Write Batch Parameters"),
        (1, "Read Batch Parameters"),
        (2, "PortPowerOffOn"),
    ];

    /// <summary>
    /// Returns raw HTML with one badge per entry in Features1Bits, green when the bit is set and
    /// faded grey when it is clear. For example, v = 5 (binary 101) lights Write Batch Parameters
    /// and PortPowerOffOn and greys out Read Batch Parameters. Bits 3 to 7 are ignored. The caller
    /// wraps the result in MarkupString so the span tags render as elements.
    /// </summary>
    private static string Features1Badges(byte v)
    {
        var sb = new StringBuilder();
        foreach (var (bit, name) in Features1Bits)
        {
            // 1 << bit builds the mask for this entry's bit, so bit 2 tests v & 4.
            var set = (v & (1 << bit)) != 0;
            var css = set ? "bg-success" : "bg-secondary opacity-50";
            sb.Append($"<span class=\"badge {css} me-1\" title=\"bit {bit}\">{name}</span>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Lists the set bits of Features2 by name, lowest bit first, and always appends the byte in
    /// eight-digit binary. For example, 0x03 gives "VAUX1, VAUX2 (0b00000011)" and 0 gives "none
    /// (0b00000000)".
    /// </summary>
    private static string Features2Text(byte v)
    {
        var set = new List<string>();
        if ((v & 0x01) != 0) set.Add("VAUX1");
        if ((v & 0x02) != 0) set.Add("VAUX2");
        if ((v & 0x04) != 0) set.Add("Bit2");
        if ((v & 0x08) != 0) set.Add("Bit3");
        if ((v & 0x10) != 0) set.Add("Bit4");
        if ((v & 0x20) != 0) set.Add("Bit5");
        if ((v & 0x40) != 0) set.Add("Bit6");
        if ((v & 0x80) != 0) set.Add("Bit7");
        // PadLeft restores the leading zeros that Convert.ToString drops, so 3 prints as 00000011
        // rather than 11.
        return set.Count == 0
            ? $"none (0b{Convert.ToString(v, 2).PadLeft(8, '0')})"
            : $"{string.Join(", ", set)} (0b{Convert.ToString(v, 2).PadLeft(8, '0')})";
    }

    /// <summary>
    /// Maps a port type byte to a label. Values 7 to 127 fall through to "Reserved", and 128 to 255
    /// are "Manufacturer specific". The &gt;= 128 arm must precede the discard arm, which catches
    /// everything else.
    /// </summary>
    private static string PortTypeText(byte v) => v switch
    {
        0 => "Class A",
        1 => "Class A with PortPowerOffOn",
        2 => "Class B",
        3 => "FS_Port_A without OSSDe",
        4 => "FS_Port_A with OSSDe",
        5 => "FS_Port_B",
        6 => "W_Port",
        >= 128 => $"Manufacturer specific ({v})",
        _ => $"Reserved ({v})"
    };

    /// <summary>
    /// Builds the markup by hand. The literal sequence numbers stay fixed per source position, so
    /// the renderer can diff consistently; elements emitted inside loops reuse the same numbers on
    /// each iteration. The first card, with port choice, buttons, status and alerts, always
    /// renders. The identification card follows only when connected and identification data is
    /// present.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "iqToolPro — Connections");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<div class=\"page-header\"><h1>IO-Link Master</h1></div>\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card mb-3");
        builder.AddAttribute(7, "style", "max-width: 480px;");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card-body");
        builder.AddMarkupContent(10, "<h5 class=\"card-title\">Serial Port</h5>");

        // Host-picked mode shows instructions instead of a port dropdown.
        if (_hostPicksPort)
        {
            builder.AddMarkupContent(11,
                "<div class=\"text-muted small mb-3\">" +
                "<p class=\"mb-1\">Press <strong>Connect</strong> to reach your iqLink or iqInterface.</p>\n                " +
                "<p class=\"mb-1\"><strong>First time?</strong> Your browser shows a list. Choose <em>USB Serial Port</em>.</p>\n                " +
                "<p class=\"mb-1\"><strong>Several in the list?</strong> Unplug your master, and the entry that disappears is yours.</p>\n                " +
                "<p class=\"mb-0\"><strong>Not in the list?</strong> Click <em>My master isn't listed</em>.</p></div>");
        }
        else
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "mb-3");
            builder.AddMarkupContent(14, "<label class=\"form-label\">Port</label>\n                ");
            // The value attribute, the onchange binder and SetUpdatesAttributeName("value")
            // together form two-way binding. A change writes the chosen option's value into
            // _selectedPort, and the next render shows it as selected.
            builder.OpenElement(15, "select");
            builder.AddAttribute(16, "class", "form-select");
            builder.AddAttribute(17, "disabled", IsBusy);
            builder.AddAttribute(18, "value", BindConverter.FormatValue(_selectedPort));
            builder.AddAttribute(19, "onchange",
                EventCallback.Factory.CreateBinder(this, value => _selectedPort = value, _selectedPort));
            builder.SetUpdatesAttributeName("value");
            // The first option has an empty value, which matches the empty _selectedPort that
            // means Auto.
            builder.OpenElement(20, "option");
            builder.AddAttribute(21, "value");
            builder.AddContent(22, "Auto (scan all)");
            builder.CloseElement();
            foreach (var port in _availablePorts)
            {
                builder.OpenElement(23, "option");
                builder.AddAttribute(24, "value", port);
                builder.AddContent(25, port);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "d-flex gap-2 align-items-center");
        // Only one of Disconnect or Connect is shown. Connect stays visible, but disabled, while
        // Connecting, so its spinner can appear.
        if (Connection.State == ConnectionState.Connected)
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "btn btn-danger");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Disconnect));
            builder.AddContent(31, "Disconnect");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "btn btn-primary");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Connect));
            builder.AddAttribute(35, "disabled", IsBusy);
            if (Connection.State == ConnectionState.Connecting)
                builder.AddMarkupContent(36, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\"></span>");
            builder.AddMarkupContent(37, "                    Connect\n                ");
            builder.CloseElement();
        }
        // The refresh button only makes sense when this page owns the port list.
        if (!_hostPicksPort)
        {
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPorts));
            builder.AddAttribute(41, "disabled", IsBusy);
            builder.AddAttribute(42, "title", "Refresh port list");
            builder.AddContent(43, "↺");
            builder.CloseElement();
        }
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "ms-2 " + StatusBadgeClass);
        builder.AddContent(46, StatusText);
        builder.CloseElement();
        if (Connection.State == ConnectionState.Connected)
        {
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "ms-1 badge text-bg-info");
            builder.AddAttribute(49, "title", "Active SMI client");
            builder.AddContent(50, ClientKindText);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The picker links appear only in host-picked mode and only while not connected. Both
        // start a new pick and connect through Choose; they differ only in the filter passed.
        if (_hostPicksPort && Connection.State != ConnectionState.Connected)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "small mt-2 d-flex flex-wrap column-gap-3");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "btn btn-link btn-sm p-0 align-baseline");
            builder.AddAttribute(56, "disabled", IsBusy);
            builder.AddAttribute(57, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(PortFilter.MastersOnly)));
            builder.AddMarkupContent(58, "Choose another device…");
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n                ");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "btn btn-link btn-sm p-0 align-baseline");
            builder.AddAttribute(63, "disabled", IsBusy);
            builder.AddAttribute(64, "title", "Lists every serial port, e.g. for an iqInterface on a serial cable");
            builder.AddAttribute(65, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(PortFilter.AllSerialPorts)));
            builder.AddContent(66, "My master isn't listed");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Connection.State == ConnectionState.Connecting)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "alert alert-info mt-3 mb-0 py-2 d-flex align-items-center gap-2");
            builder.AddMarkupContent(69, "<span class=\"spinner-border spinner-border-sm text-primary flex-shrink-0\" role=\"status\" aria-hidden=\"true\"></span>\n                ");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "flex-grow-1");
            builder.AddMarkupContent(72, "<div class=\"fw-semibold\">Connecting…</div>\n                    ");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "small text-muted");
            // This shows the service's progress text, or "Preparing…" while it is still null.
            builder.AddContent(75, Connection.Progress ?? "Preparing…");
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                    ");
            builder.AddMarkupContent(77, "<div class=\"progress mt-2\" style=\"height:4px;\"><div class=\"progress-bar progress-bar-striped progress-bar-animated bg-primary\" role=\"progressbar\" style=\"width:100%\"></div></div>");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The error alert needs both the Error state and a non-null message. An Error state with
        // no message shows only the red badge.
        if (Connection.State == ConnectionState.Error && Connection.ErrorMessage != null)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "alert alert-danger mt-3 mb-0 py-2");
            builder.AddContent(80, Connection.ErrorMessage);
            builder.CloseElement();
        }
        // These closes end the card-body and card opened at 115 and 118. They must come before the
        // early returns below, so the render tree is balanced on every path.
        builder.CloseElement();
        builder.CloseElement();

        if (Connection.State != ConnectionState.Connected)
            return;
        MasterIdentResult? ident = Connection.MasterIdent;
        if (ident is null)
            return;

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "card");
        builder.AddAttribute(83, "style", "max-width: 560px;");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "card-body");
        builder.AddMarkupContent(86, "<h5 class=\"card-title\">Master Identification</h5>");
        // Legacy clients still get the identification table, headed by a notice about the
        // operations they lack.
        if (Connection.IsLegacy)
        {
            builder.AddMarkupContent(87, "<div class=\"alert alert-info py-2 mb-3\">\n                    Legacy client — Data Storage, Parameter Batch, and DI/DO C/Q operations are not available.\n                </div>");
        }
        builder.OpenElement(88, "table");
        builder.AddAttribute(89, "class", "table table-sm mb-0");
        builder.OpenElement(90, "tbody");

        builder.OpenElement(91, "tr");
        builder.AddMarkupContent(92, "<th scope=\"row\" style=\"width:40%\">Port</th>\n                        ");
        builder.OpenElement(93, "td");
        // This shows the port the service actually connected on, which may differ from the
        // dropdown value when Auto or host picking was used.
        builder.AddContent(94, Connection.ConnectedPort);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n                    ");

        builder.OpenElement(96, "tr");
        builder.AddMarkupContent(97, "<th scope=\"row\">Vendor ID</th>\n                        ");
        builder.OpenElement(98, "td");
        builder.AddContent(99, ident.VendorId);
        builder.AddContent(100, " ");
        builder.OpenElement(101, "span");
        builder.AddAttribute(102, "class", "text-muted small");
        builder.AddContent(103, "(");
        // The vendor name from VendorIdLookup is shown in parentheses after the numeric ID.
        builder.AddContent(104, VendorIdLookup.Resolve(ident.VendorId));
        builder.AddContent(105, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n                    ");

        builder.OpenElement(107, "tr");
        builder.AddMarkupContent(108, "<th scope=\"row\">Master ID</th>\n                        ");
        builder.OpenElement(109, "td");
        builder.AddContent(110, ident.MasterId);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n                    ");

        builder.OpenElement(112, "tr");
        builder.AddMarkupContent(113, "<th scope=\"row\">Master Type</th>\n                        ");
        builder.OpenElement(114, "td");
        builder.AddContent(115, MasterTypeText(ident.MasterType));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n                    ");

        builder.OpenElement(117, "tr");
        builder.AddMarkupContent(118, "<th scope=\"row\">Features 1</th>\n                        ");
        builder.OpenElement(119, "td");
        // MarkupString is needed because Features1Badges returns HTML. Plain AddContent would show
        // the tags as text.
        builder.AddContent(120, new MarkupString(Features1Badges(ident.Features1)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(121, "\n                    ");

        builder.OpenElement(122, "tr");
        builder.AddMarkupContent(123, "<th scope=\"row\">Features 2</th>\n                        ");
        builder.OpenElement(124, "td");
        builder.AddContent(125, Features2Text(ident.Features2));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n                    ");

        builder.OpenElement(127, "tr");
        builder.AddMarkupContent(128, "<th scope=\"row\">Max Ports</th>\n                        ");
        builder.OpenElement(129, "td");
        builder.AddContent(130, ident.MaxNumberOfPorts);
        builder.CloseElement();
        builder.CloseElement();

        // One row is added per entry in PortTypes, which may differ from MaxNumberOfPorts. Labels
        // are 1-based, so index 0 renders as "Port 1 Type".
        for (var i = 0; i < ident.PortTypes.Length; i++)
        {
            builder.OpenElement(131, "tr");
            builder.OpenElement(132, "th");
            builder.AddAttribute(133, "scope", "row");
            builder.AddContent(134, "Port ");
            builder.AddContent(135, i + 1);
            builder.AddContent(136, " Type");
            builder.CloseElement();
            builder.AddMarkupContent(137, "\n                            ");
            builder.OpenElement(138, "td");
            builder.AddContent(139, PortTypeText(ident.PortTypes[i]));
            builder.CloseElement();
            builder.CloseElement();
        }

        // These close tbody, table, card-body and card, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribing before the first render means any state change from here on triggers a redraw.
    /// The initial RefreshPorts call decides which layout the first render uses.
    /// </summary>
    protected override void OnInitialized()
    {
        Connection.StateChanged += OnStateChanged;
        RefreshPorts();
    }

    /// <summary>
    /// Queries the connection for ports and picks the mode. If the current selection is no longer
    /// listed, it resets to Auto. In host-picked mode the list is empty, so the selection always
    /// resets to "".
    /// </summary>
    private void RefreshPorts()
    {
        // null means the browser scans on Connect; empty means a native host listed nothing.
        var ports = Connection.AvailablePorts();
        _hostPicksPort = ports is null;
        _availablePorts = ports ?? Array.Empty<string>();

        if (!_availablePorts.Contains(_selectedPort))
            _selectedPort = "";
    }

    /// <summary>
    /// Starts a connect attempt on the selected port, or null for Auto. Cancellation ends the
    /// attempt quietly, while other exceptions from ConnectAsync propagate to the caller. State
    /// updates reach the page through StateChanged, not through this method.
    /// </summary>
    private async Task Connect()
    {
        _cts = new CancellationTokenSource();
        var port = string.IsNullOrEmpty(_selectedPort) ? null : _selectedPort;
        try
        {
            await Connection.ConnectAsync(port, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Canceled by the user.
        }
    }

    /// <summary>
    /// Same pattern as Connect, but the service is asked to let the user pick a device using the
    /// given filter before connecting.
    /// </summary>
    private async Task Choose(PortFilter filter)
    {
        _cts = new CancellationTokenSource();
        try
        {
            await Connection.ChooseAndConnectAsync(filter, _cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Cancels the token from the last connect attempt first, so a still-running ConnectAsync or
    /// ChooseAndConnectAsync observes cancellation. It then asks the service to disconnect.
    /// </summary>
    private void Disconnect()
    {
        _cts?.Cancel();
        Connection.Disconnect();
    }

    /// <summary>
    /// StateChanged may be raised outside the renderer's synchronization context, so
    /// StateHasChanged is queued through InvokeAsync. The returned task is not awaited.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribes first so the connection stops calling into this component, then cancels and
    /// releases the last token source.
    /// </summary>
    public void Dispose()
    {
        Connection.StateChanged -= OnStateChanged;
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
