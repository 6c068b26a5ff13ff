// Stand-in for the IO-Link master hardware (not the product's code): the master's side of the
// legacy protocol of 005 (LegacyFrame, ProtocolCommunicator, IQCommand, IQPar), a one-port master.
using System.Buffers.Binary;
using galnoria.com.iqCommLib;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.IQCommLib;

namespace MasterStandIn;

/// <summary>A request the legacy master refuses, with its 16-bit error code (IQCommErrorCodes).</summary>
sealed class LegacyError(ushort code) : Exception($"legacy error 0x{code:X4}")
{
    public ushort Code { get; } = code;
}

/// <summary>
/// Frames: [length][channel | 6-bit checksum][command][data]; the reply confirms the command with
/// bit 7 set, an error reply carries channel 0 and a 16-bit code.
/// </summary>
sealed class LegacyProtocol(Master master, ByteStream stream)
{
    private const ushort ChecksumError = 0x1203, DeviceLocked = 0x1207, ParameterUnknown = 0x1501,
        ParameterAccessDenied = 0x1502, StateConflict = 0x1601, WrongDataLength = 0x1602, NoSuchCommand = 0x1603,
        IsduInternalError = 0x1704;
    /// <summary>The software tool id that unlocks the gadget.</summary>
    private const byte UnlockToolId = 0x04;
    private const uint SerialNumber = 1001;

    /// <summary>The ISDU error codes of the legacy master (IQCommErrorCodes 0x1704-0x1710) for the IO-Link ones.</summary>
    private static readonly Dictionary<SmiErrorCode, ushort> IsduCodes = new()
    {
        [SmiErrorCode.AppDev] = 0x1704, [SmiErrorCode.IdxNotAvail] = 0x1705, [SmiErrorCode.ServNotAvailDevCtrl] = 0x1706,
        [SmiErrorCode.IdxNotAccessible] = 0x1707, [SmiErrorCode.SubIdxNotAvail] = 0x1708, [SmiErrorCode.ParValOutOfRng] = 0x1709,
        [SmiErrorCode.ValLenUndRun] = 0x170A, [SmiErrorCode.ValLenOvRun] = 0x170B, [SmiErrorCode.ParValLtLim] = 0x170C,
        [SmiErrorCode.ParValGtLim] = 0x170D, [SmiErrorCode.FuncNotAvail] = 0x170E, [SmiErrorCode.FuncUnavailTemp] = 0x170F,
        [SmiErrorCode.ParSetInconsist] = 0x1710,
    };

    private readonly Port _port = master.Port(1);
    private byte _toolId;
    private IQMstMode _mode = IQMstMode.Auto;
    /// <summary>The answer of the last on-request (ISDU) read or write, until it is fetched.</summary>
    private byte[]? _onRequestAnswer;
    private bool _newPdOut;

    public void Run()
    {
        while (true)
        {
            byte[] frame;
            try
            {
                var length = stream.ReadFrameStart(1);
                frame = [.. length, .. stream.ReadExact(length[0])];
            }
            catch (TimeoutException ex)
            {
                Program.Log($"dropped a frame: {ex.Message}");
                stream.Drain();
                continue;
            }
            if (frame.Length < 3 || (frame[1] & 0x3F) != IQComport.get6bitChecksum(frame))
            {
                Program.Log("dropped a frame: checksum error");
                stream.Drain();
                stream.Write(LegacyFrame.Build(IQCommChannel.Error, [0x80, .. U16(ChecksumError)]));
                continue;
            }

            var channel = (IQCommChannel)(frame[1] & 0xC0);
            var command = (IQCommand)frame[2];
            // The status that the clients poll is not logged.
            if (command != IQCommand.GetMstStatus) Program.Log($"legacy {command}: {Convert.ToHexString(frame, 3, frame.Length - 3)}");
            master.Update(DateTime.UtcNow);
            byte[] reply;
            try
            {
                reply = LegacyFrame.Build(channel, [(byte)(0x80 | frame[2]), .. Serve(command, frame[3..])]);
            }
            catch (Exception ex) when (ex is LegacyError or Refusal or ArgumentOutOfRangeException or IndexOutOfRangeException)
            {
                var code = ex switch
                {
                    LegacyError error => error.Code,
                    Refusal { Code: SmiErrorCode.ArgBlockLengthInvalid } => WrongDataLength,
                    Refusal => StateConflict,
                    _ => WrongDataLength,
                };
                Program.Log($"legacy {command}: error 0x{code:X4}");
                reply = LegacyFrame.Build(IQCommChannel.Error, [(byte)(0x80 | frame[2]), .. U16(code)]);
            }
            stream.Write(reply);
        }
    }

    private byte[] Serve(IQCommand command, byte[] data)
    {
        // The gadget answers its parameters, and nothing else until the tool has unlocked it.
        if (_toolId != UnlockToolId && command is not (IQCommand.ReadIQPar or IQCommand.WriteIQPar))
            throw new LegacyError(DeviceLocked);
        var now = DateTime.UtcNow;
        switch (command)
        {
            case IQCommand.ReadIQPar:
                return ReadParameter((IQPar)data[0], now);
            case IQCommand.WriteIQPar:
                WriteParameter((IQPar)data[0], data[1..], now);
                return [];
            case IQCommand.IQCOMM_IOL_POWER:
                master.SetPower(_port, (byte)(data[0] != 0 ? 2 : 1), 0, now);
                return [];
            case IQCommand.SetOperMode:
                SetMode((IQMstMode)data[0], now);
                return [];
            case IQCommand.GetMstStatus:
                return Status(now);
            case IQCommand.SetPDOut:
                master.SetPdOut(_port, 1, data);
                _newPdOut = true;
                return [];
            case IQCommand.ODReadReq:
                var reader = Operating(now);
                _onRequestAnswer = OnRequest(() => [0, .. reader.Read((ushort)(data[0] | data[1] << 8), data[2])]);
                return [];
            case IQCommand.ODWriteReq:
                var writer = Operating(now);
                _onRequestAnswer = OnRequest(() =>
                {
                    writer.Write((ushort)(data[0] | data[1] << 8), data[2], data[3..]);
                    return [0];
                });
                return [];
            case IQCommand.ODReadRsp or IQCommand.ODWriteRsp:
                var answer = _onRequestAnswer ?? throw new LegacyError(StateConflict);
                _onRequestAnswer = null;
                return answer;
            case IQCommand.GetEvent:
                // The oldest event: qualifier and code.
                return [.. master.TakeEvents(_ => true, 1).SelectMany(e => new[] { e.Event.EventQualifier,
                    (byte)(e.Event.EventCode >> 8), (byte)e.Event.EventCode })];
            default:
                throw new LegacyError(NoSuchCommand);
        }
    }

    private byte[] ReadParameter(IQPar parameter, DateTime now)
    {
        var status = master.Status(_port, now);
        return parameter switch
        {
            IQPar.IQParApplVersion => Master.Version,
            IQPar.IQParProductInfo => ProductInfo(),
            IQPar.IQParGadgetID => [(byte)IQGadgetID.IQLink],
            IQPar.IQParSWToolID => [_toolId],
            IQPar.IQParIOLPower => [(byte)(_port.Powered ? 1 : 0)],
            // Cycle times in units of 100 µs.
            IQPar.IQParMasterCycleTime => U16((ushort)(CycleTime.ToMs(status.MasterCycleTime) * 10)),
            IQPar.IQParMinCycleTime => U16((ushort)((_port.Device?.MinCycleTimeMs ?? 0) * 10)),
            // Lengths in bytes (flag 1).
            IQPar.IQParPDInLength => [1, status.InputDataLength],
            IQPar.IQParPDOutLength => [1, status.OutputDataLength],
            // What the connected device reported; nothing without one.
            _ when status.VendorId == 0 && parameter is IQPar.IQParRealRevisionID or IQPar.IQParRealDeviceVendorID
                or IQPar.IQParRealDeviceID or IQPar.IQParRealConnectionBaudrate => throw new LegacyError(StateConflict),
            IQPar.IQParRealRevisionID => [(byte)status.RevisionId],
            IQPar.IQParRealDeviceVendorID => U16(status.VendorId),
            IQPar.IQParRealDeviceID => [(byte)(status.DeviceId >> 16), (byte)(status.DeviceId >> 8), (byte)status.DeviceId],
            // 0, 1, 2 for COM1, COM2, COM3.
            IQPar.IQParRealConnectionBaudrate => [(byte)(status.TransmissionRate - 1)],
            _ => throw new LegacyError(ParameterUnknown),
        };
    }

    private void WriteParameter(IQPar parameter, byte[] value, DateTime now)
    {
        switch (parameter)
        {
            case IQPar.IQParSWToolID:
                _toolId = value[0];
                break;
            case IQPar.IQParIOLPower:
                master.SetPower(_port, (byte)(value[0] != 0 ? 2 : 1), 0, now);
                break;
            case IQPar.IQParMasterCycleTime:
                // One byte is an encoded cycle time (as the SMI client sends it), two are 100 µs units.
                var cycleTime = value.Length == 1 ? value[0] : CycleTime.FromMs((value[0] << 8 | value[1]) / 10.0);
                _port.Config = _port.Config with { PortCycleTime = cycleTime };
                break;
            default:
                ReadParameter(parameter, now);
                throw new LegacyError(ParameterAccessDenied);
        }
    }

    /// <summary>The master modes are the port's modes; Auto, Preoperate and Operate all start the device.</summary>
    private void SetMode(IQMstMode mode, DateTime now)
    {
        var portMode = mode switch
        {
            IQMstMode.Inactive => PortMode.Deactivated,
            IQMstMode.DO => PortMode.DoCq,
            IQMstMode.DI => PortMode.DiCq,
            IQMstMode.Auto or IQMstMode.Preoperate or IQMstMode.Operate => PortMode.IolAutostart,
            _ => throw new LegacyError(StateConflict),
        };
        _mode = mode;
        if (_port.Config.PortMode != portMode)
            master.SetConfig(_port, _port.Config with { PortMode = portMode }, now);
    }

    /// <summary>
    /// Status byte (bits 0-2 state, 3 PD out invalid, 4 PD in invalid, 5 event, 6 OD active,
    /// 7 new PD out set), then process data in.
    /// </summary>
    private byte[] Status(DateTime now)
    {
        var state = master.State(_port, now) switch
        {
            PortStatusInfo.Deactivated => IQMstState.Inactive,
            PortStatusInfo.DiCq => IQMstState.DI,
            PortStatusInfo.DoCq => IQMstState.DO,
            PortStatusInfo.Reserved_3 => IQMstState.Preoperate,
            PortStatusInfo.Operate => _mode == IQMstMode.Preoperate ? IQMstState.Preoperate : IQMstState.Operate,
            _ => IQMstState.CheckFault,
        };
        var operate = state == IQMstState.Operate;
        var flags = (operate && _port.OutputEnable != 0 ? 0 : 0x08) | (operate ? 0 : 0x10)
            | (master.EventsPending ? 0x20 : 0) | (_newPdOut ? 0x80 : 0);
        _newPdOut = false;
        return [(byte)((byte)state | flags), .. operate ? master.PdIn(_port, now).Data : []];
    }

    private Device Operating(DateTime now)
    {
        try
        {
            return master.Operating(_port, now);
        }
        catch (Refusal)
        {
            throw new LegacyError(StateConflict);
        }
    }

    /// <summary>Status 0 and the data, or the ISDU error code.</summary>
    private static byte[] OnRequest(Func<byte[]> access)
    {
        try
        {
            return access();
        }
        catch (Refusal refusal)
        {
            return U16(IsduCodes.GetValueOrDefault(refusal.Code, IsduInternalError));
        }
    }

    /// <summary>
    /// Product info: hardware revision (0-1), serial number (6-9, big-endian), software variant
    /// (12-13) and the supported modes (18-19, little-endian: RS232, USB, master).
    /// </summary>
    private static byte[] ProductInfo()
    {
        var info = new byte[20];
        info[0] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(info.AsSpan(6), SerialNumber);
        info[18] = 0x01 | 0x02 | 0x10;
        return info;
    }

    private static byte[] U16(ushort value) => [(byte)(value >> 8), (byte)value];
}
