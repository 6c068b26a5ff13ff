using System;
using System.Collections.Generic;
using galnoria.com.iqCommLib;

namespace galnoria.com.IQCommLib
{
    /// <summary>
    /// Builds and parses the legacy iqLink serial frame:
    ///
    ///   frame = [0x01+data.Count] [checksum|channel] [cmd] [cmd_data...]
    ///   response = [length] [status|channel] [echo+0x80] [response_data...]
    /// </summary>
    public static class LegacyFrame
    {
        /// <summary>
        /// Build a request frame: prepend count, channel, checksum.
        /// Returned array is what gets written to the wire.
        /// </summary>
        public static byte[] Build(IQCommChannel channel, IReadOnlyList<byte> transmitData)
        {
            // Copies the input, so the caller's list is left unchanged, unlike
            // IQEthernet.SendRecv, which inserts into its argument.
            List<byte> data = new List<byte>(transmitData);
            data.Insert(0, (byte)channel);
            data.Insert(0, Convert.ToByte(data.Count));
            // Checksum bits share byte 1 with the channel bits, as in the request layout above.
            data[1] = Convert.ToByte(data[1] | IQComport.get6bitChecksum(data.ToArray()));
            return data.ToArray();
        }

        /// <summary>
        /// Parse a complete response frame (including the leading count byte).
        /// This verifies checksum, channel, command echo, and error codes.
        /// </summary>
        public static List<byte> Parse(byte[] recvBuf, IQCommChannel channel, byte command)
        {
            // The checksum is computed over the whole buffer, length byte included, and must match
            // the low 6 bits of byte 1.
            if ((byte)((uint)recvBuf[1] & 63U) != IQComport.get6bitChecksum(recvBuf))
                throw new IQCommException("response checksum error");
            if ((recvBuf[1] & 192) == 0)
            {
                string description = "";
                // Command 86 means a cached ISDU operation failed. Its error code is taken from
                // bytes 8-9, not from the general error word.
                if (recvBuf[3] == (byte)86)
                {
                    string operation = recvBuf[4] == (byte)1 ? "read" : "write";
                    ushort index = (ushort)((int)recvBuf[5] << 8 & 65280 | (int)recvBuf[6]);
                    byte subIndex = recvBuf[7];
                    ushort errorCode = (ushort)((int)recvBuf[8] << 8 & 65280 | (int)recvBuf[9]);
                    throw new IQCommException(errorCode, "ISDU " + operation + ", index: " + string.Format("{0}", index.ToString()) + ", subindex: " + string.Format("{0}", subIndex.ToString()) + " cached operation failed" + $"with 0x{string.Format("{0:X04}", errorCode)}");
                }
                ushort val;
                if (IQCommErrorCodes.description.ContainsKey(val = (ushort)((int)recvBuf[3] << 8 & 65280 | (int)recvBuf[4])))
                    description += IQCommErrorCodes.description[val];
                throw new IQCommException(val, "IQ comm error 0x" + string.Format("{0:X04}", val) + " (" + description + ")");
            }
            if ((recvBuf[1] & 192) != (byte)channel)
                throw new IQCommException("iq comm channel is not confirmed within response");
            if ((int)recvBuf[2] != (128 | (int)command))
                throw new IQCommException("IQI command confirmation is absent");
            List<byte> recvData = new List<byte>();
            // Runs up to and including index recvBuf[0], because the length byte excludes itself.
            // Example: a length of 5 gives payload indexes 3..5.
            for (int index = 3; index <= (int)recvBuf[0]; ++index)
                recvData.Add(recvBuf[index]);
            return recvData;
        }
    }
}
