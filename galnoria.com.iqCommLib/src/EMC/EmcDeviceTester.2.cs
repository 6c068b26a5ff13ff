/*
 * Extension methods that run device-side EMC testing on a ProtocolCommunicator by reading and
 * writing IQ parameters. They query product info for EMC support, write the cycle time and
 * expected response, switch the operating mode, zero the four counters and read them back.
 * StartAsDeviceTester writes the operating mode last, after its settings are in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using galnoria.com.IQCommLib;

namespace galnoria.com.iqCommLib.EMC
{
	public static class EmcDeviceTester
	{
		private const byte IQIOperMode_MstEMCTest = 0x09;

		public static bool IsSupported(this ProtocolCommunicator protocolCommunicator)
		{
			GadgetInfo productInfo = new GadgetInfo(protocolCommunicator.readIQCommPar(IQPar.IQParProductInfo));

			return productInfo.IsEmcSupported;
		}

		/// <summary>
		/// BitConverter gives the host's byte order, and reversing it sends the most significant
		/// byte first on little-endian hosts. For example, 1000 is sent as 0x03, 0xE8.
		/// </summary>
		public static void StartAsDeviceTester(this ProtocolCommunicator protocolCommunicator, UInt16 cycleTime, byte expectedResponse)
		{
			protocolCommunicator.writeIQCommPar(IQPar.IQParEMCCycleTime, new List<byte>(BitConverter.GetBytes(cycleTime).Reverse()));
			protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_AvaitedTstRsp, new List<byte>() { expectedResponse });

			// Select Device EMC mode
			protocolCommunicator.writeIQCommPar(IQPar.IQParIQIOperMode, new List<byte>() { IQIOperMode_MstEMCTest });
		}

		public static void ResetCounters(this ProtocolCommunicator protocolCommunicator)
		{
			protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_CKSErrCounter, new List<byte>() { 0, 0 });
			protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_NoRspErrCounter, new List<byte>() { 0, 0 });
			protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_RspErrCounter, new List<byte>() { 0, 0 });
			protocolCommunicator.writeIQCommPar(IQPar.IQParEMC_MseqCounter, new List<byte>() { 0, 0 });
		}

		/// <summary>
		/// List.Reverse flips each reply in place before it reaches BitConverter, turning
		/// most-significant-first data into little-endian order on such hosts. Every reply needs at
		/// least four bytes.
		/// </summary>
		public static EmcCounters ReadCounters(this ProtocolCommunicator protocolCommunicator)
		{
			var emcCKSErrorCounter = protocolCommunicator.readIQCommPar(IQPar.IQParEMC_CKSErrCounter);
			emcCKSErrorCounter.Reverse();

			var emcNoResponseCounter = protocolCommunicator.readIQCommPar(IQPar.IQParEMC_NoRspErrCounter);
			emcNoResponseCounter.Reverse();

			var emcResponseCounter = protocolCommunicator.readIQCommPar(IQPar.IQParEMC_RspErrCounter);
			emcResponseCounter.Reverse();

			var emcMseqCounter = protocolCommunicator.readIQCommPar(IQPar.IQParEMC_MseqCounter);
			emcMseqCounter.Reverse();

            return new EmcCounters(emcCKSErrorCounter, emcNoResponseCounter, emcResponseCounter, emcMseqCounter);
		}
	}
}
