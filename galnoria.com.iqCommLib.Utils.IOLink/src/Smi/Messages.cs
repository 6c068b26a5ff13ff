using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

/// <summary>One ISDU-addressed parameter read from a startup data object (IO-Link 1.1.4 §10.3.7).</summary>
/// <param name="Index">Main index.</param>
/// <param name="Subindex">Subindex.</param>
/// <param name="Data">Parameter data.</param>
public sealed record DsEntry(ushort Index, byte Subindex, byte[] Data);

/// <summary>
/// A startup <em>data object</em>: a 12-byte header followed by ISDU-addressed entries (§10.3.7).
/// </summary>
/// <remarks>
/// <b>DsHeader.FunctionId</b> is a <b>2-byte</b> field in the 12-byte data-object header
/// (bytes 10–11, big-endian), and the (byte) length field in each entry's 4-byte header is the length of the
/// entry's data in bytes (<c>Data.Length</c>).
/// </remarks>
/// <param name="Header">Data-object header.</param>
/// <param name="Entries">ISDU-addressed entries.</param>
public sealed record DsDataObject(DsHeader Header, DsEntry[] Entries)
{
    public const int HeaderSize = 12;

    public static DsDataObject Parse(byte[] raw)
    {
        // Any input of at least 12 bytes parses, and with exactly 12 bytes the result has no
        // entries.
        if (raw.Length < HeaderSize)
            throw new InvalidDataException($"DS data too short for header: {raw.Length} bytes (need {HeaderSize}).");

        // DsHeader.FunctionId is a 2-byte field at data-object header bytes 10–11 (big-endian).
        var header = new DsHeader(
            ParameterChecksum: (uint)(raw[0] << 24 | raw[1] << 16 | raw[2] << 8 | raw[3]),
            VendorId: (ushort)((raw[4] << 8)  | raw[5]),
            DeviceId: (uint)(raw[6] << 24 | raw[7] << 16 | raw[8] << 8 | raw[9]),
            FunctionId: (ushort)((raw[10] << 8) | raw[11]));

        var entries = new List<DsEntry>();
        var offset = HeaderSize;
        // Trailing bytes shorter than a 4-byte entry header are ignored silently instead of
        // rejected.
        while (offset + 4 <= raw.Length)
        {
            var index = (ushort)((raw[offset] << 8) | raw[offset + 1]);
            var subindex = raw[offset + 2];
            var isduLen = raw[offset + 3];
            offset += 4;
            // The offset was already advanced past the entry header, so the reported entry offset
            // subtracts 4.
            if (offset + isduLen > raw.Length)
                throw new InvalidDataException($"DS entry at offset {offset - 4}: ISDU_Length={isduLen} exceeds remaining bytes ({raw.Length - offset}).");
            // The range slice copies, so entries do not share storage with the raw buffer.
            var data = raw[offset..(offset + isduLen)];
            offset += isduLen;
            entries.Add(new DsEntry(index, subindex, data));
        }
        return new DsDataObject(header, entries.ToArray());
    }

    public byte[] ToBytes()
    {
        // DsHeader.FunctionId (bytes 10–11) packed as a 2-byte field, big-endian.
        var totalLen = HeaderSize + Entries.Sum(e => 4 + e.Data.Length);
        var result = new byte[totalLen];
        result[0]  = (byte)(Header.ParameterChecksum >> 24);
        result[1]  = (byte)(Header.ParameterChecksum >> 16);
        result[2]  = (byte)(Header.ParameterChecksum >> 8);
        result[3]  = (byte) Header.ParameterChecksum;
        result[4]  = (byte)(Header.VendorId >> 8);
        result[5]  = (byte) Header.VendorId;
        result[6]  = (byte)(Header.DeviceId >> 24);
        result[7]  = (byte)(Header.DeviceId >> 16);
        result[8]  = (byte)(Header.DeviceId >> 8);
        result[9]  = (byte) Header.DeviceId;
        result[10] = (byte)(Header.FunctionId >> 8);
        result[11] = (byte) Header.FunctionId;
        var offset = HeaderSize;
        foreach (var entry in Entries)
        {
            result[offset]     = (byte)(entry.Index >> 8);
            result[offset + 1] = (byte) entry.Index;
            result[offset + 2] = entry.Subindex;
            // The length field is one byte, so data longer than 255 bytes is written with a
            // truncated length and Parse would misread the stream.
            result[offset + 3] = (byte) entry.Data.Length;
            entry.Data.CopyTo(result, offset + 4);
            offset += 4 + entry.Data.Length;
        }
        return result;
    }
}

/// <summary>
/// Result of a device's <c>OnRequestData</c> callback: the ISDU-addressed parameter data the master
/// should use (§10.3.7).
/// </summary>
/// <param name="Index">Main index.</param>
/// <param name="Subindex">Subindex.</param>
/// <param name="Data">Parameter data.</param>
public sealed record OnRequestDataResult(ushort Index, byte Subindex, byte[] Data);

/// <summary>
/// One diagnosis event: an event qualifier plus a 16-bit event code (§10.3.9).
/// </summary>
/// <param name="EventQualifier">Event qualifier.</param>
/// <param name="EventCode">Event code.</param>
public sealed record EventEntry(byte EventQualifier, ushort EventCode);

/// <summary>Diagnosis events reported by a device.</summary>
/// <param name="PortNumber">Port number associated with the event.</param>
/// <param name="Events">Event entries.</param>
public sealed record DeviceEventResult(byte PortNumber, EventEntry[] Events);

/// <summary>Diagnosis events reported by a port itself.</summary>
/// <param name="PortNumber">Port number.</param>
/// <param name="Events">Event entries.</param>
public sealed record PortEventResult(byte PortNumber, EventEntry[] Events);

/// <summary>
/// The master's static identification (§10.3.4).
/// </summary>
/// <param name="VendorId">Vendor ID.</param>
/// <param name="MasterId">Master ID.</param>
/// <param name="MasterType">Master type.</param>
/// <param name="Features1">Master feature flags 1.</param>
/// <param name="Features2">Master feature flags 2.</param>
/// <param name="MaxNumberOfPorts">Maximum number of ports.</param>
/// <param name="PortTypes">Port-type enumeration codes the master reports.</param>
public sealed record MasterIdentResult(
    ushort VendorId,
    uint   MasterId,
    byte   MasterType,
    byte   Features1,
    byte   Features2,
    byte   MaxNumberOfPorts,
    byte[] PortTypes);

/// <summary>
/// IO-Link 1.1 <c>MinCycleTime</c> encoding (IO-Link Interface §B.2):
/// an 8-bit value = a 2-bit <b>time base</b> plus a 6-bit <b>multiplier</b> computes the minimum cycle
/// time in milliseconds.
/// </summary>
public static class CycleTime
{
    private const byte FastestSupported = 0;
    private const int ReservedTimeBase = 3;
    private const byte MaxMultiplier = 63;
    private const double Tolerance = 1e-9;

    // (increment ms, offset ms, default multiplier) for time base 0, 1, 2 — Table B.2.
    private static readonly (double Increment, double Offset, byte DefaultMultiplier)[] TimeBases =
    {
        (0.1,  0.0,   4),  // time base 00: 0.1 ms steps, 0.4..6.3 ms, default 4 (0.4 ms)
        (0.4,  6.4,   0),  // time base 01: 0.4 ms steps, 6.4..31.6 ms, default 0 (6.4 ms)
        (1.6, 32.0,   0),  // time base 10: 1.6 ms steps, 32.0..132.8 ms, default 0 (32 ms)
    };

    public static double ToMs(byte encoded)
    {
        // Zero means "as fast as the device supports" rather than 0.4 ms, even though time base 0
        // with multiplier 0 would compute 0.0 anyway.
        if (encoded == FastestSupported) return 0.0;          // time base 00, multiplier 0 → fastest cycle device supports
        int timeBase = (encoded >> 6) & 0x3;
        // Time base 3 has no row in TimeBases, so it must be caught here or the lookup below would
        // index out of range.
        if (timeBase == ReservedTimeBase) return double.NaN;  // treated as reserved
        var (increment, offset, _) = TimeBases[timeBase];
        // Example: 0x85 is time base 2 and multiplier 5, giving 32.0 + 1.6 * 5 = 40.0 ms.
        return offset + increment * (encoded & 0x3F);
    }

    public static byte FromMs(double ms)
    {
        // NaN, zero and negative inputs all map to the fastest-supported encoding, so
        // ToMs(FromMs(x)) returns 0.0 for them.
        if (double.IsNaN(ms) || ms <= 0.0) return FastestSupported;
        // Time bases are tried from finest to coarsest, so the result uses the smallest step that
        // can still reach the requested time.
        for (int timeBase = 0; timeBase < TimeBases.Length; timeBase++)
        {
            var (increment, offset, defMult) = TimeBases[timeBase];
            // Values at or below the default multiplier of a time base snap to that default, so
            // 0.05 ms yields 0x04 (0.4 ms) and 6.4 ms yields 0x40.
            if (ms <= offset + increment * defMult + Tolerance) return Encode(timeBase, defMult);
            // Rounds up so the encoded time is never shorter than requested; the tolerance stops
            // float noise from bumping an exact step, e.g. 6.8 ms gives (6.8 - 6.4) / 0.4 = 1,
            // encoded as 0x41.
            int ceil = (int)Math.Ceiling((ms - offset) / increment - Tolerance);
            if (ceil <= MaxMultiplier) return Encode(timeBase, (byte)ceil);
        }
        // Anything above 132.8 ms clamps to the slowest encodable value, 0xBF.
        return Encode(TimeBases.Length - 1, MaxMultiplier);
    }

    private static byte Encode(int timeBase, byte multiplier) => (byte)((timeBase << 6) | multiplier);
}
