using System.Collections.Generic;
using System.Linq;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

/// <summary>Data Storage index entry.</summary>
public sealed record DsEntry(ushort Index, byte Subindex, byte[] Data);

/// <summary>Full ISDU data object returned by the master (parsed with header).</summary>
public sealed record DsDataObject(DsHeader Header, DsEntry[] Entries)
{
    public const int HeaderSize = 12;

    public static DsDataObject Parse(byte[] raw)
    {
        if (raw.Length < HeaderSize)
        {
            throw new System.IO.InvalidDataException(
                $"DS data too short for header: {raw.Length} bytes (need {HeaderSize}).");
        }

        var header = new DsHeader(
            ParameterChecksum: (uint)((raw[0] << 24) | (raw[1] << 16) | (raw[2] << 8) | raw[3]),
            VendorId: (ushort)((raw[4] << 8) | raw[5]),
            DeviceId: (uint)((raw[6] << 24) | (raw[7] << 16) | (raw[8] << 8) | raw[9]),
            FunctionId: (ushort)((raw[10] << 8) | raw[11]));

        var entries = new List<DsEntry>();
        var pos = HeaderSize;
        // The loop reads entries until fewer than four bytes remain, so up to three trailing bytes
        // after the last entry are ignored without error.
        while (pos + 4 <= raw.Length)   // need at least 4 bytes for one entry header
        {
            var idx = (ushort)((raw[pos] << 8) | raw[pos + 1]);
            var sub = raw[pos + 2];
            var len = raw[pos + 3];
            pos += 4;

            // A zero length is accepted and yields an entry with empty Data.
            if (pos + len > raw.Length)
            {
                throw new System.IO.InvalidDataException(
                    $"DS entry at offset {pos - 4}: ISDU_Length={len} exceeds remaining bytes ({raw.Length - pos}).");
            }

            // The range copies the bytes, so each entry's Data is independent of raw.
            entries.Add(new DsEntry(idx, sub, raw[pos..(pos + len)]));
            pos += len;
        }

        return new DsDataObject(header, entries.ToArray());
    }

    public byte[] ToBytes()
    {
        // Each entry takes four header bytes plus its data. Two entries with 2 and 5 data bytes
        // give 12 + 6 + 9 = 27.
        var totalLen = HeaderSize + Entries.Sum(static e => 4 + e.Data.Length);
        var buf = new byte[totalLen];

        buf[0] = (byte)(Header.ParameterChecksum >> 24);
        buf[1] = (byte)(Header.ParameterChecksum >> 16);
        buf[2] = (byte)(Header.ParameterChecksum >> 8);
        buf[3] = (byte)Header.ParameterChecksum;
        buf[4] = (byte)(Header.VendorId >> 8);
        buf[5] = (byte)Header.VendorId;
        buf[6] = (byte)(Header.DeviceId >> 24);
        buf[7] = (byte)(Header.DeviceId >> 16);
        buf[8] = (byte)(Header.DeviceId >> 8);
        buf[9] = (byte)Header.DeviceId;
        buf[10] = (byte)(Header.FunctionId >> 8);
        buf[11] = (byte)Header.FunctionId;

        // Entries are written back to back in array order, which is the same layout Parse reads.
        var pos = HeaderSize;
        foreach (var entry in Entries)
        {
            buf[pos] = (byte)(entry.Index >> 8);
            buf[pos + 1] = (byte)entry.Index;
            buf[pos + 2] = entry.Subindex;
            buf[pos + 3] = (byte)entry.Data.Length;
            entry.Data.CopyTo(buf, pos + 4);
            pos += 4 + entry.Data.Length;
        }

        return buf;
    }
}

/// <summary>Result of a Device On-Req Data (IEC 61131-9 15.3).</summary>
public sealed record OnRequestDataResult(ushort Index, byte Subindex, byte[] Data);

/// <summary>One event queue slot (SMI_EventRead EventDetails entry).</summary>
public sealed record EventEntry(byte EventQualifier, ushort EventCode);

/// <summary>An event received from a master port.</summary>
public sealed record MasterEvent(byte PortNumber, EventEntry Event);

/// <summary>Raised when the master sends a new events notification.</summary>
public sealed class EventsReceivedEventArgs : System.EventArgs
{
    public EventsReceivedEventArgs(IReadOnlyList<MasterEvent> events, System.Exception? error = null)
    {
        Events = events;
        Error = error;
    }

    /// <summary>The newly received events.</summary>
    public IReadOnlyList<MasterEvent> Events { get; }

    /// <summary>
    /// Exception caught while handling the notification, if any.
    /// </summary>
    public System.Exception? Error { get; }
}

/// <summary>Device (IODD) events per port — DevEventRead (15.1.5).</summary>
public sealed record DeviceEventResult(byte PortNumber, EventEntry[] Events);

/// <summary>Port-level events per port — PortEventRead (15.1.6).</summary>
public sealed record PortEventResult(byte PortNumber, EventEntry[] Events);
