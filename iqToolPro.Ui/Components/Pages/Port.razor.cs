/*
 * Holds the state and handlers behind the port page: reading and writing a port's configuration
 * over the connection's SMI interface, sending power commands, and polling port status. LoadAsync
 * stores the read result in _cfg, and ResetEdits copies it into the _edit* fields that the editor
 * changes. WriteAsync checks the cycle time, builds a configuration from those fields and, once
 * the write succeeds, makes it the new _cfg. A 500 ms timer started in OnInitialized runs one
 * status poll at a time on a background task and hands each result back through InvokeAsync;
 * Dispose stops the timer and removes the StateChanged handler.
 */
using galnoria.com.braroLia.Model;
using Microsoft.AspNetCore.Components;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using iqToolPro.Services;

namespace iqToolPro.Components.Pages;

/// <summary>
/// Port page code-behind — SMI-only port tools:
/// <list type="bullet">
///   <item>§E.3 — Configuration read / write</item>
///   <item>§E.4 — Port power control</item>
///   <item>Status poll — periodic master port status</item>
/// </list>
/// </summary>
public partial class Port : ComponentBase, IDisposable
{
    /// <summary>
    /// Log records failed actions, Iodd supplies event texts by port, and Connection provides
    /// state, identity and the SMI channel.
    /// </summary>
    [Inject] private AppLogService Log   { get; set; } = default!;
    [Inject] private IoddService   Iodd  { get; set; } = default!;
    [Inject] private IMasterConnection Connection { get; set; } = default!;

    // ── Port selection & busy ────────────────────────────────────────────────

    private byte _portNumber = 1;
    private bool _busy;
    /// <summary>
    /// Running action, reset to None in each action's finally block together with _busy.
    /// </summary>
    private Op   _operation = Op.None;

    /// <summary>
    /// Highest selectable port: 1 until the master's identity is known, then its MaxNumberOfPorts.
    /// </summary>
    private int MaxPorts
    {
        get
        {
            var mi = Connection.MasterIdent;
            return mi is null
                ? 1
                : mi.MaxNumberOfPorts;
        }
    }

    // ── Configuration (E.3) ──────────────────────────────────────────────────

    private string?                  _loadError;
    private string?                  _writeError;
    private bool                     _writeOk;
    /// <summary>
    /// Null until a read succeeds and again after a failed one; WriteAsync refuses to run while it
    /// is null.
    /// </summary>
    private PortConfigResult?        _cfg;

    /// <summary>
    /// Returns null, through null!, when the selected port has no loaded IODD or the code is not
    /// defined as an event; otherwise it returns the device text for the event's name.
    /// </summary>
    private string DiagText(ushort code)
    {
        LoadedIodd? port = Iodd.For(_portNumber);
        if (port == null)
            return null!;

        IoddEvent? ev = port.Device.Event(code);
        if (ev == null)
            return null!;

        return port.Device.Text(ev.Name);
    }

    // Port status poll — periodic master PortStatus for the selected channel.
    private PortStatusResult? _status;
    private string?           _statusError;
    /// <summary>
    /// Set when a poll starts and cleared on the Blazor context when it ends, so overlapping ticks
    /// return at once.
    /// </summary>
    private bool              _statusPolling;
    private System.Threading.Timer? _statusTimer;
    
    // Power control (E.4)

    private string? _powerError;
    private bool    _powerOk;
    /// <summary>
    /// Starts at 0x02, the permanent-on choice, with 1000 ms ready for when timed power off is
    /// chosen.
    /// </summary>
    private byte    _powerMode       = 0x02;
    private ushort  _powerOffTimeMs  = 1000;

    // Editable form fields (populated from _cfg after read)
    private PortMode        _editMode;
    private ValidationBackup _editValidation;
    private IqBehavior      _editIq;
    private double          _editCycleMs;
    private uint            _editVendorId;
    private uint            _editDeviceId;

    // ── lifecycle ────────────────────────────────────────────────────────────

    protected override void OnInitialized()
    {
        Connection.StateChanged += OnStateChanged;
        // A due time of 0 makes the first tick fire right away on a thread-pool thread; ticks then
        // repeat every 500 ms until Dispose.
        _statusTimer = new System.Threading.Timer(OnStatusTick, null,
            dueTime: 0, period: 500);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loads only on the first render and only when already connected.
        if (firstRender && Connection.State == ConnectionState.Connected)
            await LoadAsync();
    }

    // ── actions ──────────────────────────────────────────────────────────────
    
    /// <summary>
    /// Reads the selected port's configuration.
    /// </summary>
    private async Task LoadAsync()
    {
        if (Connection.Smi is null)
            return;

        _loadError  = null;
        _writeOk    = false;
        _busy       = true;
        _operation  = Op.Reading;
        // Renders the busy state before the await so the spinner is visible during the read.
        StateHasChanged();

        try
        {
            var result = await Connection.Smi.ReadbackPortConfigurationAsync(_portNumber);
            _cfg = result;

            ResetEdits();
        }
        catch (Exception ex)
        {
            _loadError = $"Read failed: {ex.Message}";
            _cfg       = null;
            Log.LogException($"Port {_portNumber} ReadbackPortConfiguration failed", ex);
        }
        finally
        {
            _busy      = false;
            _operation = Op.None;
        }

        // Needed when the call comes from OnAfterRenderAsync, which does not render again by
        // itself.
        StateHasChanged();
    }
    
    /// <summary>
    /// Writes the configuration editor's values to the selected port via
    /// <c>PortConfiguration</c>. On success, the written values become the
    /// displayed configuration.
    /// </summary>
    private async Task WriteAsync()
    {
        if (Connection.Smi is null || _cfg is null)
            return;

        _writeError = null;
        _writeOk    = false;
        // The cycle time field's own limits (0 = fastest); the browser does not hold a typed
        // value to them, so the page does. A legacy master's cycle time is not written.
        if (!Connection.IsLegacy && _editCycleMs != 0 && _editCycleMs is < 0.4 or > 130.2)
        {
            // For example, 0.3 or 131 stops here with nothing sent, while 0 and 0.4 go through.
            // The return comes before _busy is set, so no busy state needs undoing.
            _writeError = $"Cycle time {_editCycleMs.ToString(System.Globalization.CultureInfo.InvariantCulture)} ms is outside 0.4…130.2 ms (0 = fastest); nothing was written.";
            return;
        }
        _busy       = true;
        _operation  = Op.Writing;
        StateHasChanged();

        try
        {
            // CycleTime.FromMs encodes milliseconds into the cycle-time byte; the vendor ID is cut
            // to its low 16 bits.
            var cfg = new PortConfigResult(
                PortMode:         _editMode,
                ValidationBackup: _editValidation,
                IqBehavior:       _editIq,
                PortCycleTime:    CycleTime.FromMs(_editCycleMs),
                VendorId:         (ushort)_editVendorId,
                DeviceId:         _editDeviceId);
            
            // A legacy iqLink cannot set the cycle time; it is read only there
            // and sent as 0x00.
            var apply = Connection.IsLegacy
                ? cfg with { PortCycleTime = 0x00 }
                : cfg;

            await Connection.Smi.SetPortConfigurationAsync(_portNumber, apply);
            // Keeps cfg rather than apply, so the typed cycle time survives on a legacy master
            // even though 0x00 was sent.
            _cfg        = cfg;
            _writeOk    = true;
        }
        catch (Exception ex)
        {
            _writeError = $"Write failed: {ex.Message}";
            Log.LogException($"Port {_portNumber} PortConfiguration write failed", ex);
        }
        finally
        {
            _busy      = false;
            _operation = Op.None;
        }
    }
    
    /// <summary>
    /// Runs the selected power-control command (E.4) on the selected port.
    /// </summary>
    private async Task SendPowerAsync()
    {
        if (Connection.Smi is null)
            return;

        _powerError = null;
        _powerOk    = false;
        _busy       = true;
        _operation  = Op.Power;
        StateHasChanged();

        try
        {
            // The off time goes with every mode, not only with timed power off.
            await Connection.Smi.SetPortPowerAsync(_portNumber, _powerMode, _powerOffTimeMs);
            _powerOk = true;
        }
        catch (Exception ex)
        {
            _powerError = $"Power command failed: {ex.Message}";
            Log.LogException($"Port {_portNumber} power command failed", ex);
        }
        finally
        {
            _busy      = false;
            _operation = Op.None;
        }

        StateHasChanged();
    }
    
    /// <summary>
    /// Resets the configuration edit state from the last read result.
    /// </summary>
    private void ResetEdits()
    {
        if (_cfg is null)
            return;

        _editMode       = _cfg.PortMode;
        _editValidation = _cfg.ValidationBackup;
        _editIq         = _cfg.IqBehavior;
        // Converts the stored cycle-time byte back to milliseconds for the editor.
        _editCycleMs    = CycleTime.ToMs(_cfg.PortCycleTime);
        _editVendorId   = _cfg.VendorId;
        _editDeviceId   = _cfg.DeviceId;
        _writeOk        = false;
        _writeError     = null;
    }

    /// <summary>
    /// InvokeAsync runs the render on the component's dispatcher; the returned task is discarded.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    // ── Port-status poll ─────────────────────────────────────────────────────
    // System.Threading.Timer cannot await; kick off a fire-and-forget Task per
    // tick (guarded by _statusPolling so a slow SMI read is never overlapped).

    private void OnStatusTick(object? state)
    {
        // Takes one snapshot of Smi, so the background task keeps using the channel it started
        // with.
        var smi = Connection.Smi;
        if (smi is null || _statusPolling)
            return;

        _statusPolling = true;
        // Captured so the poll reads the port selected at tick time, even if the selection changes
        // mid-poll.
        var port = _portNumber;
        _ = Task.Run(async () =>
        {
            try
            {
                var s = await smi.GetPortStatusAsync(port);
                await InvokeAsync(() =>
                {
                    // All state changes happen inside InvokeAsync, on the component's dispatcher
                    // rather than the pool thread.
                    _status        = s;
                    _statusError   = null;
                    _statusPolling = false;
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                await InvokeAsync(() =>
                {
                    _statusError   = "Status error: " + ex.Message;
                    _statusPolling = false;
                    StateHasChanged();
                });
                
                Log.LogException($"Port {_portNumber} PortStatus poll failed", ex);
            }
        });
    }

    public void Dispose()
    {
        _statusTimer?.Dispose();
        Connection.StateChanged -= OnStateChanged;
    }

    // ── pure formatting helpers ──────────────────────────────────────────────

    private static string ToCycleTimeString(byte cycleTime) =>
        CycleTime.ToMs(cycleTime).ToString("F1") + " ms (0x" + cycleTime.ToString("X2") + ")";

    /// <summary>
    /// Any mode without a case falls back to its ToString.
    /// </summary>
    private static string PortModeLabel(PortMode m) => m switch
    {
        PortMode.Deactivated     => "Deactivated (0x00)",
        PortMode.IolManual       => "IO-Link Manual (0x01)",
        PortMode.IolAutostart    => "IO-Link Autostart (0x02)",
        PortMode.DiCq            => "DI on C/Q (0x03)",
        PortMode.DoCq            => "DO on C/Q (0x04)",
        _                        => m.ToString(),
    };

    private static string ValidationLabel(ValidationBackup v) => v switch
    {
        ValidationBackup.NoDeviceCheck     => "No check (0x00)",
        ValidationBackup.TypeCompatibleV10 => "Type compatible V1.0 (0x01)",
        ValidationBackup.TypeCompatibleV11 => "Type compatible V1.1 (0x02)",
        ValidationBackup.CompatibleDeviceBackup  => "Compatible + Backup & Restore (0x03)",
        ValidationBackup.CompatibleDeviceRestore => "Compatible + Restore only (0x04)",
        _                                  => v.ToString(),
    };

    private static string IqLabel(IqBehavior iq) => iq switch
    {
        IqBehavior.NoSupport     => "No support (0x00)",
        IqBehavior.DigitalInput  => "Digital Input (0x01)",
        IqBehavior.DigitalOutput => "Digital Output (0x02)",
        _                        => iq.ToString(),
    };

    /// <summary>
    /// Reserved_3 gets the danger colour; values without a case use the neutral secondary colour.
    /// </summary>
    private static string PortStatusBadgeClass(PortStatusInfo s) => s switch
    {
        PortStatusInfo.NoDevice    => "text-bg-danger",
        PortStatusInfo.Deactivated => "text-bg-secondary",
        PortStatusInfo.PortDiag    => "text-bg-warning",
        PortStatusInfo.Reserved_3  => "text-bg-danger",
        PortStatusInfo.Operate     => "text-bg-success",
        PortStatusInfo.DiCq        => "text-bg-primary",
        PortStatusInfo.DoCq        => "text-bg-primary",
        _                          => "text-bg-secondary",
    };

    /// <summary>
    /// Values without a case, including Reserved_3, are shown as their raw byte in hex.
    /// </summary>
    private static string PortStatusLabel(PortStatusInfo s) => s switch
    {
        PortStatusInfo.NoDevice    => "No device (0x00)",
        PortStatusInfo.Deactivated => "Deactivated (0x01)",
        PortStatusInfo.PortDiag    => "Port diagnostic (0x02)",
        PortStatusInfo.Operate     => "Operate (0x04)",
        PortStatusInfo.DiCq        => "DI on C/Q (0x05)",
        PortStatusInfo.DoCq        => "DO on C/Q (0x06)",
        _                          => $"0x{(byte)s:X2}",
    };

    /// <summary>
    /// Process data validity flags of the port quality info, with whether each
    /// is set.
    /// </summary>
    private static IEnumerable<(string Label, bool Set)> QualityFlags(
        PortQualityInfo q)
    {
        // The first entry reports input process data through the PDInInvalid flag.
        yield return q.HasFlag(PortQualityInfo.PDInInvalid)
            ? ("PDIn invalid", true)
            : ("PDIn valid", false);
        // The output flag is tested as bit 0x02 of the raw byte, so a quality value of 0x02 always
        // yields "PDOut invalid".
        yield return ((byte)q & 0x02) != 0
            ? ("PDOut invalid", true)
            : ("PDOut valid", false);
    }

    private static string RevisionLabel(RevisionId r) => r switch
    {
        RevisionId.V10  => "V1.0",
        RevisionId.V11  => "V1.1",
        _               => $"0x{(byte)r:X2}",
    };

    /// <summary>
    /// Any rate other than the four named ones is shown as its raw byte in hex.
    /// </summary>
    private static string TransmissionRateLabel(TransmissionRate t) => t switch
    {
        TransmissionRate.NotDetected                 => "Not detected",
        TransmissionRate.Com1                        => "COM1 — 4.8 kBaud",
        TransmissionRate.Com2                        => "COM2 — 38.4 kBaud",
        TransmissionRate.Com3                        => "COM3 — 230.4 kBaud",
        _                                            => $"0x{(byte)t:X2}",
    };

    /// <summary>
    /// Decides which button shows the spinner while _busy is set.
    /// </summary>
    private enum Op { None, Reading, Writing, Power }
}
