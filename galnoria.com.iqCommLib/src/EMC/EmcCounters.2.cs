/*
 * Holds four 32-bit counter values, each built from its own raw byte list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnoria.com.iqCommLib.EMC
{
	public struct EmcCounters
	{
		public UInt32 ChecksumErrorCounter;
		public UInt32 NoResponseCounter;
		public UInt32 InvalidResponseCounter;
		public UInt32 MseqCounter;

		/// <summary>
		/// Each list must hold at least four bytes, because BitConverter reads the first four in
		/// the host's byte order. Callers therefore reverse received bytes before passing them in.
		/// </summary>
		public EmcCounters(List<byte> errorCounterData, List<byte> noResponseCounterData, List<byte> invalidCounterData, List<byte> mseqCounterData)
		{
			ChecksumErrorCounter = BitConverter.ToUInt32(errorCounterData.ToArray());
			NoResponseCounter = BitConverter.ToUInt32(noResponseCounterData.ToArray());
			InvalidResponseCounter = BitConverter.ToUInt32(invalidCounterData.ToArray());
			MseqCounter = BitConverter.ToUInt32(mseqCounterData.ToArray());
		}
	}
}
