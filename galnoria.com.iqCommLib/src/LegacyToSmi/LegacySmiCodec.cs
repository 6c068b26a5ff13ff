using System.Globalization;
using System.IO;
using galnoria.com.IQCommLib;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.LegacyToSmi;

/// <summary>
/// Pure-logic translation micro-layer for <see cref="LegacySmiClient"/>.
/// All of this is deliberately free of legacy-driver I/O so it can be
/// unit-tested without hardware.
/// </summary>
internal static class LegacySmiCodec
{
    /// <summary>
    /// Reported as MasterVendorId for every gadget; only the device id varies, taken from the
    /// gadget id.
    /// </summary>
    public const ushort Iq2VendorId = 0x0240;   // 576
    /// <summary>
    /// Shared prefix for Unsupported, so every unsupported-service message starts with the client
    /// type name.
    /// </summary>
    private const string Msg = $"{nameof(LegacySmiClient)} does not support ";

    /// <summary>Maximum number of events drained per legacy read.</summary>
    public const int MaxEventsPerRead = 8;

    /// <summary>Gadget Ident directly supplies the master's IDs; the master type is reported as 0 (unspecific).</summary>
    public static MasterIdentResult MasterIdentification(IQGadgetID gadgetId) => new(
        VendorId: Iq2VendorId,
        MasterId: (uint)gadgetId,
        MasterType: 0,
        Features1: 0x04,
        Features2: 0x00,
        MaxNumberOfPorts: 0x01,
        PortTypes: new byte[] { 0x01 });

    /// <summary>
    /// Only the state is reverse-mapped; the remaining fields
    /// (VendorId, DeviceId, ValidationBackup, IqBehavior) are reported as 0.
    /// </summary>
    public static PortConfigResult PortConfiguration(IQMstStatus st, byte cycleTime) => new(
        PortMode: ReverseMapState(st.state),
        ValidationBackup: 0,
        IqBehavior: 0,
        PortCycleTime: cycleTime,
        VendorId: 0,
        DeviceId: 0);

    /// <summary>
    /// The mapping does not round-trip: IolAutostart and IolManual both become Auto, and
    /// ReverseMapState reports a running device as IolManual. Values outside the five modes throw
    /// ArgBlockValOutOfRange against PortConfigList.
    /// </summary>
    public static IQMstMode MapPortMode(PortMode mode) => mode switch
    {
        PortMode.Deactivated => IQMstMode.Inactive,
        PortMode.IolAutostart => IQMstMode.Auto,
        PortMode.IolManual => IQMstMode.Auto,   // driver activates when a device is connected
        PortMode.DiCq => IQMstMode.DI,
        PortMode.DoCq => IQMstMode.DO,
        _ => throw new SmiException(SmiErrorCode.ArgBlockValOutOfRange, ArgBlockId.PortConfigList)
    };

    /// <summary>
    /// CheckFault and any unlisted state read back as Deactivated. MapState reports these as NoDevice
    /// instead.
    /// </summary>
    private static PortMode ReverseMapState(IQMstState state) => state switch
    {
        IQMstState.Inactive    => PortMode.Deactivated,
        IQMstState.DI          => PortMode.DiCq,
        IQMstState.DO          => PortMode.DoCq,
        IQMstState.Operate     => PortMode.IolManual,
        IQMstState.Preoperate  => PortMode.IolManual,   // handshake in progress -> report IOLINK
        _                      => PortMode.Deactivated
    };

    /// <summary>
    /// Only the port state and the two PD validity flags come from the legacy status; the other
    /// fields are passed through as given. DiagEntries is always empty.
    /// </summary>
    public static PortStatusResult PortStatus(
        IQMstStatus st,
        byte masterCycleTime, byte inputLen, byte outputLen,
        ushort vendorId, uint deviceId,
        TransmissionRate rate, RevisionId revision)
    {
        var portStatusInfo = MapState(st.state);

        var portQuality = (PortQualityInfo)0;
        if (st.isPDInInvalid)
        {
            portQuality |= PortQualityInfo.PDInInvalid;
        }
        if (st.isPDOutInvalid)
        {
            portQuality |= PortQualityInfo.PDOutInvalid;
        }

        return new PortStatusResult(
            PortStatusInfo: portStatusInfo,
            PortQualityInfo: portQuality,
            RevisionId: revision,
            TransmissionRate: rate,
            MasterCycleTime: masterCycleTime,
            InputDataLength: inputLen,
            OutputDataLength: outputLen,
            VendorId: vendorId,
            DeviceId: deviceId,
            DiagEntries: []);
    }

    /// <summary>Bytes 0..1: Vendor number high/low byte.</summary>
    public static ushort VendorId(List<byte> vid) =>
        vid.Count < 2 ? (ushort)0 : (ushort)((vid[0] << 8) | vid[1]);

    /// <summary>Bytes 0..2: Device number high/middle/low byte.</summary>
    public static uint DeviceId(List<byte> did) =>
        did.Count < 3 ? 0u : ((uint)did[0] << 16) | ((uint)did[1] << 8) | did[2];

    /// <summary>1 byte raw 0/1/2 -> standard 1/2/3 (COM1/2/3). Errors fold into NotDetected.</summary>
    public static TransmissionRate Rate(List<byte> raw) =>
        raw.Count < 1 || raw[0] > 2 ? TransmissionRate.NotDetected : (TransmissionRate)(raw[0] + 1);

    /// <summary>1 byte raw -> RevisionId (10.4.3), truncated to standard. Errors fold into 0 (not available).</summary>
    public static RevisionId Revision(List<byte> raw) =>
        raw.Count >= 1 && raw[0] is 0x10 or 0x11
            ? (RevisionId)raw[0]
            : default;

    /// <summary>
    /// CheckFault and any unlisted state both report NoDevice, so a port fault is indistinguishable
    /// from an empty port here.
    /// </summary>
    public static PortStatusInfo MapState(IQMstState state) => state switch
    {
        IQMstState.Inactive => PortStatusInfo.Deactivated,
        IQMstState.DI => PortStatusInfo.DiCq,
        IQMstState.DO => PortStatusInfo.DoCq,
        IQMstState.Preoperate => PortStatusInfo.Reserved_3,             // handshake: SMI code 3, PREOPERATE
        IQMstState.Operate => PortStatusInfo.Operate,
        IQMstState.CheckFault => PortStatusInfo.NoDevice,
        _ => PortStatusInfo.NoDevice
    };

    /// <summary>An outputEnable of 0x00 sends zeroed data instead of outputData.</summary>
    public static byte[] PDOutPayload(byte outputEnable, byte[] outputData) =>
        outputEnable == 0x00 ? new byte[outputData.Length] : outputData;

    /// <summary>Builds the port qualifier byte from the legacy master status.</summary>
    public static byte BuildPqi(IQMstStatus st)
    {
        // Exactly one of 0x80 and 0x20 is always set, chosen by Operate. Example: Operate with a
        // pending event and invalid PDIn gives 0x20|0x40|0x01 = 0x61; Preoperate with no flags
        // gives 0x80. isPDOutInvalid does not affect this byte.
        byte pqi = 0;
        if (st.state != IQMstState.Operate)
        {
            pqi |= 0x80;   // Port not operational: PDIn/PDOut read as invalid
        }

        if (st.isEvent)
        {
            pqi |= 0x40;   // EventFlag
        }

        if (st.state == IQMstState.Operate)
        {
            pqi |= 0x20;   // PortQualifier: operational
        }

        if (st.isPDInInvalid)
        {
            pqi |= 0x01;   // PDIn invalid
        }

        return pqi;
    }

    /// <summary>
    /// true = ON, false = OFF. Legacy has no timed off:
    /// mode 0x00 is rejected at the boundary, never mapped.
    /// </summary>
    /// <param name="portPowerMode">0x01 = OFF, 0x02 = ON, anything else throws; 0x00 (timed OFF) is rejected as not supported by the legacy driver.</param>
    public static bool PortPowerEnable(byte portPowerMode) => portPowerMode switch
    {
        0x01 => false,   // OFF
        0x02 => true,    // ON
        0x00 => throw new NotSupportedException(
            $"{nameof(LegacySmiClient)} does not support timed PortPower off " +
            "(mode 0x00); legacy supports only permanent on/off."),
        _ => throw new SmiException(SmiErrorCode.ArgBlockValOutOfRange,
                               ArgBlockId.PortPowerOffOn)
    };

    /// <summary>Whether the port power is switched by command; not on IQLink.</summary>
    public static bool PowersByCommand(IQGadgetID gadget) => gadget != IQGadgetID.IQLink;

    /// <summary>Exception for a service that has no legacy equivalent.</summary>
    public static NotSupportedException Unsupported(string service) =>
        new($"{Msg}{service}: no legacy equivalent.");

    /// <summary>
    /// Legacy event reply of 3 bytes: [0] = qualifier, [1..2] = event code (big-endian).
    /// </summary>
    public static EventEntry Event(List<byte> reply)
    {
        // Fewer than 3 bytes throws InvalidDataException, which Events catches. Extra bytes beyond
        // 3 are ignored. Example: [0x01, 0x18, 0x00] gives qualifier 0x01 and code 0x1800.
        if (reply.Count < 3)
        {
            throw new InvalidDataException(
                $"GetEvent answered with {reply.Count} bytes, not 3.");
        }
        return new(reply[0], (ushort)((reply[1] << 8) | reply[2]));
    }

    /// <summary>
    /// Drains the event replies already read. A read error is returned (not thrown):
    /// events extracted before the channel failed must still reach the caller.
    /// A short reply is likewise surfaced as an error so the drained events survive too.
    /// </summary>
    public static (List<MasterEvent> events, Exception? error) Events(
        byte port, LegacyEventsReadEventArgs read)
    {
        // Built before the loop so that events decoded before a bad reply are still returned.
        List<MasterEvent> events = [];
        try
        {
            foreach (List<byte> reply in read.Replies)
            {
                events.Add(new MasterEvent(port, Event(reply)));
            }
        }
        catch (InvalidDataException ex)
        {
            // The deframing error replaces read.Error in the result. Any other exception type
            // propagates and the drained events are lost.
            return (events, ex);   // deframing fail: drained events survive
        }
        // A null read.Error means every reply was drained.
        return (events, read.Error);
    }

    /// <summary>
    /// IQCommException is matched by code first. Every other exception is matched by its exact,
    /// case-sensitive message text, so changing the legacy texts silently sends them to the final
    /// fallback.
    /// </summary>
    public static SmiException TranslateLegacyException(Exception ex)
    {
        // Every translation keeps .InnerException = ex on purpose: it carries the
        // raw cause to log.
        if (ex is IQCommException c)
        {
            // Codes not listed also become ComErr.
            return new SmiException(c.ErrCode switch
            {
                0x1201 or 0x1202 or 0x1203 => SmiErrorCode.ComErr,
                0x1501 => SmiErrorCode.ServiceNotSupported,
                0x1652 or 0x1653 or 0x1654 => SmiErrorCode.ServiceTempUnavailable,
                _ => SmiErrorCode.ComErr
            }, ArgBlockId.JobError, ex);
        }

        // Guards against a null Message so the StartsWith checks below cannot throw.
        var msg = ex.Message ?? string.Empty;
        const string prefix = "IO-Link ISDU error 0x";
        // Exactly four hex digits must follow the prefix. Example: "IO-Link ISDU error 0x1704"
        // parses to 0x1704 = 5892, which maps to AppDev.
        if (msg.StartsWith(prefix, StringComparison.Ordinal) &&
            msg.Length >= prefix.Length + 4 &&
            ushort.TryParse(msg.AsSpan(prefix.Length, 4), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var acCode))
        {
            var smi = MapLegacyIsduErrorCode(acCode);
            // Every parsed ISDU error uses OnRequestData, whether the failing call was a read
            // or a write.
            return new SmiException(smi, ArgBlockId.OnRequestData, ex);
        }
        if (msg == "ISDU timeout")
        {
            // An ISDU timeout is reported as the SMI ISDU service timeout.
            return new SmiException(SmiErrorCode.IServiceTimeout,
                ArgBlockId.OnRequestData, ex); 
        }

        if (msg.StartsWith("Timeout. Cannot change mode", StringComparison.Ordinal))
        {
            return new SmiException(SmiErrorCode.ServiceTempUnavailable,
                ArgBlockId.PortConfigList, ex);
        }

        return new SmiException(SmiErrorCode.ComErr,
            ArgBlockId.JobError, ex);
    }

    /// <summary>
    /// The keys are the parsed hex values in decimal: 5892 = 0x1704 through 5904 = 0x1710, each
    /// mapped to the ISDU error type that IQCommErrorCodes describes for it.
    /// </summary>
    private static SmiErrorCode MapLegacyIsduErrorCode(ushort code) => code switch
    {
        5892 => SmiErrorCode.AppDev,
        5893 => SmiErrorCode.IdxNotAvail,
        5894 => SmiErrorCode.ServNotAvailDevCtrl,
        5895 => SmiErrorCode.IdxNotAccessible,
        5896 => SmiErrorCode.SubIdxNotAvail,
        5897 => SmiErrorCode.ParValOutOfRng,
        5898 => SmiErrorCode.ValLenUndRun,
        5899 => SmiErrorCode.ValLenOvRun,
        5900 => SmiErrorCode.ParValLtLim,
        5901 => SmiErrorCode.ParValGtLim,
        5902 => SmiErrorCode.FuncNotAvail,
        5903 => SmiErrorCode.FuncUnavailTemp,
        5904 => SmiErrorCode.ParSetInconsist,
        _    => SmiErrorCode.ServiceNotSupported                  // anything unseen
    };
}
