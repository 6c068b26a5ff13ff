using iqToolPro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace iqToolPro.Components.Pages;

/// <summary>
/// Connections page, code-behind (logic only — the markup lives in
/// <c>Home.razor</c>).
/// </summary>
[Route("/")]
public partial class Home : IDisposable
{
    [Inject]
    private IMasterConnection Connection { get; set; } = null!;

    private string[] _availablePorts = [];
    private string _selectedPort = "";

    // Does the host pick the serial port itself? If so, don't
    // enumerate ports — leave the choice to the browser's own port dialog.
    private bool _hostPicksPort;
    private CancellationTokenSource? _cts;

    // Shown while a state value is unknown (e.g. not yet read, or nothing
    // connected) rather than a misleading "0" or a blank.
    private const string NotAvailable = "not available";

    /// <summary>
    /// The order of this table sets the order of the badges. Bits not listed here are not shown.
    /// </summary>
    private static readonly (int Bit, string Name)[] Features1Bits =
    [
        (0, "Write Batch Parameters"),
        (1, "Read Batch Parameters"),
        (2, "PortPowerOffOn"),
    ];

    /// <summary>
    /// Only Connecting counts as busy, so the controls stay enabled after an Error.
    /// </summary>
    private bool IsBusy =>
        Connection.State is ConnectionState.Connecting;

    private string StatusText => Connection.State switch
    {
        ConnectionState.Connected => "Connected",
        ConnectionState.Connecting => "Connecting…",
        ConnectionState.Error => "Error",
        _ => "Disconnected",
    };

    private string StatusBadgeClass => Connection.State switch
    {
        ConnectionState.Connected => "badge text-bg-success",
        ConnectionState.Connecting => "badge text-bg-warning",
        ConnectionState.Error => "badge text-bg-danger",
        _ => "badge text-bg-secondary",
    };

    /// <summary>
    /// Any other client kind shows an empty badge.
    /// </summary>
    private string ClientKindText => Connection.ActiveClient switch
    {
        ClientKind.SmiG06 => "SMI (G06)",
        ClientKind.Legacy => Connection.MasterName is { } name
            ? name + " (legacy)"
            : "Legacy",
        _ => "",
    };

    // --- Master Identification display helpers ---------------------

    private static string MasterTypeText(byte v) => v switch
    {
        0 => "Unspecific (manufacturer specific)",
        1 => "Reserved",
        2 => "Master acc. to this specification or later",
        3 => "FS_Master",
        4 => "W_Master",
        _ => $"Reserved ({v})",
    };

    private static string Features1Badges(byte v)
    {
        var parts = new System.Text.StringBuilder();
        foreach (var (bit, name) in Features1Bits)
        {
            bool set = (v & (1 << bit)) != 0;
            string cls = set ? "bg-success" : "bg-secondary opacity-50";
            // The result is rendered unescaped as a MarkupString, so only the fixed names and bit
            // numbers from Features1Bits go into it. Every listed bit gets a badge; unset bits are
            // dimmed rather than hidden.
            parts.Append($"<span class=\"badge {cls} me-1\" title=\"bit {bit}\">{name}</span>");
        }
        return parts.ToString();
    }

    private static string Features2Text(byte v)
    {
        var list = new System.Collections.Generic.List<string>();
        if ((v & 1) != 0) list.Add("VAUX1");
        if ((v & 2) != 0) list.Add("VAUX2");
        // Bits 2..7 are reserved — show them by bit number
        if ((v & 4) != 0) list.Add("Bit2");
        if ((v & 8) != 0) list.Add("Bit3");
        if ((v & 16) != 0) list.Add("Bit4");
        if ((v & 32) != 0) list.Add("Bit5");
        if ((v & 64) != 0) list.Add("Bit6");
        if ((v & 128) != 0) list.Add("Bit7");

        // Examples: 0b00000101 gives "VAUX1, Bit2 (0b00000101)", and 0 gives "none (0b00000000)".
        if (list.Count == 0)
            return $"none (0b{Convert.ToString(v, 2).PadLeft(8, '0')})";
        return $"{string.Join(", ", list)} (0b{Convert.ToString(v, 2).PadLeft(8, '0')})";
    }

    /// <summary>
    /// Values 7..127 are shown as reserved, and 128..255 as manufacturer specific.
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
        _ when v >= 128 => $"Manufacturer specific ({v})",
        _ => $"Reserved ({v})",
    };

    protected override void OnInitialized()
    {
        Connection.StateChanged += OnStateChanged;
        RefreshPorts();
    }

    // Asks the host for its candidate ports. Called again under the ↺ button so
    // a device plugged in after the page loaded shows up without a reload.
    private void RefreshPorts()
    {
        string[]? ports = Connection.AvailablePorts();
        // A null list means the host picks the port itself. An empty array still means
        // enumeration, just with no ports found.
        _hostPicksPort = ports is null;
        _availablePorts = ports ?? [];

        // Keep a previously selected port only if it's still listed.
        if (!_availablePorts.Contains(_selectedPort))
            _selectedPort = "";
    }

    private async Task Connect()
    {
        _cts = new CancellationTokenSource();
        // The empty "Auto (scan all)" option is passed on as a null port.
        string? port = string.IsNullOrEmpty(_selectedPort) ? null : _selectedPort;
        try
        {
            await Connection.ConnectAsync(port, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled (e.g. by Disconnect); nothing more to do here.
        }
    }

    // Opens the browser's own serial port list (host pick) and connects to
    // the device chosen there.
    private async Task Choose(PortFilter filter)
    {
        _cts = new CancellationTokenSource();
        try
        {
            await Connection.ChooseAndConnectAsync(filter, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled (e.g. by Disconnect); nothing more to do here.
        }
    }

    private void Disconnect()
    {
        // Cancel first so a pending ConnectAsync or ChooseAndConnectAsync ends with
        // OperationCanceledException, which those callers swallow.
        _cts?.Cancel();
        Connection.Disconnect();
    }

    private void OnStateChanged()
    {
        // StateChanged can fire from non-UI code (transport/JS callbacks), so
        // marshal the re-render onto the Dispatcher explicitly.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Unsubscribe first so no re-render is queued for this disposed page.
        Connection.StateChanged -= OnStateChanged;
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
