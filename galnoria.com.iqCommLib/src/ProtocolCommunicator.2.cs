/*
 * Implements the iqCommLib command set for an iqInterface or iqLink over any ITransmitComm. Most
 * commands pass through SendRecvCommand, which puts the command byte in front of the payload and
 * hands it to the transport's SendRecv on the IOLink channel. The list that comes back is the
 * response data after the transport's checks. Object dictionary reads and writes need three calls
 * in order: the request, WaitODRsp polling master status until the OD-active flag clears, then the
 * response fetch. Static decode helpers parse replies without I/O, and the static Connect
 * overloads open a COM port, check the firmware, unlock the device and switch to Auto mode,
 * disposing the instance on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using galnoria.com.IQCommLib.BLOB;
using galnoria.com.iqCommLib;

namespace galnoria.com.IQCommLib
{
    /// <summary>
    /// Implements all iqCommLib commands on top of an <see cref="ITransmitComm"/>
    /// instance.
    /// </summary>
    public class ProtocolCommunicator : IProtocolCommunicator, IDisposable
    {
        /// <summary>
        /// Every command goes through this one transport, and Dispose disconnects it.
        /// </summary>
        private ITransmitComm _transmitComm;
        internal const string IsduTimeoutMessage = "ISDU timeout";
        internal const string ModeTimeoutMessage = "Timeout. Cannot change mode";
        /// <summary>
        /// Also serves as the default timeout of setOperMode(mode).
        /// </summary>
        internal const int ODResponseTimeoutSeconds = 5;
        /// <summary>
        /// Lets Dispose disconnect the transport at most once.
        /// </summary>
        private bool disposed = false;

        public ProtocolCommunicator(ITransmitComm transmitComm) => _transmitComm = transmitComm;

        public List<byte> SendRecvCommand(IQCommChannel channel, IQCommand command, List<byte> transmitData) => SendRecvCommand(channel, (byte)command, transmitData);

        /// <summary>
        /// Adds only the command byte, through PackCommand. The transport adds channel, length and
        /// checksum.
        /// </summary>
        public List<byte> SendRecvCommand(IQCommChannel channel, byte command, List<byte> transmitData) => _transmitComm.SendRecv(channel, PackCommand(command, transmitData));

        internal static List<byte> PackCommand(byte command, List<byte> transmitData)
        {
            List<byte> buf = new List<byte>();
            // Payloads longer than 254 bytes are rejected here, before any frame is built.
            if (transmitData.Count > 254)
                throw new IQCommException("send bytes number is too large");
            buf.Add(command);
            buf.AddRange(transmitData);
            return buf;
        }

        /// <summary>Decode the 2-byte reply of GetMasterCycleTime as big-endian uint.</summary>
        internal static uint DecodeMasterCycleTime(List<byte> response)
        {
            // Only the first two bytes are used. Reversing them makes BitConverter read them
            // big-endian on a little-endian host, so [0x01, 0x2C] gives 300.
            List<byte> frame = response.GetRange(0, 2);
            frame.Reverse();
            return BitConverter.ToUInt16(frame.ToArray());
        }

        /// <summary>Decode the 2-byte reply of GetPdOutLength. <c>response[0]</c> signals
        /// LengthInBytes (non-zero) vs LengthInBits (zero); response[1] is the count.</summary>
        internal static uint DecodePdOutLength(List<byte> response, out bool inBytes)
        {
            // [0x00, 0x10] gives 16 with inBytes false, and [0x01, 0x10] gives 16 with inBytes
            // true.
            response = response.GetRange(0, 2);
            inBytes = response[0] != 0;
            return (uint)response[1];
        }

        /// <summary>Decode the 1-byte reply of GetODLengthOperate.</summary>
        internal static uint DecodeODLengthOperate(List<byte> response) => response[0];

        /// <summary>
        /// Parse the MST status response: byte 0 is the flag field, the remaining bytes
        /// are the current PD-In data, which are copied into <paramref name="pdIn"/>.
        /// </summary>
        internal static IQMstStatus ParseMstStatus(List<byte> recvData, List<byte> pdIn)
        {
            IQMstStatus mstStatus = new IQMstStatus();
            // recvData loses its first byte, so the caller's list is changed. pdIn is cleared
            // first, so afterwards it holds only this reply's PD-In bytes.
            byte flags = recvData[0];
            recvData.RemoveAt(0);
            pdIn.Clear();
            pdIn.AddRange(recvData);
            // Bits 0-2 hold the state and bits 3-7 one flag each. For example, flags 0x43 gives
            // state value 3 with isODActive set and every other flag clear.
            mstStatus.state = (IQMstState)(flags & 7);
            mstStatus.isPDOutInvalid = ((int)flags & 8) == 8;
            mstStatus.isPDInInvalid = ((int)flags & 16 /*0x10*/) == 16 /*0x10*/;
            mstStatus.isEvent = ((int)flags & 32 /*0x20*/) == 32 /*0x20*/;
            mstStatus.isODActive = ((int)flags & 64 /*0x40*/) == 64 /*0x40*/;
            mstStatus.isNewPDOutSet = ((int)flags & 128 /*0x80*/) == 128 /*0x80*/;
            return mstStatus;
        }

        /// <summary>
        /// True if the device's observed state matches the state implied by
        /// <paramref name="mode"/>. <see cref="IQMstMode.Auto"/> counts as
        /// already-reached when the device is in <see cref="IQMstState.Operate"/>.
        /// </summary>
        internal static bool IsModeReached(IQMstMode mode, IQMstState state)
        {
            // Each mode except Auto needs the state of the same name. Auto is met only by Operate,
            // and any state not listed returns false.
            switch (state)
            {
                case IQMstState.DI:
                    if (mode == IQMstMode.DI)
                        return true;
                    break;
                case IQMstState.DO:
                    if (mode == IQMstMode.DO)
                        return true;
                    break;
                case IQMstState.Inactive:
                    if (mode == IQMstMode.Inactive)
                        return true;
                    break;
                case IQMstState.Operate:
                    if (mode == IQMstMode.Operate || mode == IQMstMode.Auto)
                        return true;
                    break;
                case IQMstState.Preoperate:
                    if (mode == IQMstMode.Preoperate)
                        return true;
                    break;
            }
            return false;
        }

        /// <summary>
        /// Inspect the leading error word on a status response. A zero first byte means
        /// "no error". Otherwise an Exception is raised carrying a friendly
        /// rendering of the standard error description.
        /// </summary>
        internal static void ValidateIfErrRsp(List<byte> recvData)
        {
            string str = "";
            // An empty list or a zero first byte counts as success. Otherwise bytes 0 and 1 form a
            // big-endian code, so [0x80, 0x11] gives 0x8011, which is looked up in
            // IQCommErrorCodes. An unknown code leaves the parentheses empty.
            if (recvData.Count > 0 && recvData[0] != (byte)0)
            {
                ushort errorCode;
                if (IQCommErrorCodes.description.ContainsKey(errorCode = (ushort)((int)recvData[0] << 8 & 65280 | (int)recvData[1])))
                    str += IQCommErrorCodes.description[errorCode];
                str = "IO-Link ISDU error 0x" + string.Format("{0:X04}", errorCode) + " (" + str + ")";
                // This throws a plain Exception, not an IQCommException, so a handler that catches
                // only IQCommException will not see it.
                throw new Exception(str);
            }
        }

        public void Reconnect()
        {
            // Waits 1 s between disconnecting and reconnecting. The transport reconnects with
            // isDirectMode false.
            _transmitComm.Disconnect();
            Thread.Sleep(1000);
            _transmitComm.Connect(false);
        }

        public void SendRawData(List<byte> transmitData) => _transmitComm.SendRawData(transmitData);

        public List<byte> SendRecvRawData(List<byte> transmitData) => _transmitComm.SendRecvRawData(transmitData);

        public uint ReadMinCycleTime()
        {
            // Decodes big-endian as DecodeMasterCycleTime does, then scales by 100, so [0x00,
            // 0x0A] gives 1000.
            List<byte> range = readIQCommPar(IQPar.IQParMinCycleTime).GetRange(0, 2);
            range.Reverse();
            return (uint)BitConverter.ToUInt16(range.ToArray()) * 100U;
        }

        /// <summary>
        /// The two bytes go to SendRecv without PackCommand, so the first one acts as the command
        /// byte the device must echo. This static overload can read the version before any
        /// ProtocolCommunicator exists.
        /// </summary>
        public static List<byte> ReadFirmwareVersion(ITransmitComm transmitCom)
        {
            List<byte> transmitData = new List<byte>();
            transmitData.Add((byte)18);
            transmitData.Add((byte)3);
            return transmitCom.SendRecv(IQCommChannel.IOLink, transmitData);
        }

        public List<byte> ReadFirmwareVersion()
        {
            List<byte> transmitData = new List<byte>();
            transmitData.Add((byte)18);
            transmitData.Add((byte)3);
            return _transmitComm.SendRecv(IQCommChannel.IOLink, transmitData);
        }

        public IQGadgetID ReadID()
        {
            IQGadgetID iqGadgetId = IQGadgetID.ReservedID;
            try
            {
                // The gadget ID is the first byte of the reply.
                iqGadgetId = (IQGadgetID)this.readIQCommPar(IQPar.IQParGadgetID)[0];
            }
            catch (IQCommException ex)
            {
                // An IQCommException with code 5377 is taken to mean an IQInterface is attached.
                // Any other code is rethrown.
                if ((int)ex.ErrCode == 5377)
                    iqGadgetId = IQGadgetID.IQInterface;
                else
                    throw;
            }
            return iqGadgetId;
        }

        public uint GetMasterCycleTime() => DecodeMasterCycleTime(this.readIQCommPar(IQPar.IQParMasterCycleTime));

        public uint GetPdOutLength(out bool inBytes) => DecodePdOutLength(this.readIQCommPar(IQPar.IQParPDOutLength), out inBytes);

        public uint GetODLengthOperate() => DecodeODLengthOperate(this.readIQCommPar(IQPar.IQParODLengthOperate));

        public void writeIQCommPar(IQPar number, List<byte> data)
        {
            List<byte> transmitData = new List<byte>();
            // The payload is the parameter number followed by its data. The reply is discarded, so
            // a failure shows only as an exception from the transport.
            transmitData.Add((byte)number);
            transmitData.AddRange(data);
            this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.WriteIQPar, transmitData);
        }

        public List<byte> readIQCommPar(IQPar number)
        {
            List<byte> transmitData = new List<byte>();
            transmitData.Add((byte)number);
            return this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ReadIQPar, transmitData);
        }

        public void writeDirectMode(List<byte> data) => this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.WriteDM, data);

        public List<byte> readDirectMode() => this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ReadDM, new List<byte>());

        public IsduCachedInfo ReadIsduCachedInfo() => new IsduCachedInfo(this.readIQCommPar(IQPar.IQParSetIsduCashedMode));

        public List<byte> ReadDiagnoseInformation() => this.readIQCommPar(IQPar.IQParDiagnoseData);

        public void UnlockDevice()
        {
            // Only an iqLink gets the tool ID write; any other gadget returns without sending
            // anything. ReadID runs first, which costs one extra exchange.
            if (ReadID() != IQGadgetID.IQLink)
                return;
            writeIQCommPar(IQPar.IQParSWToolID, new List<byte>() { (byte)4 });
        }

        public IQMstStatus getMstStatus(List<byte> pdIn)
        {
            // The caller owns pdIn, which is cleared and refilled with the PD-In bytes of this
            // reply.
            if (pdIn == null)
                throw new IQCommException("process data input list is null");
            List<byte> recvData = SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetMstStatus, new List<byte>());
            return ParseMstStatus(recvData, pdIn);
        }

        public void setPDOut(List<byte> pdOut) => SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetPDOut, pdOut);

        public void setOperMode(IQMstMode mode, int timeoutSeconds)
        {
            List<byte> transmitData = new List<byte>();
            // The payload is a single byte, the mode value.
            transmitData.Insert(0, (byte)mode);
            SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetOperMode, transmitData);
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // Polls master status back to back, with no delay, until IsModeReached accepts the
            // state. When the time runs out, a plain Exception carrying ModeTimeoutMessage is
            // thrown.
            while (stopwatch.Elapsed.TotalSeconds < (double)timeoutSeconds)
            {
                List<byte> pdIn = new List<byte>();
                IQMstStatus mstStatus = getMstStatus(pdIn);
                if (IsModeReached(mode, mstStatus.state))
                    return;
            }
            stopwatch.Stop();
            throw new Exception(ModeTimeoutMessage);
        }

        /// <summary>
        /// Waits up to ODResponseTimeoutSeconds, 5 s.
        /// </summary>
        public void setOperMode(IQMstMode mode) => setOperMode(mode, ODResponseTimeoutSeconds);

        public void startODWrite(ushort index, byte subIndex, List<byte> data)
        {
            List<byte> transmitData = new List<byte>();
            // The index goes low byte first, unlike the big-endian codes in error replies. 0x1234
            // is sent as 0x34, 0x12, followed by the subindex and the data.
            transmitData.Add((byte)((uint)index & (uint)byte.MaxValue));
            transmitData.Add((byte)((uint)index >> 8 & (uint)byte.MaxValue));
            transmitData.Add(subIndex);
            transmitData.AddRange(data);
            // This only starts the write. WriteOD then waits with WaitODRsp and checks the outcome
            // with getODWriteResponse.
            SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODWriteReq, transmitData);
        }

        public List<byte> startODWriteCashed(ushort index, byte subIndex, List<byte> data)
        {
            List<byte> transmitData = new List<byte>();
            transmitData.Add((byte)((uint)index & (uint)byte.MaxValue));
            transmitData.Add((byte)((uint)index >> 8 & (uint)byte.MaxValue));
            transmitData.Add(subIndex);
            transmitData.AddRange(data);
            // The cached variant returns the reply of this single exchange, and no WaitODRsp
            // follows it.
            return SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODWriteCashedReq, transmitData);
        }

        public void getODWriteResponse()
        {
            List<byte> transmitData = new List<byte>();
            // Only the leading error byte is checked; any data after it is ignored.
            ValidateIfErrRsp(SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODWriteRsp, transmitData));
        }

        public void startODRead(ushort index, byte subIndex)
        {
            List<byte> transmitData = new List<byte>();
            transmitData.Insert(0, (byte)((uint)index & (uint)byte.MaxValue));
            transmitData.Insert(1, (byte)((uint)index >> 8 & (uint)byte.MaxValue));
            transmitData.Insert(2, subIndex);
            this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODReadReq, transmitData);
        }

        public List<byte> getODReadResponse()
        {
            List<byte> transmitData = new List<byte>();
            List<byte> recvData = this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODReadRsp, transmitData);
            // ValidateIfErrRsp checks byte 0 as the status, which is then removed, leaving only
            // the object's data.
            ValidateIfErrRsp(recvData);
            recvData.RemoveAt(0);
            return recvData;
        }

        public IOLEvent readEvent()
        {
            List<byte> data = this.SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetEvent, new List<byte>());
            IOLEvent ioEvent = new IOLEvent();
            ioEvent.parse(data);
            return ioEvent;
        }

        public List<byte> ReadOD(ushort index, byte subIndex)
        {
            // The three calls must run in this order: request, wait until the master reports no OD
            // transfer active, then fetch and check the response.
            this.startODRead(index, subIndex);
            this.WaitODRsp();
            return this.getODReadResponse();
        }

        public void WriteOD(ushort index, byte subIndex, List<byte> data)
        {
            this.startODWrite(index, subIndex, data);
            this.WaitODRsp();
            this.getODWriteResponse();
        }

        public List<byte> WriteODCashed(ushort index, byte subIndex, List<byte> data) => this.startODWriteCashed(index, subIndex, data);

        public void WaitODRsp()
        {
            List<byte> pdIn = new List<byte>();
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while (stopwatch.Elapsed.TotalSeconds < (double)ODResponseTimeoutSeconds)
            {
                // Returns as soon as isODActive is clear, which may happen on the first poll. pdIn
                // is reused across polls and its contents are never read.
                if (!getMstStatus(pdIn).isODActive)
                    return;
            }
            stopwatch.Stop();
            throw new Exception(IsduTimeoutMessage);
        }

        public IQDevStatus getDevStatus(List<byte> pdOut)
        {
            IQDevStatus iqDevStatus = new IQDevStatus();
            if (pdOut == null)
                throw new IQCommException("process data input list is null");
            byte flags;
            // This is the device-side counterpart of getMstStatus. Byte 0 has the same flag
            // layout, with isODReq in bit 6 and isNewPDInSet in bit 7, and the remaining bytes are
            // copied into the caller's pdOut.
            List<byte> dataToReceive = SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetDevStatus, new List<byte>());
            flags = dataToReceive[0];
            dataToReceive.RemoveAt(0);
            pdOut.Clear();
            pdOut.AddRange(dataToReceive);
            iqDevStatus.state = (IQDevState)((int)flags & 7);
            iqDevStatus.isPDOutInvalid = ((int)flags & 8) == 8;
            iqDevStatus.isPDInInvalid = ((int)flags & 16 /*0x10*/) == 16 /*0x10*/;
            iqDevStatus.isEvent = ((int)flags & 32 /*0x20*/) == 32 /*0x20*/;
            iqDevStatus.isODReq = ((int)flags & 64 /*0x40*/) == 64 /*0x40*/;
            iqDevStatus.isNewPDInSet = ((int)flags & 128 /*0x80*/) == 128 /*0x80*/;
            return iqDevStatus;
        }

        public void setPDIn(bool IsInvalid, List<byte> pdIn)
        {
            // Works on a copy, so the caller's pdIn stays unchanged. The first byte sent is 1 for
            // invalid and 0 for valid.
            List<byte> transmitData = new List<byte>((IEnumerable<byte>)pdIn);
            transmitData.Insert(0, IsInvalid ? (byte)1 : (byte)0);
            SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetPDIn, transmitData);
        }

        public IQODRequest getODRequest()
        {
            List<byte> data = SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetODReq, new List<byte>());
            IQODRequest iqODRequest = new IQODRequest();
            // Byte 0 is the type, bytes 1-2 are the index low byte first, and byte 3 is the
            // subindex. For example, [type, 0x10, 0x00, 0x00] gives index 16, subindex 0.
            iqODRequest.Type = (IQODReqType)data[0];
            iqODRequest.Index = (ushort)((int)data[2] * 256 + (int)data[1]);
            iqODRequest.SubIndex = data[3];
            data.RemoveRange(0, 4);
            // Only the two error types carry a big-endian error code before the data. For every
            // other type, everything after byte 3 becomes Data.
            if (iqODRequest.Type == IQODReqType.WriteErr || iqODRequest.Type == IQODReqType.ReadErr)
            {
                iqODRequest.Error = (ushort)((int)data[0] * 256 + (int)data[1]);
                data.RemoveRange(0, 2);
            }
            iqODRequest.Data = data;
            return iqODRequest;
        }

        public void sendEvent(IOLEvent Event) => SendRecvCommand(IQCommChannel.IOLink, IQCommand.SendEvent, Event.pack());

        public void addISDU(List<byte> isdu)
        {
            ushort val = 0;
            // Any failure, including a device error code, is rewrapped as an IQCommException with
            // code 0 and the original message appended, so the original code and exception type
            // are lost.
            try
            {
                SendRecvCommand(IQCommChannel.IOLink, IQCommand.AddISDU, isdu);
            }
            catch (Exception ex)
            {
                throw new IQCommException(val, "Can not add ISDU, " + ex.Message);
            }
        }

        public List<byte> GetISDU(ushort address)
        {
            ushort val = 0;
            List<byte> transmitData = new List<byte>();
            // The address is sent low byte first.
            transmitData.Add((byte)(address & 255));
            transmitData.Add((byte)((uint)address >> 8 & (uint)byte.MaxValue));
            try
            {
                return SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetISDU, transmitData);
            }
            catch (Exception ex)
            {
                throw new IQCommException(val, "Can not add ISDU, " + ex.Message);
            }
        }

        public void SetISDUValue(ushort index, byte subindex, List<byte> value)
        {
            List<byte> transmitData = new List<byte>();

            // The payload is the index low byte first, then the subindex, then the value bytes.
            transmitData.Add((byte)(index & 255));
            transmitData.Add((byte)((uint)index >> 8 & (uint)byte.MaxValue));
            transmitData.Add(subindex);
            transmitData.AddRange(value);

            SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetISDUVal, transmitData);
        }

        public List<byte> GetISDUValue(ushort index, byte subindex)
        {
            List<byte> transmitData = new List<byte>();
            transmitData.Add((byte)(index & 255));
            transmitData.Add((byte)((uint)index >> 8 & (uint)byte.MaxValue));

            transmitData.Add(subindex);

            return SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetISDUVal, transmitData);
        }
        public void removeAllISDU() => SendRecvCommand(IQCommChannel.IOLink, IQCommand.RemoveAllISDU, new List<byte>());

        public void Dispose()
        {
            // Dispose pattern: the transport is disconnected only by an explicit Dispose, never
            // from the finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only the explicit Dispose path reaches the transport; the finalizer path just
                // sets the flag.
                if (disposing)
                {
                    // Dispose of the managed resources
                    _transmitComm.Disconnect();
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, and it leaves the transport untouched.
        /// </summary>
        ~ProtocolCommunicator()
        {
            Dispose(false);
        }

        /// <summary>
        /// Connect the given <see cref="ITransmitComm"/>, report the connection on the
        /// console and wrap it in a new <see cref="ProtocolCommunicator"/>.
        /// </summary>
        public static ProtocolCommunicator Connect(ITransmitComm transmitComm)
        {
            // Opens the link with isDirectMode false and prints the returned connection
            // description to the console.
            string str = transmitComm.Connect(false);
            Console.WriteLine("iqInterface/iqLink connected to: " + str);
            return new ProtocolCommunicator(transmitComm);
        }

        /// <summary>
        /// Connect to an iqInterface or iqLink over a COM port and return a ready
        /// <see cref="IProtocolCommunicator"/>. The device is unlocked if needed,
        /// switched to Auto mode, and its status and vendor name are logged.
        /// </summary>
        public static IProtocolCommunicator Connect(ILogger logger,
                                 uint controlSerialPort,
                                 int? baudrate)
        {
            IProtocolCommunicator iqComm =
                     Setup(logger, controlSerialPort, baudrate);

            // Any failure from here on disposes the new communicator, which disconnects the port,
            // and then rethrows the exception.
            try
            {
                // Unlock only the iqLink - it may not be set to the same State as the iqInterface.
                // If an iqInterface is connected, an error response will be returned that we can ignore
                (iqComm as ProtocolCommunicator)?.UnlockDevice();

                // Check master status
                List<byte> pdIn = new List<byte>();
                // This first status only checks that the master answers; it is overwritten after
                // the mode change.
                IQMstStatus mstStatus = iqComm.getMstStatus(pdIn);

                // Set the iQMod to data exchange/operate ...
                iqComm.setOperMode(IQMstMode.Auto);

                // Get master status again.
                mstStatus = iqComm.getMstStatus(pdIn);

                // Output status if a logger provided ...
                if (logger != null)
                {
                    logger.LogInformation($"Status: state={mstStatus.state}, " +
                                $"pdOutValid={!mstStatus.isPDOutInvalid}, " +
                                $"pdInValid={!mstStatus.isPDInInvalid}, " +
                                $"event={mstStatus.isEvent}, " +
                                $"ODactive={mstStatus.isODActive}, " +
                                $"newPdOut={mstStatus.isNewPDOutSet}, " +
                                $"pdIn={String.Join(':', pdIn)}");
                }

                // Reads object index 16, subindex 0 through the full OD request, wait and response
                // sequence, then decodes the bytes as UTF-8.
                List<byte> vendorName = iqComm.ReadOD(16, 0);
                string vn = Encoding.UTF8.GetString(vendorName.ToArray(), 0, vendorName.Count);

                // Output vendor name if a logger provided ...
                if (logger != null)
                {
                    logger.LogInformation("Vendor Name: " + vn);
                }
            }
            catch
            {
                (iqComm as IDisposable)?.Dispose();
                throw;
            }

            return iqComm;
        }

        static IProtocolCommunicator Setup(ILogger logger,
                                 uint controlSerialPort,
                                 int? baudrate)
        {
            // The nested initializer sets properties on the existing IQSettings object rather than
            // replacing it. The port name is COM followed by the number, and the baud rate
            // defaults to 115200.
            IQComport iqComport = new()
            {
                IQSettings =
                {
                    Comport = $"COM{controlSerialPort}",
                    Baudrate = baudrate ?? 115_200
                }
            };

            // Connect opens the port before the firmware check, so a failed check must dispose the
            // instance to close the port again.
            ProtocolCommunicator iqComm = (ProtocolCommunicator)ProtocolCommunicator.Connect(iqComport);

            try
            {
                // Reading the firmware version is the first real exchange and shows the device
                // responds; its result is only logged.
                logger?.LogInformation("Check master FW version ...");

                // Read the iqLink / iqInterface FW version ...
                IQVersion fwVersion = new IQVersion(iqComm.ReadFirmwareVersion(), 4u);

                logger?.LogInformation(fwVersion.ToString());
            }
            catch
            {
                iqComm.Dispose();
                throw;
            }

            return (IProtocolCommunicator)iqComm;
        }

    }
}
