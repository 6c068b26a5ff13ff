/*
 * Converts between typed SMI calls and raw bytes. Each request builder packs an ArgBlock whose
 * first two bytes carry its own ArgBlock ID, and pairs it with the port number and the ArgBlock ID
 * it expects back as an SmiRequest. BuildRequestContext then prefixes the six-byte header for
 * sending. Going the other way, ParseResponseContext cuts the ArgBlock out of a received context
 * and turns a JobError block into an SmiException. The matching Parse method then reads fields
 * from that ArgBlock starting at offset 2. The class holds no state.
 */
namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;
using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// Foundational primitives for building and decoding SMIRequest / SMIResponse bytes.
/// The framing is:
/// 
///   offset 0: Client ID
///   offset 1: Port Number
///   offset 2: Expected ArgBlock ID     -> Big-endian, upper two bytes of Context Header
///   offset 4: Context Length [n]       -> Big-endian, lower two bytes of Context Header
///   offset 6: ArgBlock [n]             -> Argument block payload
/// <br/>
/// 
/// Method names follow the SMI Protocol Specification §12.2 identifiers.
/// </summary>
public static class SmiCodec
{
    // ------------------------------------------------------------------
    // Context Length [n] implementation and parsing.
    // The whole point of SMICodec is that callers never see any of this.
    // ------------------------------------------------------------------
    /// <summary>
    /// pack the contexts
    /// </summary>
    public static byte[] BuildRequestContext(byte clientId, SmiRequest request)
    {
        // The buffer length is the fixed header plus the ArgBlock. A 5-byte ArgBlock gives an
        // 11-byte context, with 5 stored at offset 4 and the ArgBlock at offsets 6 to 10.
        const int HeaderBytes = 6;
        var buf = new byte[HeaderBytes + request.ArgBlock.Length];

        // Client ID and port take one byte each; SmiClient.Wu16 then fills offsets 2 and 4 with
        // the expected ID and the ArgBlock length, as laid out in the class summary.
        buf[0] = clientId;
        buf[1] = request.PortNumber;
        SmiClient.Wu16(buf, 2, (ushort)request.Expected);   // upper 2 bytes of context
        SmiClient.Wu16(buf, 4, (ushort)request.ArgBlock.Length); // lower 2 bytes of context = length of argblock

        // CopyTo copies the bytes, so later changes to request.ArgBlock do not reach the returned
        // buffer.
        request.ArgBlock.CopyTo(buf, HeaderBytes);
        return buf;
    }

    /// <summary>
    /// Decode the response for n byte
    /// </summary>
    public static byte[] ParseResponseContext(byte[] ctx)
    {
        // Six bytes is the header alone; anything shorter cannot hold the length field read next.
        if (ctx.Length < 6)
            throw new InvalidDataException(
                $"SMI response context too short ({ctx.Length} bytes, expected ≥6).");

        // Context Length [n]: lower two bytes.
        var ctxLen = BinaryPrimitives.ReadUInt16BigEndian(ctx.AsSpan(4));

        // The length field decides what is taken. With a 10-byte ctx and a length of 3, the
        // ArgBlock is ctx[6..9] and the trailing byte is ignored; with a length of 5, the same ctx
        // is rejected as truncated.
        if (ctx.Length < 6 + ctxLen)
            throw new InvalidDataException(
                $"SMI response truncated: ArgBlockLength={ctxLen} but only {ctx.Length - 6} bytes available.");

        var argBlock = ctx[6..(6 + ctxLen)];

        // JobError signature: first 2 bytes of ArgBlock == 0xFFFF.
        if (BinaryPrimitives.ReadUInt16BigEndian(argBlock) == (ushort)ArgBlockId.JobError)
        {
            // A JobError block needs its ID, the expected ID and at least the high error byte; the
            // low byte falls back to 0. For FF FF, then the expected ID, then 0x80 0x11, the code
            // is (0x80 << 8) | 0x11 = 0x8011, IdxNotAvail.
            if (argBlock.Length < 5)
                throw new InvalidDataException("JobError ArgBlock too short.");

            var expected = (ArgBlockId)SmiClient.Ru16(argBlock, 2);
            var errHi = argBlock[4];
            var errLo = argBlock.Length > 5 ? argBlock[5] : (byte)0;
            throw new SmiException((SmiErrorCode)((errHi << 8) | errLo), expected);
        }

        // The ArgBlock is returned with its ID still in the first two bytes, which is why every
        // Parse method here starts reading at offset 2.
        return argBlock;
    }

    // ==================================================================
    // Type 1 — MasterIdentification
    // ==================================================================
    public static SmiRequest MasterIdentification()
        => new(0, ArgBlockId.MasterIdent, SmiClient.VoidBlock());

    /// <summary>
    /// The byte at offset 11 gives the vendor name length, so the length is checked twice: first
    /// for 12 bytes, then for 12 plus that length. A length of 5 needs 17 bytes and yields
    /// ab[12..17].
    /// </summary>
    public static MasterIdentResult ParseMasterIdentification(byte[] ab)
    {
        SmiClient.EnsureMinLength(ab, 12, nameof(MasterIdentification));
        var bl = SmiClient.Ru16(ab, 2);
        var ml = SmiClient.Ru32(ab, 4);
        var vn = ab[11];
        SmiClient.EnsureMinLength(ab, 12 + vn, nameof(MasterIdentification));
        return new MasterIdentResult(
            BufferSize: bl,
            MinCycleTimeUs: ml,
            MasterType: ab[8],
            Revision: ab[9],
            NumIolPorts: ab[10],
            VendorNameLength: vn,
            VendorName: ab[12..(12 + vn)]);
    }
    // ==================================================================
    // Type 8/9 — Port configuration set / read-back
    // ==================================================================
    // Type 8: SetPortConfiguration 
    public static SmiRequest SetPortConfiguration(byte portNumber, PortConfigResult cfg)
    {
        // Twelve bytes: the PortConfigList ID, four one-byte settings at offsets 2 to 5, the
        // vendor ID at 6 and the device ID at 8. A VoidBlock is expected back.
        var ab = new byte[12];
        SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.PortConfigList);     // 0x8000
        ab[2] = (byte)cfg.PortMode;                                   // Port Mode
        ab[3] = (byte)cfg.ValidationBackup;                           // Validation & backup
        ab[4] = (byte)cfg.IqBehavior;                                 // IQ behavior
        ab[5] = cfg.PortCycleTime;                                    // cycle time
        SmiClient.Wu16(ab, 6, cfg.VendorId);
        SmiClient.Wu32(ab, 8, cfg.DeviceId);
        return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
    }

    // Type 9: ReadbackPortConfiguration
    public static SmiRequest ReadbackPortConfiguration(byte portNumber)
        => new(portNumber, ArgBlockId.PortConfigList, SmiClient.VoidBlock());

    /// <summary>
    /// Reads the same offsets that SetPortConfiguration writes. Enum casts keep unknown byte values
    /// as they are instead of failing.
    /// </summary>
    public static PortConfigResult ParseReadbackPortConfiguration(byte[] ab)
    {
        SmiClient.EnsureMinLength(ab, 12, nameof(ReadbackPortConfiguration));
        return new PortConfigResult(
            PortMode: (PortMode)ab[2],
            ValidationBackup: (ValidationBackup)ab[3],
            IqBehavior: (IqBehavior)ab[4],
            PortCycleTime: ab[5],
            VendorId: SmiClient.Ru16(ab, 6),
            DeviceId: SmiClient.Ru32(ab, 8));
    }

    // ==================================================================
    // Type 20 — GetPortStatus
    // ==================================================================
    public static SmiRequest GetPortStatus(byte portNumber)
        => new(portNumber, ArgBlockId.PortStatusList, SmiClient.VoidBlock());

    public static PortStatusResult ParseGetPortStatus(byte[] ab)
    {
        // PortStatusList argblock: 16-byte fixed header + 3 bytes per DiagEntry.
        SmiClient.EnsureMinLength(ab, 16, nameof(GetPortStatus));
        // The entry count at offset 15 sets the needed length. With 2 entries the block must hold
        // 16 + 2 * 3 = 22 bytes, with entries starting at 16 and 19. A count of 0 gives an empty
        // array.
        var dil = ab[15];                                   // Port diag info length
        SmiClient.EnsureMinLength(ab, 16 + dil * 3, nameof(GetPortStatus));
        var diag = new DiagEntry[dil];
        for (var i = 0; i < dil; i++)
        {
            var o = 16 + i * 3;
            diag[i] = new DiagEntry(ab[o], SmiClient.Ru16(ab, o + 1));
        }
        // The fixed fields sit at offsets 2 to 14: status, quality, revision and rate, then M, PD
        // and OD, the vendor ID at 9 and the device ID at 11.
        return new PortStatusResult(
            Status: (PortStatusInfo)ab[2],
            Quality: (PortQualityInfo)ab[3],
            RevisionId: (RevisionId)ab[4],
            Rate: (TransmissionRate)ab[5],
            M: ab[6],
            PD: ab[7],
            OD: ab[8],
            VendorId: SmiClient.Ru16(ab, 9),
            DeviceId: SmiClient.Ru32(ab, 11),
            DiagInfo: diag);
    }

    // ==================================================================
    // Type 2 — DS-Data
    // ==================================================================
    public static SmiRequest DSToParServ(byte portNumber)
        => new(portNumber, ArgBlockId.DsData, SmiClient.VoidBlock());

    /// <summary>
    /// Strips only the two ID bytes, so a 2-byte block returns an empty data storage object.
    /// </summary>
    public static byte[] ParseDSToParServ(byte[] ab)
    {
        SmiClient.EnsureMinLength(ab, 2, nameof(DSToParServ));
        return ab[2..];
    }

    // Type 3: WriteDataStorage
    public static SmiRequest ParServToDS(byte portNumber, byte[] dataStorageObject)
    {
        var ab = new byte[2 + dataStorageObject.Length];
        SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.DsData);             // 0x7000
        dataStorageObject.CopyTo(ab, 2);
        return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
    }

    // ==================================================================
    // Types 11–15 — On-Request Parameter Access (OD)
    // ==================================================================
    // Type 11: DeviceWrite (write on-request data)
    public static SmiRequest DeviceWrite(byte portNumber, ushort index, byte subindex, byte[] data)
    {
        // The layout is the ID, the index at 2, the subindex at 4 and the data from 5; empty data
        // gives a 5-byte block.
        var ab = new byte[2 + 2 + 1 + data.Length];
        SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.OnRequestData);      // 0x3000
        SmiClient.Wu16(ab, 2, index);
        ab[4] = subindex;
        data.CopyTo(ab, 5);
        return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
    }

    // DeviceRead (read on-request data)
    public static SmiRequest DeviceRead(byte portNumber, ushort index, byte subindex)
    {
        // A read sends the index-only block but expects an OnRequestData block back, which
        // ParseDeviceRead decodes.
        var ab = new byte[2 + 2 + 1];
        SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.OnRequestDataIndex); // 0x3001
        SmiClient.Wu16(ab, 2, index);
        ab[4] = subindex;
        return new SmiRequest(portNumber, ArgBlockId.OnRequestData, ab); // response: 0x3000
    }

    /// <summary>
    /// Everything after the subindex is data, so a 5-byte block returns an empty Data array.
    /// </summary>
    public static OnRequestDataResult ParseDeviceRead(byte[] ab)
    {
        SmiClient.EnsureMinLength(ab, 5, nameof(DeviceRead));
        return new OnRequestDataResult(
            Index: SmiClient.Ru16(ab, 2),
            Subindex: ab[4],
            Data: ab[5..]);
    }

    // Type 14: ParamWriteBatch — caller supplies the already-packed
    // DeviceParBatch ArgBlock (the struct is too big/variable to model ergonomically).
    public static SmiRequest ParamWriteBatch(byte portNumber, byte[] deviceParBatchArgBlock)
    {
        // Only the presence of a two-byte ID is checked; the caller's block goes into the request
        // as given, expecting DeviceParBatch back.
        SmiClient.EnsureMinLength(deviceParBatchArgBlock, 2, nameof(ParamWriteBatch));
        return new SmiRequest(portNumber, ArgBlockId.DeviceParBatch, deviceParBatchArgBlock);
    }

    // Type 15: ParamReadBatch — response is a DeviceParBatch ArgBlock (type 28673).
    public static SmiRequest ParamReadBatch(byte portNumber, byte[] indexListArgBlock)
    {
        SmiClient.EnsureMinLength(indexListArgBlock, 2, nameof(ParamReadBatch));
        return new SmiRequest(portNumber, ArgBlockId.DeviceParBatch, indexListArgBlock);
    }

    // ==================================================================
    // Type 32 — SetPortPower
    // ==================================================================
    public static SmiRequest SetPortPower(byte portNumber, byte portPowerMode, ushort powerOffTimeMs)
    {
        // Five bytes: the ID, the power mode at offset 2 and the power-off time at offset 3.
        var ab = new byte[5];
        SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.PortPowerOffOn);     // 0x7003
        ab[2] = portPowerMode;
        SmiClient.Wu16(ab, 3, powerOffTimeMs);
        return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
    }

    // ==================================================================
    // Types 51–52 — PD-In (digital input)
    // ==================================================================
    // Type 51: GetPDIn
    public static SmiRequest GetPDIn(byte portNumber)
        => new(portNumber, ArgBlockId.PDIn, SmiClient.VoidBlock());

    public static PdInResult ParseGetPDIn(byte[] ab)
    {
        // Offset 3 holds the input length, which is checked before slicing. A length of 2 needs 6
        // bytes and returns ab[4..6]; any later bytes are ignored.
        SmiClient.EnsureMinLength(ab, 4, nameof(GetPDIn));
        var pdInLength = ab[3];
        SmiClient.EnsureMinLength(ab, 4 + pdInLength, nameof(GetPDIn));
        return new PdInResult(
            IoUseHint: ab[2],
            PdInValues: ab[4..(4 + pdInLength)]);
    }

    // ==================================================================
    // Types 53–54 — PD-Out
    // ==================================================================
    // Type 53: SetPDOut
    public static SmiRequest SetPDOut(byte portNumber, byte outputEnable, byte[] outputData)
    {
        // The length byte at offset 3 is taken from outputData.Length, and the values follow from
        // offset 4.
        var ab = new byte[2 + 1 + 1 + outputData.Length];
        SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.PDOut);              // 0x1002
        ab[2] = outputEnable;
        ab[3] = (byte)outputData.Length;
        outputData.CopyTo(ab, 4);
        return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
    }

    // ==================================================================
    // Types 99–100 — PDIn/Out (combined cyclic data)
    // ==================================================================
    // Type 99: GetPDInOut
    public static SmiRequest GetPDInOut(byte portNumber)
        => new(portNumber, ArgBlockId.PDInOut, SmiClient.VoidBlock());

    /// <summary>
    /// Two variable parts follow each other, so the length is checked three times. Take 2 input
    /// bytes and 1 output byte: the block needs 5 bytes, then 8 bytes to read the output length at
    /// ab[7], then 9 bytes. The input values are ab[5..7] and the output values ab[8..9].
    /// </summary>
    public static PdInOutResult ParseGetPDInOut(byte[] ab)
    {
        SmiClient.EnsureMinLength(ab, 5, nameof(GetPDInOut));
        var pnl = ab[4];
        SmiClient.EnsureMinLength(ab, 5 + pnl + 1, nameof(GetPDInOut));
        var onl = ab[5 + pnl];
        SmiClient.EnsureMinLength(ab, 5 + pnl + 1 + onl, nameof(GetPDInOut));
        return new PdInOutResult(
            IoUseHint: ab[2],
            IqBitValue: ab[3],
            PdInValues: ab[5..(5 + pnl)],
            PdOutValues: ab[(6 + pnl)..(6 + pnl + onl)]);
    }

    // ==================================================================
    // Types 116–117 — IQ bit (PDIn/PDOut IQ)
    // ==================================================================
    // Type 116: GetPDInIQ (also used by PDReadbackInIQ with different usage)
    public static SmiRequest GetPDInIQ(byte portNumber)
        => new(portNumber, ArgBlockId.PDInIQ, SmiClient.VoidBlock());

    public static byte ParseGetPDInIQ(byte[] ab)
    {
        SmiClient.EnsureMinLength(ab, 3, nameof(GetPDInIQ));
        return ab[2];
    }

    // Type 117: SetPDOutIQ
    public static SmiRequest SetPDOutIQ(byte portNumber, byte iqOutputBit)
    {
        // Three bytes: the PDOutIQ ID and the output bit; a VoidBlock is expected back.
        var ab = new byte[3];
        SmiClient.Wu16(ab, 0, (ushort)ArgBlockId.PDOutIQ);            // 0x1FFF
        ab[2] = iqOutputBit;
        return new SmiRequest(portNumber, ArgBlockId.VoidBlock, ab);
    }

    // Type 117 used for PDReadbackOutIQ — response carries the OutIQ bit
    public static SmiRequest PDReadbackOutIQ(byte portNumber)
        => new(portNumber, ArgBlockId.PDOutIQ, SmiClient.VoidBlock());


    /// <summary>
    /// Same layout as ParseGetPDInIQ: the one byte after the ID.
    /// </summary>
    public static byte ParsePDReadbackOutIQ(byte[] ab)
    {
        SmiClient.EnsureMinLength(ab, 3, nameof(PDReadbackOutIQ));
        return ab[2];
    }
}
