/*
 * Translates SMI services to and from bytes without doing any I/O. Each service has a builder that
 * returns an SmiRequest (port, expected reply ArgBlockID, ArgBlock) and, where the reply carries
 * data, a Parse method that reads the reply ArgBlock. A caller wraps the request with
 * BuildRequestContext, sends it over some transport, passes the reply context to
 * ParseResponseContext, which strips the 6-byte header and turns JobError replies into
 * SmiException, and then hands the remaining ArgBlock to the matching Parse method. Event replies
 * go through ParseMasterEvents, which runs each 11-byte entry through ParseResponseContext.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>
    /// Pure SMI callback-context builders/parsers — everything between an
    /// <see cref="ArgBlockId"/> and its wire form. No transport, no sockets: a port can
    /// drive IO-Link through this codec (request: <see cref="BuildRequestContext"/>;
    /// reply: <see cref="ParseResponseContext"/>).
    /// </summary>
    public static class SmiCodec
    {
        /// <summary>
        /// The port whose pending SMI events are polled.
        /// </summary>
        public const byte PendingEventsPort = 0x01;

        /// <summary>Maximum number of pending-event reads.</summary>
        public const int MaxPendingEventReads = 4;

        // ── High-level request builders ───────────────────────────────

        /// <summary>Serialises the per-command callback context: client id, port number,
        /// expected ArgBlockID, ArgBlock length and the ArgBlock itself.</summary>
        public static byte[] BuildRequestContext(byte clientId, SmiRequest request)
        {
            // Header layout is client id, port, expected ArgBlockID in bytes 2-3 and ArgBlock
            // length in bytes 4-5, so a 5-byte ArgBlock gives an 11-byte context.
            byte[] context = new byte[6 + request.ArgBlock.Length];
            context[0] = clientId;
            context[1] = request.PortNumber;
            SmiClient.Wu16(context, 2, (ushort)request.Expected);
            SmiClient.Wu16(context, 4, (ushort)request.ArgBlock.Length);
            request.ArgBlock.CopyTo(context, 6);
            return context;
        }

        /// <summary>
        /// Parses a per-command result context into its SMI ArgBlock,
        /// raising <see cref="SmiException"/> for a <c>JobError</c> reply.
        /// </summary>
        public static byte[] ParseResponseContext(byte[] ctx)
        {
            // The header must be complete before its length field at bytes 4-5 can be read; that
            // length is read big-endian.
            if (ctx.Length < 6)
                throw new InvalidDataException($"SMI response context too short ({ctx.Length} bytes, expected ≥6).");

            ushort argBlockLength = BinaryPrimitives.ReadUInt16BigEndian(ctx.AsSpan(4));
            // Trailing bytes beyond the declared length are accepted and ignored; only a shortfall
            // fails. Example: a length of 5 needs at least 11 bytes.
            if (ctx.Length < 6 + argBlockLength)
                throw new InvalidDataException($"SMI response truncated: ArgBlockLength={argBlockLength} but only {ctx.Length - 6} bytes available.");

            byte[] argBlock = ctx[6..(6 + argBlockLength)];
            // A reply ArgBlock starting with 0xFFFF is a JobError; any other ArgBlockID is
            // returned as-is, without comparing it to the expected ID here.
            if (BinaryPrimitives.ReadUInt16BigEndian(argBlock.AsSpan()) == (ushort)ArgBlockId.JobError)
            {
                if (argBlock.Length < 5)
                    throw new InvalidDataException("JobError ArgBlock too short.");
                // JobError layout: the ArgBlockID the client expected at bytes 2-3, the error code
                // high byte at 4 and an optional low byte at 5 that defaults to 0; for example hi
                // 0x12 and lo 0x34 give code 0x1234, and a 5-byte block with hi 0x12 gives 0x1200.
                ArgBlockId expected = (ArgBlockId)SmiClient.Ru16(argBlock, 2);
                byte hi = argBlock[4];
                byte lo = argBlock.Length > 5 ? argBlock[5] : (byte)0;
                throw new SmiException((SmiErrorCode)((hi << 8) | lo), expected);
            }
            return argBlock;
        }

        public static SmiRequest MasterIdentification()
            => new(0, ArgBlockId.MasterIdent, SmiClient.VoidBlock());

        public static MasterIdentResult ParseMasterIdentification(byte[] ab)
        {
            // Bytes 0-11 are fixed and byte 11 gives the length of the trailing vendor bytes, so
            // the second check can only run once that length is known. Example: vendorLen 6 needs
            // 18 bytes and returns ab[12..18].
            SmiClient.EnsureMinLength(ab, 12, nameof(MasterIdentification));
            ushort compatId = SmiClient.Ru16(ab, 2);
            uint featSup = SmiClient.Ru32(ab, 4);
            byte protMajor = ab[8];
            byte protMinor = ab[9];
            byte portCount = ab[10];
            byte vendorLen = ab[11];
            SmiClient.EnsureMinLength(ab, 12 + vendorLen, nameof(MasterIdentification));
            return new MasterIdentResult(
                compatId, featSup, protMajor, protMinor, portCount, vendorLen,
                ab[12..(12 + vendorLen)]);
        }

        public static SmiRequest SetPortConfiguration(byte portNumber, PortConfigResult cfg)
        {
            // Writes carry the full 12-byte PortConfigList ArgBlock and expect VoidBlock back; the
            // field offsets match those read by ParseReadbackPortConfiguration, so a parsed result
            // round-trips.
            byte[] ab = new byte[12];
            SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.PortConfigList);
            ab[2] = (byte)cfg.PortMode;
            ab[3] = (byte)cfg.ValidationBackup;
            ab[4] = (byte)cfg.IqBehavior;
            ab[5] = cfg.PortCycleTime;
            SmiClient.Wu16(ab, 6, cfg.VendorId);
            SmiClient.Wu32(ab, 8, cfg.DeviceId);
            return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
        }

        public static SmiRequest ReadbackPortConfiguration(byte portNumber)
            => new(portNumber, ArgBlockId.PortConfigList, SmiClient.VoidBlock());

        public static PortConfigResult ParseReadbackPortConfiguration(byte[] ab)
        {
            SmiClient.EnsureMinLength(ab, 12, nameof(ReadbackPortConfiguration));
            return new PortConfigResult(
                (PortMode)ab[2],
                (ValidationBackup)ab[3],
                (IqBehavior)ab[4],
                ab[5],
                SmiClient.Ru16(ab, 6),
                SmiClient.Ru32(ab, 8));
        }

        public static SmiRequest GetPortStatus(byte portNumber)
            => new(portNumber, ArgBlockId.PortStatusList, SmiClient.VoidBlock());

        public static PortStatusResult ParseGetPortStatus(byte[] ab)
        {
            // Fixed part is 15 bytes, followed by DiagEntryCount and that many
            // DiagEntry structures (3 bytes each).
            SmiClient.EnsureMinLength(ab, 16, nameof(GetPortStatus));
            // Example: DiagEntryCount 2 requires 16 + 2·3 = 22 bytes, with entries at offsets 16
            // and 19, each a byte followed by a 16-bit value.
            byte diagEntryCount = ab[15];
            SmiClient.EnsureMinLength(ab, 16 + diagEntryCount * 3, nameof(GetPortStatus));
            DiagEntry[] diags = new DiagEntry[diagEntryCount];
            for (int i = 0; i < diagEntryCount; i++)
            {
                int p = 16 + i * 3;
                diags[i] = new DiagEntry(ab[p], SmiClient.Ru16(ab, p + 1));
            }
            // Bytes 0-1 hold the ArgBlockID and are not checked here; bytes 9-10 and 11-14 hold
            // the 16-bit and 32-bit fields.
            return new PortStatusResult(
                (PortStatusInfo)ab[2],
                (PortQualityInfo)ab[3],
                (RevisionId)ab[4],
                (TransmissionRate)ab[5],
                ab[6], ab[7], ab[8],
                SmiClient.Ru16(ab, 9),
                SmiClient.Ru32(ab, 11),
                diags);
        }

        public static SmiRequest DSToParServ(byte portNumber)
            => new(portNumber, ArgBlockId.DsData, SmiClient.VoidBlock());

        public static byte[] ParseDSToParServ(byte[] ab)
        {
            // Only the two-byte ArgBlockID is required, so a reply of exactly 2 bytes yields an
            // empty data storage object.
            SmiClient.EnsureMinLength(ab, 2, nameof(DSToParServ));
            // Return the data storage object without the ArgBlockID (2 bytes).
            return ab[2..];
        }

        public static SmiRequest ParServToDS(byte portNumber, byte[] dataStorageObject)
        {
            // The object is prefixed with the DsData ID, the same two bytes ParseDSToParServ
            // strips, so an object read from one port can be written back unchanged.
            byte[] ab = new byte[2 + dataStorageObject.Length];
            SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.DsData);
            dataStorageObject.CopyTo(ab, 2);
            return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
        }

        public static SmiRequest DeviceWrite(byte portNumber, ushort index, byte subindex, byte[] data)
        {
            // Layout: OnRequestData ID, 16-bit index, subindex, then the data from byte 5; an
            // empty data array gives a 5-byte ArgBlock.
            byte[] ab = new byte[2 + 2 + 1 + data.Length];
            SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.OnRequestData);
            SmiClient.Wu16(ab, 2, index);
            ab[4] = subindex;
            data.CopyTo(ab, 5);
            return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
        }

        public static SmiRequest DeviceRead(byte portNumber, ushort index, byte subindex)
        {
            // A read sends an OnRequestDataIndex ArgBlock but expects an OnRequestData reply,
            // whose payload ParseDeviceRead returns.
            byte[] ab = new byte[2 + 2 + 1];
            SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.OnRequestDataIndex);
            SmiClient.Wu16(ab, 2, index);
            ab[4] = subindex;
            return new SmiRequest(portNumber, ArgBlockId.OnRequestData, ab);
        }

        public static OnRequestDataResult ParseDeviceRead(byte[] ab)
        {
            // Five bytes cover ID, index and subindex; ab[5..] is an empty array when the reply
            // holds no data, rather than a failure.
            SmiClient.EnsureMinLength(ab, 5, nameof(DeviceRead));
            return new OnRequestDataResult(
                SmiClient.Ru16(ab, 2),
                ab[4],
                ab[5..]);
        }

        public static SmiRequest ParamWriteBatch(byte portNumber, byte[] deviceParBatchArgBlock)
        {
            // Batch ArgBlocks are passed through as the caller built them; only the presence of an
            // ArgBlockID is checked, not its value.
            SmiClient.EnsureMinLength(deviceParBatchArgBlock, 2, nameof(ParamWriteBatch));
            return new SmiRequest(portNumber, ArgBlockId.DeviceParBatch, deviceParBatchArgBlock);
        }

        public static SmiRequest ParamReadBatch(byte portNumber, byte[] indexListArgBlock)
        {
            SmiClient.EnsureMinLength(indexListArgBlock, 2, nameof(ParamReadBatch));
            return new SmiRequest(portNumber, ArgBlockId.DeviceParBatch, indexListArgBlock);
        }

        public static SmiRequest SetPortPower(byte portNumber, byte portPowerMode, ushort powerOffTimeMs)
        {
            byte[] ab = new byte[5];
            SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.PortPowerOffOn);
            ab[2] = portPowerMode;
            SmiClient.Wu16(ab, 3, powerOffTimeMs);
            return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
        }

        public static SmiRequest GetPDIn(byte portNumber)
            => new(portNumber, ArgBlockId.PDIn, SmiClient.VoidBlock());

        public static PdInResult ParseGetPDIn(byte[] ab)
        {
            SmiClient.EnsureMinLength(ab, 4, nameof(GetPDIn));
            // Byte 2 is the PQI and byte 3 the input data length; example: length 3 requires 7
            // bytes and returns ab[4..7].
            byte pdLen = ab[3];
            SmiClient.EnsureMinLength(ab, 4 + pdLen, nameof(GetPDIn));
            return new PdInResult(ab[2], ab[4..(4 + pdLen)]);
        }

        public static SmiRequest SetPDOut(byte portNumber, byte outputEnable, byte[] outputData)
        {
            // Byte 3 holds the data length as one byte, the same layout ParseGetPDIn reads for
            // input data.
            byte[] ab = new byte[4 + outputData.Length];
            SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.PDOut);
            ab[2] = outputEnable;
            ab[3] = (byte)outputData.Length;
            outputData.CopyTo(ab, 4);
            return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
        }

        public static SmiRequest GetPDInOut(byte portNumber)
            => new(portNumber, ArgBlockId.PDInOut, SmiClient.VoidBlock());

        public static PdInOutResult ParseGetPDInOut(byte[] ab)
        {
            // Two variable-length parts follow each other, so each length byte is checked before
            // it is read: the input length at byte 4, the output length right after the input
            // data. Example: inLen 2 and outLen 1 put outLen at byte 7 and the output at byte 8,
            // needing 9 bytes.
            SmiClient.EnsureMinLength(ab, 5, nameof(GetPDInOut));
            byte inLen = ab[4];
            SmiClient.EnsureMinLength(ab, 5 + inLen + 1, nameof(GetPDInOut));
            byte outLen = ab[5 + inLen];
            SmiClient.EnsureMinLength(ab, 5 + inLen + 1 + outLen, nameof(GetPDInOut));
            return new PdInOutResult(
                ab[2],
                ab[3],
                ab[5..(5 + inLen)],
                ab[(6 + inLen)..(6 + inLen + outLen)]);
        }

        public static SmiRequest GetPDInIQ(byte portNumber)
            => new(portNumber, ArgBlockId.PDInIQ, SmiClient.VoidBlock());

        public static byte ParseGetPDInIQ(byte[] ab)
        {
            SmiClient.EnsureMinLength(ab, 3, nameof(GetPDInIQ));
            return ab[2];
        }

        public static SmiRequest SetPDOutIQ(byte portNumber, byte iqOutputBit)
        {
            // The IQ output is sent as a whole byte in the PDOutIQ ArgBlock; PDReadbackOutIQ asks
            // for the same ArgBlock ID to read it back.
            byte[] ab = new byte[3];
            SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.PDOutIQ);
            ab[2] = iqOutputBit;
            return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
        }

        public static SmiRequest PDReadbackOutIQ(byte portNumber)
            => new(portNumber, ArgBlockId.PDOutIQ, SmiClient.VoidBlock());

        public static byte ParsePDReadbackOutIQ(byte[] ab)
        {
            SmiClient.EnsureMinLength(ab, 3, nameof(PDReadbackOutIQ));
            return ab[2];
        }

        /// <summary>Builds a <c>ReadEvents</c> request for the given port.</summary>
        public static SmiRequest ReadEvents(byte portNumber)
            => new(portNumber, ArgBlockId.DeviceEvent, SmiClient.VoidBlock());

        /// <summary>Creates a <see cref="EventsReceivedEventArgs"/> event arg for
        /// non-empty or error reads, or <c>null</c> for a clean empty poll.</summary>
        public static EventsReceivedEventArgs? EventsRead(List<MasterEvent> events, Exception? error)
            => events.Count > 0 || error is not null
                ? new EventsReceivedEventArgs(events, error)
                : null;

        /// <summary>Parses the <c>ReadEvents</c> reply into event entries. The reply is a
        /// count byte followed by that many fixed-size entries.</summary>
        /// <exception cref="InvalidDataException">The buffer does not match the declared count.</exception>
        public static EventEntry[] ParseEvents(byte[] reply)
            => [.. ParseMasterEvents(reply).Select(e => e.Event)];

        /// <summary>Parses the <c>ReadEvents</c> reply into master events, each carrying the
        /// number of the port that raised it.</summary>
        /// <exception cref="InvalidDataException">The buffer does not match the declared count.</exception>
        public static MasterEvent[] ParseMasterEvents(byte[] reply)
        {
            // The reply length must equal exactly 1 + count·11, so any surplus or shortfall fails,
            // and an empty reply is rejected before reply[0] is read. Example: count 2 needs 23
            // bytes; count 0 accepts a single-byte reply and returns an empty array.
            if (reply.Length == 0 || reply.Length != 1 + reply[0] * 11)
                throw new InvalidDataException(
                    $"Event reply of {reply.Length} bytes is not a count followed by that many " +
                    $"11-byte entries.");

            MasterEvent[] events = new MasterEvent[reply[0]];
            for (int i = 0; i < events.Length; i++)
            {
                // Each entry is a full response context, a 6-byte header whose byte 1 is the port
                // plus a 5-byte ArgBlock, so ParseResponseContext also throws SmiException for a
                // JobError entry, which aborts the whole parse.
                int offset = 1 + i * 11;
                byte port = reply[offset + 1];
                byte[] ab = ParseResponseContext(reply[offset..(offset + 11)]);
                SmiClient.EnsureMinLength(ab, 5, nameof(ReadEvents));
                ArgBlockId argBlockID = (ArgBlockId)SmiClient.Ru16(ab, 0);
                if (argBlockID != ArgBlockId.DeviceEvent && argBlockID != ArgBlockId.PortEvent)
                    throw new InvalidDataException(
                        $"Event entry {i} carries ArgBlock 0x{(ushort)argBlockID:X4}, not an event.");
                // The event ArgBlock holds a one-byte field at byte 2 and a 16-bit field at bytes
                // 3-4.
                events[i] = new MasterEvent(port, new EventEntry(ab[2], SmiClient.Ru16(ab, 3)));
            }
            return events;
        }
    }
}
