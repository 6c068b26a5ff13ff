/*
 * Configures the connected unit to act as the master-side tester and reads its two counters.
 * StartAsMasterTester sets operating mode 2, then submits and downloads a generic device
 * configuration whose minimum cycle time depends on the baudrate. Only after that does it set the
 * tester state to Init. Both counters come back in one parameter and are split into two big-endian
 * 4-byte values for EmcCountersMasterTester.
 */
namespace galnoria.com.iqCommLib.EMC
{
    using galnoria.com.IQCommLib;
    using galnoria.com.iqCommLib.DataTypes;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public struct EmcCountersMasterTester
    {
        public uint InvalidResponseCounter;
        public uint MseqCounter;

        public EmcCountersMasterTester(List<byte> invalidCounterData, List<byte> mseqCounterData)
        {
            InvalidResponseCounter = BitConverter.ToUInt32(invalidCounterData.ToArray());
            MseqCounter = BitConverter.ToUInt32(mseqCounterData.ToArray());
        }
    }

    internal static class EmcMasterTester
    {

        /// <summary>
        /// Minimum cycle time byte for each baudrate. Only these three keys exist, so any other
        /// baudrate makes the lookup in StartAsMasterTester throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<IOLBaudrate, byte> CycleTimeForEMCTest = new Dictionary<IOLBaudrate, byte>()
        {
            {IOLBaudrate.COM3, 0x04 },
            {IOLBaudrate.COM2,0x17 },
            {IOLBaudrate.COM1,0x5d }
        };

        enum EMCMstTesterState
        {
            Inactive = 0x00,
            Init = 0x01,
            Active = 0x02
        }

        public static void StartAsMasterTester(this ProtocolCommunicator protocolCommunicator, IOLBaudrate baudrate, byte expectedResponse)
        {
            protocolCommunicator.writeIQCommPar(IQPar.IQParIQIOperMode, [0x02]);

            var config = new GenericDeviceConfig();
            config.Baudrate = baudrate;
            config.ODSizePreoperate = 1;
            config.ODSizeOperate = 1;
            config.IsPDInLengthBytes = false;
            config.IsPDOutLengthBytes = false;
            config.PDInLength = 0x08;
            config.PDOutLength = 0x08;
            config.MinCycleTime = CycleTimeForEMCTest[baudrate];
            // The top two bits of the cycle time byte give the time base. For example, 0x5d >> 6
            // is 1, while 0x17 and 0x04 both give 0.
            config.MinCycleTimeBase = (IOLCycTimeBase)(config.MinCycleTime >> 6);

            config.Submit();
            config.Download(protocolCommunicator);
            protocolCommunicator.SetEMCMstTesterState(EMCMstTesterState.Init);
        }

        private static void SetEMCMstTesterState(this ProtocolCommunicator protocolCommunicator, EMCMstTesterState state)
        {
            // The payload is five bytes: the state byte followed by four random bytes from a new
            // Random instance on each call.
            List<byte> data = [(byte)state];
            byte[] init = new byte[4];
            new Random().NextBytes(init);
            data.AddRange(init);
            protocolCommunicator.writeIQCommPar(IQPar.IQParDevEMCMstTestMode, data);
        }

        public static void ResetCounters(this ProtocolCommunicator protocolCommunicator)
        {
            // A single zero byte is written to the shared counters parameter.
            protocolCommunicator.writeIQCommPar(IQPar.IQParDevEMCMstTestCounters, [0x00]);
        }

        public static EmcCountersMasterTester ReadCounters(this ProtocolCommunicator protocolCommunicator)
        {
            List<byte> counterData = protocolCommunicator.readIQCommPar(IQPar.IQParDevEMCMstTestCounters);

            // Bytes 0–3 hold the invalid-response counter and bytes 4–7 hold the message-sequence
            // counter, each reversed for BitConverter. A reply shorter than eight bytes makes
            // GetRange throw.
            List<byte> dataInvalidResponse = counterData.GetRange(0, 4);
            dataInvalidResponse.Reverse();
            List<byte> dataMSEQ = counterData.GetRange(4, 4);
            dataMSEQ.Reverse();

            return new EmcCountersMasterTester(dataInvalidResponse, dataMSEQ);
        }
    }
}
