/*
 * Polls one IO-Link port once a second through the connection's Smi interface and shows its
 * status, its input process data decoded against the port's loaded IODD, and an editable output
 * image that can be written back. Each timer tick does its reads off the renderer and applies the
 * results through InvokeAsync. The _polling and _busy flags keep polls from overlapping each other
 * or a write. Input values are compared with the previous poll to drive a one-shot flash, while
 * output edits live in _editOutBytes, are seeded from the device's last reported output and are
 * re-encoded field by field before writing. OnPortChanged clears all per-port state, and the next
 * poll for the new port reseeds it.
 */
using System.Linq;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace iqToolPro.Components.Pages;

[Route("/process-data")]
public partial class ProcessData : ComponentBase, IDisposable
{
    [Inject] private AppLogService Log { get; set; } = default!;
    [Inject] private IoddService Iodd { get; set; } = default!;
    [Inject] private IMasterConnection Connection { get; set; } = default!;

    /// <summary>
    /// Starts at port 1; each poll captures this value and drops its results if it has changed by
    /// the time they arrive.
    /// </summary>
    private byte _portNumber = 1;
    /// <summary>
    /// Set for the length of a write; poll ticks return early while it is true, so no poll runs
    /// alongside a write.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True from the start of a tick until its results or error are applied on the renderer, so at
    /// most one poll is in flight.
    /// </summary>
    private bool _polling;
    private string? _statusError;
    private string? _writeError;
    private bool _writeOk;
    private PortStatusResult? _status;
    private PdInResult? _pdIn;
    private PdInOutResult? _pdOut;
    private IReadOnlyList<DecodedProcessDataItem> _decodedIn = Array.Empty<DecodedProcessDataItem>();
    private const string RawKey = "raw";
    /// <summary>
    /// Last text seen per flash key; a key's first value is stored without counting, so nothing
    /// flashes on the first read.
    /// </summary>
    private readonly Dictionary<string, string> _lastIn = new();
    /// <summary>
    /// A key is absent until its value first changes, so FlashClass stays empty until then.
    /// </summary>
    private readonly Dictionary<string, int> _inChanges = new();
    /// <summary>
    /// Working copy of the output image; its length is the layout width that SeedOutEdits compares
    /// against.
    /// </summary>
    private byte[] _editOutBytes = Array.Empty<byte>();
    /// <summary>
    /// Only updated while the port reports DI on C/Q, and DO on C/Q for the readback below.
    /// </summary>
    private byte? _diCqRaw;
    private byte? _doCqReadback;
    private System.Threading.Timer? _pollTimer;

    // flash key of a decoded input field: its subindex if it has one, else its name
    private static string InKey(DecodedProcessDataItem item) =>
        item.Subindex is { } si ? $"si{si}" : item.Name;

    // remember each field's new value; a changed value bumps a counter, and the
    // counter is part of the cell's key — Blazor then recreates the cell and
    // replays the one-shot flash animation
    private void NoteRead(string key, string text)
    {
        // Example: "raw" reads "01:02" and then "01:03", so the counter becomes 1 and FlashKey
        // gives "raw:1".
        if (_lastIn.TryGetValue(key, out string? prev))
        {
            if (prev == text) return;
            _inChanges[key] = _inChanges.GetValueOrDefault(key) + 1;
        }
        _lastIn[key] = text;
    }

    private string FlashKey(string key) => $"{key}:{_inChanges.GetValueOrDefault(key)}";

    private string FlashClass(string key) => _inChanges.ContainsKey(key) ? "value-changed" : "";

    private IReadOnlyList<DecodedProcessDataItem> DecodedIn(byte[] data)
    {
        LoadedIodd? iodd = Iodd.For(_portNumber);
        // Without an IODD for the port, no input fields are decoded and only the raw row can
        // change.
        if (iodd is null) return Array.Empty<DecodedProcessDataItem>();
        return IoddProcessDataDecoder.DecodeIn(iodd.Device, data);
    }

    // output fields come from the selected port's IODD, exactly like the input ones
    private IReadOnlyList<ProcessDataField> OutFields()
    {
        LoadedIodd? iodd = Iodd.For(_portNumber);
        if (iodd is null) return Array.Empty<ProcessDataField>();
        // The current buffer length is passed so the fields match the width the page is editing.
        return IoddProcessDataDecoder.OutFields(iodd.Device, _editOutBytes.Length);
    }

    private IReadOnlyList<IoddSingleValue> Choices(ProcessDataField field)
    {
        // Only enumerated simple datatypes offer a list of choices; every other field gets an
        // empty list.
        if (field.Datatype is IoddSimpleDatatype { IsEnumeration: true } en)
            return en.SingleValues;
        return Array.Empty<IoddSingleValue>();
    }

    // IODD <Text id> lookup, falling back to the raw value
    private string ChoiceLabel(IoddSingleValue choice) =>
        Iodd.For(_portNumber)?.Device.Text(choice.Name) ?? choice.Value;

    // decode the field's current bit-slice; null if it cannot be rendered
    private IoddValue? OutValue(ProcessDataField field)
    {
        // Codec failures become null, so a field that cannot be decoded renders as blank instead
        // of throwing.
        try { return IoddValueCodec.DecodeAt(_editOutBytes, field.Datatype, field.BitOffset); }
        catch (IoddCodecException) { return null; }
    }

    private bool OutBool(ProcessDataField field) =>
        OutValue(field) is IoddBooleanValue b && b.Value;

    // display/edit string in the IODD's own format
    private string OutText(ProcessDataField field)
    {
        IoddValue? value = OutValue(field);
        if (value is null) return "";
        // The IODD display format is used only for fields that have one and are not enumerations;
        // all others use the value's own text.
        if (!field.Display.IsEmpty && Choices(field).Count <= 0)
            return IoddValueFormatter.FormatCore(value, field.Datatype, field.Display);
        return value.ToText();
    }

    // re-encode every decodable field into a fresh buffer; bits no field covers are cleared
    private void NormalizeOutEdits()
    {
        IReadOnlyList<ProcessDataField> fields = OutFields();
        // With no fields, the buffer is left as it is, including any bits toggled directly.
        if (fields.Count == 0) return;

        // Every value is decoded from the old buffer before anything is written into the new one.
        var decoded = fields.Select(field => (field, value: OutValue(field))).ToList();
        byte[] bytes = new byte[_editOutBytes.Length];
        foreach ((ProcessDataField field, IoddValue? value) in decoded)
        {
            if (value is null) continue;
            try
            {
                // A value that fails to encode leaves its slice zero in the new buffer.
                IoddValueCodec.EncodeInto(bytes, value, field.Datatype, field.BitOffset);
            }
            catch (IoddCodecException) { }
        }
        _editOutBytes = bytes;
    }

    private void SetOutBool(ProcessDataField field, ChangeEventArgs e)
    {
        IoddValueCodec.EncodeInto(
            _editOutBytes,
            new IoddBooleanValue(e.Value is true),
            field.Datatype,
            field.BitOffset);
        _writeOk = false;
        _writeError = null;
    }

    private void SetOutText(ProcessDataField field, string? text)
    {
        _writeOk = false;
        try
        {
            // Null text is parsed as an empty string; a parse failure reports the field name and
            // message, and _writeOk is cleared either way.
            IoddValue value = IoddValueParser.Parse(text ?? "", field.Datatype, field.Display);
            IoddValueCodec.EncodeInto(_editOutBytes, value, field.Datatype, field.BitOffset);
            _writeError = null;
        }
        catch (Exception ex) { _writeError = $"{field.Name}: {ex.Message}"; }
    }

    private void ToggleBit(int octet, int bit)
    {
        if (octet >= _editOutBytes.Length) return;
        // Example: octet 1, bit 3 XORs 0x08 into byte 1; an octet past the buffer end is ignored.
        _editOutBytes[octet] ^= (byte)(1 << bit);
        _writeOk = false;
        _writeError = null;
    }

    private async Task WritePdOutAsync()
    {
        if (Connection.Smi is null) return;
        // Setting _busy here pauses polling until the finally block clears it.
        _writeError = null; _writeOk = false; _busy = true;
        // clamp each field's slice back to its datatype before writing
        NormalizeOutEdits();
        // Renders the busy state before the await.
        StateHasChanged();
        try
        {
            // A copy is sent, so edits made while the write is pending do not touch the array
            // handed to the call.
            await Connection.Smi.SetPDOutAsync(_portNumber, 1, (byte[])_editOutBytes.Clone());
            _writeOk = true;
        }
        catch (Exception ex)
        {
            _writeError = "Write failed: " + ex.Message;
            Log.LogException($"Port {_portNumber} PDOut write failed", ex);
        }
        finally { _busy = false; }
        StateHasChanged();
    }

    private async Task WriteDoCqAsync(byte bit)
    {
        if (Connection.Smi is null) return;
        _writeError = null; _writeOk = false; _busy = true;
        StateHasChanged();
        try
        {
            // The bit is passed through unchanged as the C/Q output value.
            await Connection.Smi.SetPDOutIQAsync(_portNumber, bit);
            _writeOk = true;
        }
        catch (Exception ex)
        {
            _writeError = "Write failed: " + ex.Message;
            Log.LogException($"Port {_portNumber} PDOutIQ write failed", ex);
        }
        finally { _busy = false; }
        StateHasChanged();
    }

    private void ResetOutEdits()
    {
        // Unlike SeedOutEdits, this always rebuilds from the device's last output and discards
        // pending edits.
        _editOutBytes = new byte[OutByteCount()];
        if (_pdOut?.OutputData is { Length: > 0 })
            Array.Copy(_pdOut.OutputData, _editOutBytes, Math.Min(_pdOut.OutputData.Length, _editOutBytes.Length));
        NormalizeOutEdits();
        _writeOk = false;
        _writeError = null;
    }

    // bind the device's own output layout once; re-seed only if the byte count changes
    // (port switch, or the first layout becomes available)
    private void SeedOutEdits()
    {
        int count = OutByteCount();
        // Same width means the user's edits survive every poll; only a width change reseeds.
        if (count == _editOutBytes.Length) return;
        _editOutBytes = new byte[count];
        if (_pdOut?.OutputData is { Length: > 0 })
            Array.Copy(_pdOut.OutputData, _editOutBytes, Math.Min(_pdOut.OutputData.Length, count));
        NormalizeOutEdits();
    }

    // width of the output layout for the current port: the last device-reported
    // OutputData if any, else the selected layout's out-process-data bit length
    private int OutByteCount()
    {
        // The device-reported output length takes priority over the IODD layout.
        if (_pdOut?.OutputData is { Length: > 0 }) return _pdOut.OutputData.Length;
        LoadedIodd? iodd = Iodd.For(_portNumber);
        if (iodd is null) return 0;
        IoddProcessDataItem? layout = IoddProcessDataDecoder.SelectLayout(iodd.Device, 0, ProcessDataDirection.Out)?.Out;
        // Bits are rounded up to whole bytes, for example 12 bits gives (12 + 7) / 8 = 2.
        return layout is null ? 0 : (layout.BitLength + 7) / 8;
    }

    protected override void OnInitialized()
    {
        Connection.StateChanged += OnStateChanged;
        // The first tick fires at once and then every 1000 ms on a thread-pool thread, not on the
        // renderer.
        _pollTimer = new System.Threading.Timer(OnPollTick, null, 0, 1000);
    }

    private void OnPortChanged()
    {
        _pdIn = null;
        _decodedIn = Array.Empty<DecodedProcessDataItem>();
        _pdOut = null;
        _lastIn.Clear();
        _inChanges.Clear();
        // An empty buffer makes the next SeedOutEdits see a width change and reseed, unless the
        // new width is also 0.
        _editOutBytes = Array.Empty<byte>();
        _diCqRaw = null;
        _doCqReadback = null;
        _status = null;
        _statusError = null;
    }

    private void OnPollTick(object? _)
    {
        // Skips the tick when there is no Smi connection, a poll is still running or a write is in
        // progress.
        if (Connection.Smi is not { } smi || _polling || _busy) return;
        _polling = true;
        // The port is captured before the await. A port change mid-poll discards this poll's
        // results and errors, so the next poll for the new port reseeds the cleared state.
        byte port = _portNumber;

        // The task is not awaited; every exception is caught inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                PortStatusResult status = await smi.GetPortStatusAsync(port);
                PdInResult? pdIn = null;
                PdInOutResult? pdOut = null;
                byte? diCqRaw = null, doCqRead = null;

                // Operate reads both PDIn and PDInOut, the C/Q modes are read only on non-legacy
                // masters, and any other state yields just the status.
                if (status.PortStatusInfo == PortStatusInfo.Operate)
                {
                    pdIn = await smi.GetPDInAsync(port);
                    pdOut = await smi.GetPDInOutAsync(port);
                }
                else if (status.PortStatusInfo == PortStatusInfo.DiCq && !Connection.IsLegacy)
                {
                    diCqRaw = await smi.GetPDInIQAsync(port);
                }
                else if (status.PortStatusInfo == PortStatusInfo.DoCq && !Connection.IsLegacy)
                {
                    doCqRead = await smi.PDReadbackOutIQAsync(port);
                }

                await InvokeAsync(() =>
                {
                    // A stale result still clears _polling, so polling resumes for the new port.
                    if (port != _portNumber) { _polling = false; return; }
                    _status = status;
                    _statusError = null;
                    _polling = false;
                    if (pdIn is not null)
                    {
                        _pdIn = pdIn;
                        _decodedIn = DecodedIn(pdIn.InputData);
                        // flash key for the raw row is "raw"
                        NoteRead(RawKey, ToHex(pdIn.InputData));
                        foreach (DecodedProcessDataItem item in _decodedIn)
                            NoteRead(InKey(item), item.Value);
                    }
                    if (pdOut is not null)
                    {
                        _pdOut = pdOut;
                        SeedOutEdits();
                    }
                    // On a legacy master in a C/Q mode, the stored value becomes null because no
                    // read was made.
                    if (status.PortStatusInfo == PortStatusInfo.DiCq)
                        _diCqRaw = diCqRaw;
                    else if (status.PortStatusInfo == PortStatusInfo.DoCq)
                        _doCqReadback = doCqRead;
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                // The error text is shown only if the port is unchanged, but _polling is cleared
                // either way.
                await InvokeAsync(() => { if (port == _portNumber) _statusError = "Poll error: " + ex.Message; _polling = false; StateHasChanged(); });
                Log.LogException($"Port {port} process data poll failed", ex);
            }
        });
    }

    /// <summary>
    /// Falls back to a single port when the master's identity is not known.
    /// </summary>
    private int MaxPorts => Connection.MasterIdent?.MaxNumberOfPorts ?? 1;

    /// <summary>
    /// StateChanged may be raised off the renderer, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Disposing the timer stops new ticks; the handler is then detached from the connection.
        _pollTimer?.Dispose();
        Connection.StateChanged -= OnStateChanged;
    }

    private static string ToHex(byte[] data) =>
        string.Join(":", data.Select(b => b.ToString("X2")));

    /// <summary>
    /// Both C/Q modes share one badge style; every state other than Operate and the C/Q modes is
    /// grey.
    /// </summary>
    private static string StatusBadgeClass(PortStatusInfo s) => s switch
    {
        PortStatusInfo.Operate  => "text-bg-success",
        PortStatusInfo.DiCq   => "text-bg-primary",
        PortStatusInfo.DoCq   => "text-bg-primary",
        _                       => "text-bg-secondary",
    };

    /// <summary>
    /// States without a label show their byte value in hex, for example 200 shows as "0xC8".
    /// </summary>
    private static string StatusLabel(PortStatusInfo s) => s switch
    {
        PortStatusInfo.NoDevice       => "No device",
        PortStatusInfo.Deactivated    => "Deactivated",
        PortStatusInfo.PortDiag       => "Port diagnostic",
        PortStatusInfo.Operate        => "Operate",
        PortStatusInfo.DiCq         => "DI on C/Q",
        PortStatusInfo.DoCq         => "DO on C/Q",
        _                             => $"0x{(byte)s:X2}",
    };
}
