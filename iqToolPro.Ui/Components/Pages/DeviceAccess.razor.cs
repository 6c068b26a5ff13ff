/*
 * Lets the user read and write device parameters by a hex index and a subindex on one port through
 * `Connection.Smi`. The read card and the write card keep separate state, so one card's inputs and
 * results never touch the other's. A read stores the raw bytes it gets back and formats them for
 * display. A write turns the typed text into bytes using the selected format. Both operations set
 * a busy flag and render before awaiting, then show any failure on their card and log it.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace iqToolPro.Components.Pages;

public partial class DeviceAccess : ComponentBase
{
    [Inject] private AppLogService Log { get; set; } = default!;
    [Inject] private IMasterConnection Connection { get; set; } = default!;

    /// <summary>
    /// Shared by both cards and used in both log messages; `MaxPorts` falls back to 1 when no
    /// master identity is known.
    /// </summary>
    private byte   _portNumber        = 1;

    // Per-card settings — each card has its own state so they’re independent.
    private string        _readIndexHex    = "0x0000";
    private byte          _readSubindex    = 0;
    private DisplayFormat _readFormat      = DisplayFormat.ByteArray;
    private string?       _readValue;
    private string?       _readError;
    private bool          _readBusy;
    private byte[]?       _readRawData;   // kept so format can be switched without re-reading

    private string        _writeIndexHex   = "0x0000";
    private byte          _writeSubindex   = 0;
    private DisplayFormat _writeFormat     = DisplayFormat.ByteArray;
    private string        _writeValue      = "";
    private string?       _writeError;
    /// <summary>
    /// Cleared when each write starts and set only after `DeviceWriteAsync` returns without
    /// throwing.
    /// </summary>
    private bool          _writeOk;
    private bool          _writeBusy;

    /// <summary>
    /// One enum drives both `FormatBytes` for reads and `ParseValue` for writes.
    /// </summary>
    private enum DisplayFormat
    {
        ByteArray   = 0,
        Decimal     = 1,
        Hexadecimal = 2,
        String      = 3
    }

    // -------------------------------------------------------------------------
    // Computed
    // -------------------------------------------------------------------------

    private int MaxPorts => Connection.MasterIdent?.MaxNumberOfPorts ?? 1;

    private void OnReadFormatChanged()
    {
        // Re-format stored raw data in the new format without triggering another read.
        if (_readRawData is not null)
            _readValue = FormatBytes(_readRawData, _readFormat);
    }

    private string WritePlaceholder => _writeFormat switch
    {
        DisplayFormat.ByteArray   => "AA BB CC …",
        DisplayFormat.Decimal     => "12345",
        DisplayFormat.Hexadecimal => "0x1234",
        DisplayFormat.String      => "text",
        _                         => ""
    };

    /// <summary>
    /// The Decimal hint matches `ParseDecimalBytes`, which puts the most significant byte first.
    /// </summary>
    private string WriteHint => _writeFormat switch
    {
        DisplayFormat.ByteArray   => "Space-separated hex bytes, e.g. 01 FF A0",
        DisplayFormat.Decimal     => "Unsigned integer, encoded big-endian",
        DisplayFormat.Hexadecimal => "Hex number, e.g. 0x1A2B or 1A2B",
        DisplayFormat.String      => "UTF-8 string",
        _                         => ""
    };

    // -------------------------------------------------------------------------
    // Read / Write
    // -------------------------------------------------------------------------

    private async Task ReadAsync()
    {
        // With no `Smi` the method returns silently, leaving no error text and no busy state.
        if (Connection.Smi is null) return;
        _readError = null;
        _readValue = null;
        _readBusy  = true;
        // Rendering before the await shows the busy flag and the cleared result while the device
        // call is pending.
        StateHasChanged();
        try
        {
            // Parsing inside the try means a bad index shows up in `_readError` and the log
            // instead of escaping the handler.
            ushort index = ParseHex16(_readIndexHex);
            var raw = await Connection.Smi.DeviceReadAsync(_portNumber, index, _readSubindex);
            _readRawData = raw.Data;
            _readValue   = FormatBytes(_readRawData, _readFormat);
        }
        catch (Exception ex)
        {
            _readError = $"Read failed: {ex.Message}";
            Log.LogException($"Port {_portNumber} DeviceRead failed", ex);
        }
        finally { _readBusy = false; StateHasChanged(); }
    }

    private async Task WriteAsync()
    {
        if (Connection.Smi is null) return;
        _writeError = null;
        _writeOk    = false;
        _writeBusy  = true;
        StateHasChanged();
        try
        {
            ushort index = ParseHex16(_writeIndexHex);
            // A malformed value throws here, before `DeviceWriteAsync`, so nothing is sent.
            var data     = ParseValue(_writeValue, _writeFormat);
            await Connection.Smi.DeviceWriteAsync(_portNumber, index, _writeSubindex, data);
            _writeOk = true;
        }
        catch (Exception ex)
        {
            _writeError = $"Write failed: {ex.Message}";
            Log.LogException($"Port {_portNumber} DeviceWrite failed", ex);
        }
        finally { _writeBusy = false; StateHasChanged(); }
    }

    // -------------------------------------------------------------------------
    // Formatting / parsing
    // -------------------------------------------------------------------------

    private static string FormatBytes(byte[] data, DisplayFormat fmt) => fmt switch
    {
        DisplayFormat.ByteArray   => data.Length == 0 ? "(empty)" : string.Join(":", data.Select(b => b.ToString("X2"))),
        DisplayFormat.Decimal     => FormatDecimal(data),
        DisplayFormat.Hexadecimal => FormatHex(data),
        DisplayFormat.String      => Encoding.UTF8.GetString(data),
        _                         => ""
    };

    /// <summary>
    /// Folds the bytes big-endian: [0x01, 0x02] gives 258. Shifting a `ulong` drops its high bits,
    /// so with more than eight bytes only the last eight count.
    /// </summary>
    private static string FormatDecimal(byte[] data)
    {
        if (data.Length == 0) return "0";
        ulong val = 0;
        foreach (byte b in data) val = (val << 8) | b;
        return val.ToString();
    }

    /// <summary>
    /// For example, [0x0A, 0xFF] gives "0x0AFF"; every byte keeps its leading zero.
    /// </summary>
    private static string FormatHex(byte[] data)
    {
        if (data.Length == 0) return "0x00";
        // Each byte printed as 2-char hex, prefix "0x", no separator → "0x" + uppercase hex string
        return "0x" + Convert.ToHexString(data);
    }

    /// <summary>
    /// The inverse of `FormatBytes`; exceptions from the parsers reach the catch in `WriteAsync`.
    /// </summary>
    private static byte[] ParseValue(string s, DisplayFormat fmt) => fmt switch
    {
        DisplayFormat.ByteArray   => ParseByteArray(s),
        DisplayFormat.Decimal     => ParseDecimalBytes(s),
        DisplayFormat.Hexadecimal => ParseHexBytes(s),
        DisplayFormat.String      => Encoding.UTF8.GetBytes(s),
        _                         => Array.Empty<byte>()
    };

    /// <summary>
    /// Only spaces separate tokens, and an empty input gives an empty array. A token over FF, such
    /// as "1FF", fails `byte.TryParse` and throws.
    /// </summary>
    private static byte[] ParseByteArray(string s) =>
        s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)
         .Select(t =>
         {
             // `TrimStart` strips any leading run of 0, x and X, so "0x0A" becomes "A" and "00"
             // becomes "", which the next line turns into "0".
             var digits = t.TrimStart('0', 'x', 'X');
             if (digits.Length == 0) digits = "0";
             if (!byte.TryParse(digits, System.Globalization.NumberStyles.HexNumber,
                                null, out byte b))
                 throw new FormatException($"Invalid byte: '{t}'");
             return b;
         }).ToArray();

    private static byte[] ParseDecimalBytes(string s)
    {
        s = s.Trim();
        if (!ulong.TryParse(s, out ulong val))
            throw new FormatException($"Invalid decimal: '{s}'");
        // Zero gives a single zero byte, not an empty array.
        if (val == 0) return new byte[] { 0 };
        var bytes = new System.Collections.Generic.List<byte>();
        // Builds the shortest big-endian form: 258 inserts 0x02, then 0x01 in front, giving [0x01,
        // 0x02].
        while (val > 0) { bytes.Insert(0, (byte)(val & 0xFF)); val >>= 8; }
        return bytes.ToArray();
    }

    private static byte[] ParseHexBytes(string s)
    {
        // Leading zeros go with the prefix, so "0x0001" gives [0x01] and the typed width is not
        // kept.
        s = s.Trim().TrimStart('0', 'x', 'X');
        if (s.Length == 0) return new byte[] { 0 };
        // Pads odd lengths so that "1A2" becomes "01A2" and gives [0x01, 0xA2]; a non-hex
        // character makes `Convert.FromHexString` throw.
        if (s.Length % 2 != 0) s = "0" + s;
        return Convert.FromHexString(s);
    }

    private static ushort ParseHex16(string s)
    {
        s = s.Trim();
        // Only zeros and x characters, such as "0x0000", is index 0; an empty or malformed index
        // is refused like a malformed value, not read as index 0.
        var digits = s.TrimStart('0', 'x', 'X');
        // The length check keeps an empty index from falling through to "0". Values above FFFF,
        // such as "0x10000", fail the `ushort` parse and are refused; "0x1A2B" gives 6699.
        return s.Length > 0 && ushort.TryParse(digits.Length == 0 ? "0" : digits, System.Globalization.NumberStyles.HexNumber, null, out ushort v)
            ? v : throw new FormatException($"Invalid index: '{s}'");
    }
}
