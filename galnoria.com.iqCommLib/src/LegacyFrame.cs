/*
 * Builds and checks the same frames as IQEthernet.SendRecv without any I/O: Build turns a channel
 * and payload into request bytes, and Parse validates a complete received buffer whose byte 0 is
 * the length and returns its data. Both use IQComport.get6bitChecksum for the low six bits of byte
 * 1.
 */
namespace galnoria.com.IQCommLib;

/// <summary>
/// Pure-function and buffer-parse helpers for the iqLink legacy frame format.
/// </summary>
public static class LegacyFrame
{
    /// <summary>
    /// Build a legacy request frame: <c>[length][channel|checksum][command][data...]</c>.
    /// </summary>
    public static byte[] Build(IQCommChannel channel, IReadOnlyList<byte> transmitData)
    {
        // Works on a copy, so unlike IQEthernet.SendRecv the caller's list is left unchanged.
        var transmit = new List<byte>(transmitData);
        transmit.Insert(0, (byte) channel);
        transmit.Insert(0, Convert.ToByte(transmit.Count));
        transmit[1] = Convert.ToByte(transmit[1] | IQComport.get6bitChecksum(transmit.ToArray()));
        return transmit.ToArray();
    }

    /// <summary>
    /// Validate a full received frame and return the data section after the header and
    /// command-confirmation bytes.
    /// </summary>
    /// <remarks>
    /// Throws <see cref="IQCommException"/> for checksum, error, channel, and command
    /// mismatches.
    /// </remarks>
    public static List<byte> Parse(byte[] recvBuf, IQCommChannel channel, byte command)
    {
        if ((byte) (recvBuf[1] & 0x3F) != IQComport.get6bitChecksum(recvBuf))
            throw new IQCommException("response checksum error");

        if ((recvBuf[1] & 0xC0) == 0x00)
        {
            string additionalMessage = "";
            // 0x56 in byte 3 marks a cached ISDU failure whose operation, index, subindex and
            // error code follow in bytes 4 to 9.
            if (recvBuf[3] == 0x56)
            {
                string operation = recvBuf[4] == 0x01 ? "read" : "write";
                ushort index = (ushort) (((recvBuf[5] << 8) & 0xFF00) + recvBuf[6]);
                byte subIndex = recvBuf[7];
                ushort errCode = (ushort) (((recvBuf[8] << 8) & 0xFF00) + recvBuf[9]);
                throw new IQCommException(errCode,
                    "ISDU " + operation + ", index: " + index + ", subindex: " + subIndex +
                    " cached operation failed" +
                    "with 0x" + $"{errCode:X04}");
            }

            // Any other error frame carries its code in bytes 3-4, high byte first.
            ushort commErr = (ushort) (((recvBuf[3] << 8) & 0xFF00) + recvBuf[4]);
            if (IQCommErrorCodes.description.ContainsKey(commErr))
            {
                additionalMessage += IQCommErrorCodes.description[commErr];
            }

            throw new IQCommException(commErr,
                "IQ comm error 0x" + $"{commErr:X04}" + " (" + additionalMessage + ")");
        }

        if ((recvBuf[1] & 0xC0) != (byte) channel)
            throw new IQCommException("iq comm channel is not confirmed within response");

        if (recvBuf[2] != (byte) (0X80 | command))
            throw new IQCommException("IQI command confirmation is absent");

        var recvData = new List<byte>();
        // Data runs from index 3 up to the length in byte 0, not to the array end: a length of 5
        // yields bytes 3, 4 and 5, and bytes beyond that are ignored.
        for (int i = 3; i <= recvBuf[0]; i++)
        {
            recvData.Add(recvBuf[i]);
        }

        return recvData;
    }
}
