/*
 * Implements the iqInterface/iqLink command set over an ITransmitComm transport. Apart from the
 * raw calls and the firmware-version reads, each request goes through SendRecvCommand, which puts
 * the command byte before the data via PackCommand and sends it on the IOLink channel. Master OD
 * reads and writes run as start request, poll Get_MstStatus until isODActive clears, then fetch
 * the response, and status polls drain pending events and raise EventsRead. Device-side calls read
 * device status, take OD requests and manage an ISDU table. The static Connect overloads open a
 * transport and, for a serial port, switch the master to Auto.
 */
using System.Diagnostics;
using galnoria.com.iqCommLib;
using Microsoft.Extensions.Logging;

namespace galnoria.com.IQCommLib;

/// <summary>
/// Protocol communicator for the iqInterface/iqLink family over any
/// <see cref="ITransmitComm"/> transport (serial port or TCP).
/// </summary>
public class ProtocolCommunicator : iqCommLib.IProtocolCommunicator, IDisposable
{
    /// <summary>
    /// The transport for every exchange; Dispose(true) disconnects it, which affects any other
    /// holder of the same transport object.
    /// </summary>
    private ITransmitComm _transmitComm;

    /// <summary>Message thrown when an OD response is not received in time.</summary>
    internal const string IsduTimeoutMessage = "ISDU timeout";

    /// <summary>Message thrown when the requested master mode is not reached in time.</summary>
    internal const string ModeTimeoutMessage = "Timeout. Cannot change mode";

    /// <summary>Response timeout used by ReadOD/WriteOD, in seconds.</summary>
    internal const int ODResponseTimeoutSeconds = 5;

    /// <summary>Maximum number of events drained per getMstStatus poll.</summary>
    public const int MaxEventsPerStatusRead = 8;

    /// <summary>
    /// Set by the first Dispose call, so later calls do not disconnect the transport again.
    /// </summary>
    private bool disposed;

    public ProtocolCommunicator(ITransmitComm transmitComm)
    {
        _transmitComm = transmitComm;
    }

    /// <summary>Send command with data bytes over IO-Link channel</summary>
    public List<byte> SendRecvCommand(IQCommChannel channel, IQCommand command, List<byte> transmitData)
    {
        // Casts the enum to its byte value and forwards to the byte overload.
        return SendRecvCommand(channel, (byte)command, transmitData);
    }

    /// <summary>Send command with data bytes over IO-Link channel</summary>
    public List<byte> SendRecvCommand(IQCommChannel channel, byte command, List<byte> transmitData)
    {
        // Returns whatever the transport gives back after its frame checks; for IQEthernet that is
        // the data after the three header bytes.
        return _transmitComm.SendRecv(channel, PackCommand(command, transmitData));
    }

    /// <summary>
    /// Builds the transmitted payload: the command byte followed by the data.
    /// Throws if the data would overflow the one-byte frame length.
    /// </summary>
    internal static List<byte> PackCommand(byte command, List<byte> transmitData)
    {
        var data = new List<byte>();
        // The limit is checked before anything is built or sent, so an oversized payload never
        // reaches the transport.
        if (transmitData.Count > 254)
        {
            throw new IQCommException("send bytes number is too large");
        }

        data.Add(command);
        data.AddRange(transmitData);
        return data;
    }

    /// <summary>
    /// Decodes an IQPar Master_CycleTime reply (16-bit big-endian, in units
    /// of the 100 µs base). Multiply the result by 100 for microseconds.
    /// </summary>
    internal static uint DecodeMasterCycleTime(List<byte> response)
    {
        // BitConverter uses the machine's byte order, so the two big-endian bytes are reversed
        // first; on a little-endian machine [0x00, 0x0A] gives 10, that is 1000 µs. Only bytes 0-1
        // are used, and fewer than two bytes make GetRange throw.
        var dataReadOnly = response.GetRange(0, 2);
        dataReadOnly.Reverse();
        return BitConverter.ToUInt16(dataReadOnly.ToArray());
    }

    /// <summary>
    /// Decodes an IQPar PD_OUT_LengthMode reply, a two-byte group:
    /// flag (non-zero = length in bytes) then the length.
    /// </summary>
    internal static uint DecodePdOutLength(List<byte> response, out bool inBytes)
    {
        // Byte 0 is the unit flag and byte 1 the length; a reply shorter than two bytes makes
        // GetRange throw.
        var dataReadOnly = response.GetRange(0, 2);
        inBytes = dataReadOnly[0] != 0;
        return dataReadOnly[1];
    }

    /// <summary>
    /// Decodes an IQPar OD_LengthMode_Operate reply; the value is carried in byte 0.
    /// </summary>
    internal static uint DecodeODLengthOperate(List<byte> response)
    {
        // Only byte 0 is read; any further bytes are ignored.
        return response[0];
    }

    /// <summary>
    /// Decodes a Get_MstStatus reply (status byte 0, process data in) and
    /// overwrites the caller's process-data list with the tail of it.
    /// </summary>
    internal static IQMstStatus ParseMstStatus(List<byte> recvData, List<byte> pdIn)
    {
        IQMstStatus mstStatus = new IQMstStatus();

        // getOperationalState PDIn
        byte header40 = recvData[0];
        // The status byte is removed from recvData itself, so the caller's reply list changes, and
        // pdIn is emptied and refilled with the remaining bytes.
        recvData.RemoveAt(0);
        pdIn.Clear();
        pdIn.AddRange(recvData);

        // The low three bits give the state and each higher bit one flag; 0x23 (0b00100011)
        // decodes to state value 3 with only isEvent set.
        mstStatus.state = (IQMstState)(header40 & 0b00000111);
        mstStatus.isPDOutInvalid = (header40 & 0b00001000) == 0b00001000;
        mstStatus.isPDInInvalid = (header40 & 0b00010000) == 0b00010000;
        mstStatus.isEvent = (header40 & 0b00100000) == 0b00100000;
        mstStatus.isODActive = (header40 & 0b01000000) == 0b01000000;
        mstStatus.isNewPDOutSet = (header40 & 0b10000000) == 0b10000000;

        return mstStatus;
    }

    /// <summary>
    /// Whether a reported MstStatus state confirms the requested master mode.
    /// Unreachable and error-stop states never confirm.
    /// </summary>
    internal static bool IsModeReached(IQMstMode mode, IQMstState state)
    {
        // Auto mode has no state of its own and is confirmed by Operate; states without a case
        // here, and mismatched modes, fall through to false.
        switch (state)
        {
            case IQMstState.DI:
                if (mode == IQMstMode.DI)
                {
                    return true;
                }

                break;
            case IQMstState.DO:
                if (mode == IQMstMode.DO)
                {
                    return true;
                }

                break;
            case IQMstState.Inactive:
                if (mode == IQMstMode.Inactive)
                {
                    return true;
                }

                break;
            case IQMstState.Operate:
                if (mode == IQMstMode.Operate || mode == IQMstMode.Auto)
                {
                    return true;
                }

                break;
            case IQMstState.Preoperate:
                if (mode == IQMstMode.Preoperate)
                {
                    return true;
                }

                break;
        }

        return false;
    }

    /// <summary>
    /// Throws when an ISDU response starts with a non-zero error code.
    /// The thrown message embeds the 4-digit uppercase-hex code.
    /// </summary>
    internal static void ValidateIfErrRsp(List<byte> recvData)
    {
        string additionalMessage = "";
        // Only a non-zero first byte counts as an error, so an empty reply or one starting with 0
        // passes. The code is bytes 0-1 high byte first: [0x80, 0x11] gives "IO-Link ISDU error
        // 0x8011 (...)". It is thrown as a plain Exception, not IQCommException.
        if (recvData.Count > 0 && recvData[0] != 0)
        {
            ushort ErrCode = (ushort)(((recvData[0] << 8) & 0xFF00) + recvData[1]);
            if (IQCommErrorCodes.description.ContainsKey(ErrCode))
            {
                additionalMessage += IQCommErrorCodes.description[ErrCode];
            }

            additionalMessage = "IO-Link ISDU error 0x" + $"{ErrCode:X04}" + " (" + additionalMessage + ")";

            throw new Exception(additionalMessage);
        }
    }

    public void Reconnect()
    {
        // Disconnects and reconnects the same transport with a 1 s pause, passing false as the
        // Connect flag, as the static Connect does.
        _transmitComm.Disconnect();

        // Sleep to allow a port cooldown.
        Thread.Sleep(1000);

        _transmitComm.Connect(false);
    }

    public void SendRawData(List<byte> transmitData)
    {
        _transmitComm.SendRawData(transmitData);
    }

    public List<byte> SendRecvRawData(List<byte> transmitData)
    {
        return _transmitComm.SendRecvRawData(transmitData);
    }

    public uint ReadMinCycleTime()
    {
        var dataReadOnly = readIQCommPar(IQPar.IQParMinCycleTime).GetRange(0, 2);
        dataReadOnly.Reverse();
        // Same big-endian decode as DecodeMasterCycleTime, but scaled by 100 here so the result is
        // in microseconds: [0x00, 0x0A] returns 1000.
        return (uint)BitConverter.ToUInt16(dataReadOnly.ToArray()) * 100;
    }

    /// <summary>
    /// Static variant for a bare transport that sends the same two bytes as the instance overload
    /// straight to SendRecv, so PackCommand's size check is not involved.
    /// </summary>
    public static List<byte> ReadFirmwareVersion(ITransmitComm transmitCom)
    {
        List<byte> transmitData = new List<byte>();
        transmitData.Add(0x12);
        transmitData.Add(0x03);
        return transmitCom.SendRecv(IQCommChannel.IOLink, transmitData);
    }
    
    public List<byte> ReadFirmwareVersion()
    {
        List<byte> transmitData = new List<byte>();
        transmitData.Add(0x12);
        transmitData.Add(0x03);
        return _transmitComm.SendRecv(IQCommChannel.IOLink, transmitData);
    }

    public IQGadgetID ReadID()
    {
        IQGadgetID adapters = IQGadgetID.ReservedID;
        try
        {
            adapters = (IQGadgetID)readIQCommPar(IQPar.IQParGadgetID)[0];
        }
        catch (IQCommException ex)
        {
            // The gadget ID is byte 0 of the parameter reply. An IQCommException with code 0x1501
            // maps to IQGadgetID.IQInterface, any other IQCommException is rethrown, and other
            // exception types pass through untouched.
            if (ex.ErrCode == 0x1501)
            {
                adapters = IQGadgetID.IQInterface;
            }
            else
            {
                throw;
            }
        }

        return adapters;
    }
    
    /// <summary>
    /// Returns the IO-Link master cycle time (IQPar Master_CycleTime),
    /// in units of 100 µs.
    /// </summary>
    public uint GetMasterCycleTime()
    {
        // Returns the raw unit count, unlike ReadMinCycleTime, which already multiplies by 100.
        return DecodeMasterCycleTime(readIQCommPar(IQPar.IQParMasterCycleTime));
    }

    /// <summary>
    /// Returns the master data output length (IQPar PD_OUT_LengthMode).
    /// </summary>
    public uint GetPdOutLength(out bool inBytes)
    {
        return DecodePdOutLength(readIQCommPar(IQPar.IQParPDOutLength), out inBytes);
    }

    /// <summary>
    /// Returns the OD length mode of operate (IQPar OD_LengthMode_Operate).
    /// </summary>
    public uint GetODLengthOperate()
    {
        return DecodeODLengthOperate(readIQCommPar(IQPar.IQParODLengthOperate));
    }

    public void writeIQCommPar(IQPar number, List<byte> data)
    {
        List<byte> upBytes = new List<byte>();
        // The payload is the parameter number followed by the data; the reply is discarded, so
        // failures surface only as exceptions from the exchange.
        upBytes.Add((byte)number);
        upBytes.AddRange(data);
        this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.WriteIQPar, upBytes);
    }

    public List<byte> readIQCommPar(IQPar number)
    {
        var bytes = new List<byte>();
        // The request carries only the parameter number; the returned list is the reply data after
        // the transport has removed the header.
        bytes.Add((byte)number);

        return this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ReadIQPar, bytes);
    }

    public void writeDirectMode(List<byte> data)
    {
        this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.WriteDM, data);
    }

    public List<byte> readDirectMode()
    {
        return this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ReadDM, new List<byte>());
    }

    public IsduCachedInfo ReadIsduCachedInfo()
    {
        // Wraps the raw parameter reply; decoding is left to IsduCachedInfo.
        return new IsduCachedInfo(readIQCommPar(IQPar.IQParSetIsduCashedMode));
    }

    /// <summary>
    /// Reads the diagnose data buffer of the master.
    /// </summary>
    public List<byte> ReadDiagnoseInformation()
    {
        return readIQCommPar(IQPar.IQParDiagnoseData);
    }

    /// <summary>
    /// Unlock device to make possible parameter change
    /// </summary>
    public void UnlockDevice()
    {
        // ReadID runs first and may throw; only an iqLink gets the tool-ID write, and other
        // gadgets are left as they are.
        if (ReadID() == IQGadgetID.IQLink)
        {
            writeIQCommPar(IQPar.IQParSWToolID, new List<Byte> { 0x04 });
        }
    }

    public IQMstStatus getMstStatus(List<byte> pdIn)
    {
        // A null list is rejected before any exchange.
        if (pdIn == null)
        {
            throw new IQCommException("process data input list is null");
        }

        // The first status read is outside the try below, so its exceptions reach the caller and
        // no EventsRead is raised.
        IQMstStatus mstStatus = ReadMstStatus(pdIn);

        // Drain up to MaxEventsPerStatusRead events while the event flag is set.
        // The batch is always reported (even empty), reads already performed are
        // never thrown away on failure, and the flag is re-polled through Get_MstStatus.
        if (!mstStatus.isEvent)
        {
            return mstStatus;
        }

        var replies = new List<List<byte>>();
        Exception? readError = null;
        try
        {
            // Stops when a fresh status shows the flag cleared or after 8 replies; if the flag is
            // still set after 8, the returned status has isEvent true and a later call drains
            // further.
            while (mstStatus.isEvent && replies.Count < MaxEventsPerStatusRead)
            {
                replies.Add(SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetEvent, new List<byte>()));
                mstStatus = ReadMstStatus(pdIn);
            }
        }
        catch (Exception ex)
        {
            // The exception is kept for the event and not rethrown; the method returns the last
            // status read successfully, and pdIn holds that read's process data.
            readError = ex;
        }

        // Handlers run synchronously on this thread before the status is returned; with no
        // subscriber nothing is raised.
        EventsRead?.Invoke(this, new LegacyEventsReadEventArgs(replies, readError));

        return mstStatus;
    }

    /// <summary>
    /// Raised by getMstStatus once the event-draining loop finishes normally or
    /// exits early with an exception.
    /// </summary>
    public event EventHandler<LegacyEventsReadEventArgs>? EventsRead;

    private IQMstStatus ReadMstStatus(List<byte> pdIn)
    {
        // Each status read replaces pdIn's contents, so callers passing a throwaway list discard
        // the process data.
        return ParseMstStatus(
            this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetMstStatus, new List<byte>()), pdIn);
    }

    public void setPDOut(List<byte> pdOut)
    {
        this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetPDOut, pdOut);
    }

    public void setOperMode(IQMstMode mode, int timeoutSeconds)
    {
        List<byte> transmitData = new List<byte>();
        // The payload is the single mode byte.
        transmitData.Insert(0, (byte)mode);
        this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetOperMode, transmitData);

        Stopwatch sw = new Stopwatch();
        sw.Start();
        // Polls with no delay between status reads, and each poll may drain events and raise
        // EventsRead; the timeout counts from after the SetOperMode reply.
        while (sw.Elapsed.TotalSeconds < timeoutSeconds)
        {
            var stubPDIn = new List<byte>();
            IQMstStatus mstStatus = getMstStatus(stubPDIn);
            if (IsModeReached(mode, mstStatus.state))
            {
                return;
            }
        }

        sw.Stop();
        throw new Exception(ModeTimeoutMessage);
    }

    // Convenience overload with the 5 s default timeout.
    public void setOperMode(IQMstMode mode)
    {
        // The default reuses ODResponseTimeoutSeconds, so changing that constant changes both the
        // mode timeout and the OD response timeout.
        setOperMode(mode, ODResponseTimeoutSeconds);
    }

    public void startODWrite(ushort index, byte subIndex, List<byte> data)
    {
        List<byte> transmitData = new List<byte>();
        // The index goes low byte first, opposite to the high-byte-first codes in replies: index
        // 0x1234, subindex 2 and data [0xAA] give [0x34, 0x12, 0x02, 0xAA].
        transmitData.Add((byte)(index & 0xFF));
        transmitData.Add((byte)((index >> 8) & 0xFF));
        transmitData.Add(subIndex);
        transmitData.AddRange(data);
        this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODWriteReq, transmitData);
    }

    public List<byte> startODWriteCashed(ushort index, byte subIndex, List<byte> data)
    {
        List<byte> transmitData = new List<byte>();
        transmitData.Add((byte)(index & 0xFF));
        transmitData.Add((byte)((index >> 8) & 0xFF));
        transmitData.Add(subIndex);
        transmitData.AddRange(data);
        // Unlike startODWrite, the reply is returned to the caller, and WriteODCashed does no
        // response polling afterwards.
        return this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODWriteCashedReq, transmitData);
    }

    public void getODWriteResponse()
    {
        List<byte> transmitData = new List<byte>();
        var recvData = this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODWriteRsp, transmitData);
        // A write response carries no object data; only the error check is applied.
        ValidateIfErrRsp(recvData);
    }

    public void startODRead(ushort index, byte subIndex)
    {
        List<byte> transmitData = new List<byte>();
        // Same low-byte-first index layout as startODWrite, without data.
        transmitData.Insert(0, (byte)(index & 0xFF));
        transmitData.Insert(1,(byte)((index >> 8) & 0xFF));
        transmitData.Insert(2,subIndex);
        this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODReadReq, transmitData);
    }

    public List<byte> getODReadResponse()
    {
        List<byte> transmitData = new List<byte>();
        var recvData = this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODReadRsp, transmitData);
        ValidateIfErrRsp(recvData);
        // After the check byte 0 is zero, and removing it leaves only the object data.
        recvData.RemoveAt(0);
        return recvData;
    }

    public IOLEvent readEvent()
    {
        var recvData = this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetEvent, new List<byte>());
        IOLEvent Event = new IOLEvent();
        Event.parse(recvData);
        return Event;
    }

    // Atomic OD operations
    public List<byte> ReadOD(ushort index, byte subIndex)
    {
        // The order is fixed: the request starts the transfer, WaitODRsp polls until the master
        // clears isODActive, and only then is the response fetched.
        startODRead(index, subIndex);
        WaitODRsp();
        return getODReadResponse();
    }

    public void WriteOD(ushort index, byte subIndex, List<byte> data)
    {
        startODWrite(index, subIndex, data);
        WaitODRsp();
        getODWriteResponse();
    }

    // Cached ISDU write, returns the raw reply.
    public List<byte> WriteODCashed(ushort index, byte subIndex, List<byte> data)
    {
        return startODWriteCashed(index, subIndex, data);
    }

    // Wait until response is read
    public void WaitODRsp()
    {
        // Process data from these polls goes into a local list and is dropped.
        var stubPDInForODRead = new List<byte>();
        Stopwatch sw = new Stopwatch();
        sw.Start();
        // Polls with no delay; events seen meanwhile are drained by getMstStatus and reported
        // through EventsRead. After 5 s a plain Exception with IsduTimeoutMessage is thrown.
        while (sw.Elapsed.TotalSeconds < ODResponseTimeoutSeconds)
        {
            IQMstStatus mstStatus = getMstStatus(stubPDInForODRead);
            if (!mstStatus.isODActive)
            {
                return;
            }
        }

        sw.Stop();
        throw new Exception(IsduTimeoutMessage);
    }

    // Device API
    public IQDevStatus getDevStatus(List<byte> pdOut)
    {
        IQDevStatus devStatus = new IQDevStatus();
        if (pdOut == null)
        {
            throw new IQCommException("process data input list is null");
        }

        var recvData = this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetDevStatus, new List<byte>());
        // Same bit layout as ParseMstStatus except bit 6 is isODReq and bit 7 isNewPDInSet; pdOut
        // is emptied and refilled with the bytes after the status byte.
        byte header40 = recvData[0];
        recvData.RemoveAt(0);
        pdOut.Clear();
        pdOut.AddRange(recvData);

        devStatus.state = (IQDevState)(header40 & 0b00000111);
        devStatus.isPDOutInvalid = (header40 & 0b00001000) == 0b00001000;
        devStatus.isPDInInvalid = (header40 & 0b00010000) == 0b00010000;
        devStatus.isEvent = (header40 & 0b00100000) == 0b00100000;
        devStatus.isODReq = (header40 & 0b01000000) == 0b01000000;
        devStatus.isNewPDInSet = (header40 & 0b10000000) == 0b10000000;

        return devStatus;
    }

    public void setPDIn(bool IsInvalid, List<byte> pdIn)
    {
        List<byte> transmitData = new List<byte>(pdIn);
        // Copies pdIn so the caller's list keeps its contents; byte 0 is 0x01 when invalid and
        // 0x00 otherwise.
        transmitData.Insert(0, (byte)(IsInvalid ? 0x01 : 0x00));

        this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetPDIn, transmitData);
    }

    public IQODRequest getODRequest()
    {
        var recvData = SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetODReq, new List<byte>());
        IQODRequest od_req = new IQODRequest();
        // Layout: byte 0 type, bytes 1-2 index low byte first, byte 3 subindex, then for
        // WriteErr/ReadErr a two-byte error code high byte first, then data; [type, 0x10, 0x00,
        // 0x05, ...] gives index 0x0010, subindex 5.
        od_req.Type = (IQODReqType)recvData[0];
        od_req.Index = (ushort)(recvData[2] * 256 + recvData[1]);
        od_req.SubIndex = recvData[3];
        recvData.RemoveRange(0, 4);
        if (od_req.Type == IQODReqType.WriteErr || od_req.Type == IQODReqType.ReadErr)
        {
            od_req.Error = (ushort)(recvData[0] * 256 + recvData[1]);
            recvData.RemoveRange(0, 2);
        }

        // The trimmed reply list itself becomes Data.
        od_req.Data = recvData;
        return od_req;
    }

    public void sendEvent(IOLEvent Event)
    {
        SendRecvCommand(IQCommChannel.IOLink, IQCommand.SendEvent, Event.pack());
    }

    public void addISDU(List<byte> isdu)
    {
        // The code stays 0, so the wrapping IQCommException carries 0 and only the message keeps
        // the original error text.
        ushort code = 0;
        try
        {
            SendRecvCommand(IQCommChannel.IOLink, IQCommand.AddISDU, isdu);
        }
        catch (System.Exception ex)
        {
            throw new IQCommException(code, "Can not add ISDU, " + ex.Message);
        }
    }

    public List<byte> GetISDU(ushort address)
    {
        ushort code = 0;
        var param = new List<byte>();
        // The address is sent low byte first.
        param.Add((byte)(address & 0xFF));
        param.Add((byte)((address >> 8) & 0xFF));
        try
        {
            return SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetISDU, param);
        }
        catch (System.Exception ex)
        {
            throw new IQCommException(code, "Can not add ISDU, " + ex.Message);
        }
    }

    public void SetISDUValue(ushort index, byte subindex, List<byte> value)
    {
        List<byte> transmitData = new List<byte>();
        // Same low-byte-first index and subindex layout as the OD requests, followed by the value.
        transmitData.Add((byte)(index & 0xFF));
        transmitData.Add((byte)((index >> 8) & 0xFF));
        transmitData.Add(subindex);
        transmitData.AddRange(value);

        SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetISDUVal, transmitData);
    }

    public List<byte> GetISDUValue(ushort index, byte subindex)
    {
        List<byte> transmitData = new List<byte>();
        transmitData.Add((byte)(index & 0xFF));
        transmitData.Add((byte)((index >> 8) & 0xFF));
        transmitData.Add(subindex);

        return SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetISDUVal, transmitData);
    }

    public void removeAllISDU()
    {
        SendRecvCommand(IQCommChannel.IOLink, IQCommand.RemoveAllISDU, new List<byte>());
    }

    #region IDisposable

    public void Dispose()
    {
        // Dispose(true) disconnects the transport, and SuppressFinalize keeps the finalizer from
        // running afterwards.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            // Only the explicit Dispose path touches the transport; the finalizer path only sets
            // the flag.
            if (disposing)
            {
                // Custom cleanup code.
                _transmitComm.Disconnect();
            }
            
            disposed = true;
        }
    }
    
    ~ProtocolCommunicator()
    {
        Dispose(false);
    }
    #endregion

    #region Setup
    
    /// <summary>
    /// Connects to IQ-Link device with specified transmit module
    /// </summary>
    /// <param name="transmitComm">specific transmit module</param>
    /// <returns></returns>
    public static ProtocolCommunicator Connect(ITransmitComm transmitComm)
    {
        // The transport is connected here with false as its flag, and its connection string is
        // printed to the console before the communicator wraps it.
        string _connectionString = transmitComm.Connect(false);
        Console.WriteLine("iqInterface/iqLink connected to: " + _connectionString);
        return new ProtocolCommunicator(transmitComm);
    }

    /// <summary>
    /// Connects to IQLink device over specified COM port
    /// </summary>
    /// <param name="logger">Logger used by device</param>
    /// <param name="controlSerialPort">Serial port nunber</param>
    /// <param name="baudrate">baudrate</param>
    /// <returns></returns>
    public static iqCommLib.IProtocolCommunicator Connect(ILogger logger, uint controlSerialPort, int? baudrate)
    {
        // Setup opens the serial port and reads the firmware version. After that come unlock, a
        // status read, a switch to Auto with the default 5 s timeout, a logged status, and a read
        // of OD index 0x0010 subindex 0 that is logged as text. Any failure disposes the
        // communicator, which disconnects the port, and rethrows.
        iqCommLib.IProtocolCommunicator dev = Setup(logger,
            controlSerialPort, baudrate);

        try
        {
            if (dev is ProtocolCommunicator protocolComm)
            {
                protocolComm.UnlockDevice();
            }

            List<byte> stubPDIn = new List<byte>();
            var status = dev.getMstStatus(stubPDIn);
            dev.setOperMode(IQMstMode.Auto);
            // The status read after the mode change is the one logged, with the process data bytes
            // joined by colons in decimal.
            status = dev.getMstStatus(stubPDIn);
            logger?.LogInformation($"Status: state={status.state}, " +
                                   $"pdOutValid={!status.isPDOutInvalid}, " +
                                   $"pdInValid={!status.isPDInInvalid}, " +
                                   $"event={status.isEvent}, " +
                                   $"ODactive={status.isODActive}, " +
                                   $"newPdOut={status.isNewPDOutSet}, " +
                                   $"pdIn={string.Join(":", stubPDIn)}");
            var vendorBytes = dev.ReadOD(0x0010, 0x00);
            // The whole reply is decoded as UTF-8 text.
            string vendorName = System.Text.Encoding.UTF8.GetString(vendorBytes.ToArray(), 0, vendorBytes.Count);
            logger?.LogInformation($"Vendor Name: {vendorName}");
        }
        catch
        {
            (dev as IDisposable)?.Dispose();
            throw;
        }

        return dev;
    }
    
    /// <summary>
    /// Sets up initial iqLink configuration
    /// </summary>
    /// <param name="logger">Logger for logging actions</param>
    /// <param name="controlSerialPort">Serial port number</param>
    /// <param name="baudrate">Baudrate</param>
    /// <returns></returns>
    private static iqCommLib.IProtocolCommunicator Setup(ILogger logger,
        uint controlSerialPort, int? baudrate)
    {
        IQComport comPort = new IQComport();
        // Port number 3 becomes "COM3"; a null baudrate falls back to 115200.
        comPort.IQSettings.Comport = $"COM{controlSerialPort}";
        comPort.IQSettings.Baudrate = baudrate == null ? 115200 : (int)baudrate;
        
        var dev = ProtocolCommunicator.Connect(comPort);

        try
        {
            logger?.LogInformation("Check master FW version ...");
            // Reading the firmware version is the first exchange after connecting; if it fails,
            // the communicator is disposed and the exception rethrown.
            IQVersion fwVersion = new IQVersion(dev.ReadFirmwareVersion(), 4);
            logger?.LogInformation($"{fwVersion}");
        }
        catch
        {
            dev.Dispose();
            throw;
        }

        return dev;
    }

    #endregion
}
