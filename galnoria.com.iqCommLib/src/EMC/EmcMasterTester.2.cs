/*
 * Runs the master-side EMC test. StartAsMasterTester switches to mode 2, builds and downloads a
 * generic device configuration sized for the chosen baud rate, then writes the Init state.
 * Counters are cleared by writing a single zero byte and are read back as one eight-byte parameter
 * split into two 32-bit values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnoria.com.iqCommLib.DataTypes;
using galnoria.com.IQCommLib;

namespace galnoria.com.iqCommLib.EMC
{
	public struct EmcCountersMasterTester
	{
		public UInt32 InvalidResponseCounter;
		public UInt32 MseqCounter;

		public EmcCountersMasterTester(List<byte> invalidCounterData, List<byte> mseqCounterData)
		{
			InvalidResponseCounter = BitConverter.ToUInt32(invalidCounterData.ToArray());
			MseqCounter = BitConverter.ToUInt32(mseqCounterData.ToArray());
		}
	}


	internal static class EmcMasterTester
	{
      /// <summary>
      /// Only these three baud rates are keyed, so any other value makes the lookup in
      /// StartAsMasterTester throw KeyNotFoundException.
      /// </summary>
      private static readonly Dictionary<IOLBaudrate, byte> CycleTimeForEMCTest = new Dictionary<IOLBaudrate, byte>()
      {
          { IOLBaudrate.COM3, 4 },
          { IOLBaudrate.COM2, 23 },
          { IOLBaudrate.COM1, 93 },
      };

		enum EMCMstTesterState
		{
			Inactive,
			Init,
			Active
		}

		public static void StartAsMasterTester(this ProtocolCommunicator protocolCommunicator, IOLBaudrate baudrate, byte expectedResponse)
		{
			protocolCommunicator.writeIQCommPar(IQPar.IQParIQIOperMode, new List<byte>() { 2 }); // Preoperate

			// Create IOLDevice and submit it
			GenericDeviceConfig masterTes = new GenericDeviceConfig
      {
          Baudrate = baudrate,
          ODSizePreoperate = 1,
          ODSizeOperate = 1,
          IsPDInLengthBytes = false,
          IsPDOutLengthBytes = false,
          PDInLength = 8, // Per IO-Link 1.1 specification
          PDOutLength = 8, // Per IO-Link 1.1 specification
          MinCycleTime = CycleTimeForEMCTest[baudrate],
      };
      // The upper bits of the cycle time pick the base: 4 and 23 give 0, and 93 gives 1.
      masterTes.MinCycleTimeBase = (IOLCycTimeBase)(masterTes.MinCycleTime >> 6);
      masterTes.Submit();
			masterTes.Download(protocolCommunicator);

			protocolCommunicator.SetEMCMstTesterState(EmcMasterTester.EMCMstTesterState.Init);
		}

		/// <summary>
		/// The payload is the state byte (Init is 1) followed by four random bytes from a new
		/// Random.
		/// </summary>
		private static void SetEMCMstTesterState(this ProtocolCommunicator protocolCommunicator, EmcMasterTester.EMCMstTesterState state)
		{
			List<byte> emcMstTestMode = new List<byte>() { (byte)state };
			byte[] randomSeed = new byte[4];
			new Random().NextBytes(randomSeed);
			emcMstTestMode.AddRange(randomSeed);

			protocolCommunicator.writeIQCommPar(IQPar.IQParDevEMCMstTestMode, emcMstTestMode);
		}

		public static void ResetCounters(this ProtocolCommunicator protocolCommunicator)
		{
			List<byte> counters = new List<byte> { 0 };
			protocolCommunicator.writeIQCommPar(IQPar.IQParDevEMCMstTestCounters, counters);
		}

		/// <summary>
		/// Bytes 0 to 3 become InvalidResponseCounter and bytes 4 to 7 become MseqCounter, each
		/// reversed first. A reply shorter than eight bytes makes GetRange throw.
		/// </summary>
		public static EmcCountersMasterTester ReadCounters(this ProtocolCommunicator protocolCommunicator)
		{
			var counters = protocolCommunicator.readIQCommPar(IQPar.IQParDevEMCMstTestCounters);

			var counter = counters.GetRange(0, 4);
			counter.Reverse();
			var error = counters.GetRange(4, 4);
			error.Reverse();

			return new EmcCountersMasterTester(counter, error);
		}
	}
}
