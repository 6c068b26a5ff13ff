/*
 * Extension methods on ProtocolCommunicator that check whether the unit supports the test, put it
 * into the test operating mode, and clear or read its four counters. StartAsDeviceTester writes
 * the cycle time and expected response before it writes the operating mode, so both are in place
 * when the mode changes. ReadCounters reads each counter as its own parameter and hands the bytes
 * to EmcCounters. Every call goes straight to readIQCommPar or writeIQCommPar, and this class
 * keeps no state between calls.
 */
namespace galnoria.com.iqCommLib.EMC
{
    using galnoria.com.IQCommLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public static class EmcDeviceTester
    {
        /// <summary>
        /// Operating-mode value that StartAsDeviceTester writes to IQParIQIOperMode to start the
        /// test.
        /// </summary>
        const byte IQIOperMode_MstEMCTest = 9;

        public static bool IsSupported(this ProtocolCommunicator protocolCommunicator)
        {
            // Support is decided only by the EMC flag that GadgetInfo parses from the product info
            // parameter.
            GadgetInfo gadgetInfo = new GadgetInfo(protocolCommunicator.readIQCommPar(IQPar.IQParProductInfo));
            return gadgetInfo.IsEmcSupported;
        }

        public static void StartAsDeviceTester(this ProtocolCommunicator protocolCommunicator, ushort cycleTime, byte expectedResponse)
        {
            // GetBytes returns the bytes in machine order, and reversing them sends big-endian on
            // little-endian hardware. For example, 1000 (0x03E8) is sent as [0x03, 0xE8].
            protocolCommunicator.writeIQCommPar(IQPar.IQParEMCCycleTime, new List<byte>(BitConverter.GetBytes(cycleTime).Reverse()));
            protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_AvaitedTstRsp, [expectedResponse]);
            protocolCommunicator.writeIQCommPar(IQPar.IQParIQIOperMode, [IQIOperMode_MstEMCTest]);
        }

        public static void ResetCounters(this ProtocolCommunicator protocolCommunicator)
        {
            // Each of the four counters is cleared by writing two zero bytes.
            protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_CKSErrCounter, [0x00, 0x00]);
            protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_NoRspErrCounter, [0x00, 0x00]);
            protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_RspErrCounter, [0x00, 0x00]);
            protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_MseqCounter, [0x00, 0x00]);
        }

        public static EmcCounters ReadCounters(this ProtocolCommunicator protocolCommunicator)
        {
            List<byte> dataChecksumError = protocolCommunicator.readIQCommPar(IQPar.IQParEMC_CKSErrCounter);
            // The list is reversed in place so that BitConverter in EmcCounters reads a big-endian
            // reply correctly on little-endian hardware. For example, [0x00, 0x00, 0x01, 0x02]
            // becomes [0x02, 0x01, 0x00, 0x00], which reads as 258.
            dataChecksumError.Reverse();
            List<byte> dataNoResponse = protocolCommunicator.readIQCommPar(IQPar.IQParEMC_NoRspErrCounter);
            dataNoResponse.Reverse();
            List<byte> dataInvalidResponse = protocolCommunicator.readIQCommPar(IQPar.IQParEMC_RspErrCounter);
            dataInvalidResponse.Reverse();
            List<byte> dataMSEQ = protocolCommunicator.readIQCommPar(IQPar.IQParEMC_MseqCounter);
            dataMSEQ.Reverse();

            return new EmcCounters(dataChecksumError, dataNoResponse, dataInvalidResponse, dataMSEQ);
        }

    }
}
