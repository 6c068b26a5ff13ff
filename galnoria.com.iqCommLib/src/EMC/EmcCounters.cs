/*
 * Holds four unsigned 32-bit error and sequence counters decoded from raw byte lists.
 * EmcDeviceTester.ReadCounters builds it after reversing each byte list it reads.
 */
namespace galnoria.com.iqCommLib.EMC
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public struct EmcCounters
    {
        public uint ChecksumErrorCounter;
        public uint NoResponseCounter;
        public uint InvalidResponseCounter;
        public uint MseqCounter;

        /// <summary>
        /// Each list is read with BitConverter in machine byte order, using its first four bytes. A
        /// list shorter than four bytes makes the conversion throw.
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
