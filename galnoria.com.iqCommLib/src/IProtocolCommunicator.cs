/*
 * Declares the operations a communicator must provide. These cover raw command exchange over a
 * channel, reading gadget identity and cycle times, parameter and direct mode access, and process
 * data and operating mode control. It also covers on-request data reads and writes and a
 * device-side set: PDIn, requests, events and an ISDU table. Enums for gadget identity and ISDU
 * cache behaviour follow the interface.
 */
using System.Collections.Generic;
using galnoria.com.IQCommLib;

namespace galnoria.com.iqCommLib
{
    public interface IProtocolCommunicator
    {
        /// <summary>
        /// The two overloads differ only in whether the command is given as an IQCommand or as a
        /// raw byte.
        /// </summary>
        List<byte> SendRecvCommand(IQCommChannel channel, IQCommand command, List<byte> transmitData);
        List<byte> SendRecvCommand(IQCommChannel channel, byte command, List<byte> transmitData);

        IQGadgetID ReadID();
        uint ReadMinCycleTime();
        uint GetMasterCycleTime();
        uint GetODLengthOperate();

        void writeIQCommPar(IQPar number, List<byte> data);
        List<byte> readIQCommPar(IQPar number);

        void writeDirectMode(List<byte> data);
        List<byte> readDirectMode();

        IsduCachedInfo ReadIsduCachedInfo();

        IQMstStatus getMstStatus(List<byte> pdIn);
        /// <summary>
        /// Returns the length, and the out flag says whether that length counts bytes rather than
        /// bits.
        /// </summary>
        uint GetPdOutLength(out bool inBytes);
        void setPDOut(List<byte> pdOut);
        /// <summary>
        /// The overload with timeoutSeconds takes an explicit wait limit. The other takes none.
        /// </summary>
        void setOperMode(IQMstMode mode, int timeoutSeconds);
        void setOperMode(IQMstMode mode);

        /// <summary>
        /// Writes and reads come in two forms. One is a start call paired with a separate
        /// get-response call. The other is a single call such as ReadOD or WriteOD.
        /// </summary>
        void startODWrite(ushort index, byte subIndex, List<byte> data);
        List<byte> startODWriteCashed(ushort index, byte subIndex, List<byte> data);
        void getODWriteResponse();
        void startODRead(ushort index, byte subIndex);
        List<byte> getODReadResponse();
        IOLEvent readEvent();
        List<byte> ReadOD(ushort index, byte subIndex);
        void WriteOD(ushort index, byte subIndex, List<byte> data);
        List<byte> WriteODCashed(ushort index, byte subIndex, List<byte> data);
        void WaitODRsp();

        IQDevStatus getDevStatus(List<byte> pdOut);
        void setPDIn(bool IsInvalid, List<byte> pdIn);
        IQODRequest getODRequest();
        void sendEvent(IOLEvent Event);
        /// <summary>
        /// Together with GetISDU, SetISDUValue, GetISDUValue and removeAllISDU, this manages a
        /// table of ISDU entries.
        /// </summary>
        void addISDU(List<byte> isdu);
        List<byte> GetISDU(ushort address);
        void SetISDUValue(ushort index, byte subindex, List<byte> value);
        List<byte> GetISDUValue(ushort index, byte subindex);
        void removeAllISDU();

        /// <summary>Raised by getMstStatus after it has drained pending events.</summary>
        event EventHandler<LegacyEventsReadEventArgs>? EventsRead;
    }

    public enum IQGadgetID
    {
        ReservedID = 0x00,
        IQInterface = 0x01,
        IQLink = 0x02
    }

    public enum MST_IsduCacheModeE
    {
        CACHE_DISABLED = 0,
        CACHE_ENABLE = 1,
        FAST_ISDU_PROCESSING_ENABLED = 2,
        BUFFERING_MODE = 3,
    }

    public enum MST_IsduCacheModeErrorHandlingE
    {
        MST_ISDU_CACHE_REPORT_ERROR_IMMIDIATELY = 0,
        MST_ISDU_CACHE_REPORT_ERROR_AT_THE_END = 1
    }
}
