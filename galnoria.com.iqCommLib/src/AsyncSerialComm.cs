/*
 * Performs one framed request/response exchange over an IAsyncByteStream. It builds the frame with
 * LegacyFrame, discards stale input, writes, reads a length byte and then that many more bytes
 * (each read limited to 500 ms), and passes the joined packet to LegacyFrame.Parse.
 */
using galnoria.com.iqCommLib.Utils.IOLink;

namespace galnoria.com.IQCommLib;

public sealed class AsyncSerialComm : IAsyncTransmitComm
{
    IAsyncByteStream serialPort;

    public const int ReadTimeoutMs = 500;

    public AsyncSerialComm(IAsyncByteStream stream)
    {
        serialPort = stream;
    }

    public async Task<List<byte>> SendRecvAsync(IQCommChannel channel, List<byte> transmitData)
    {
        var data = LegacyFrame.Build(channel, transmitData);
        await serialPort.DiscardInputAsync().ConfigureAwait(false);
        await serialPort.WriteAsync(data).ConfigureAwait(false);

        var lengthByte = await serialPort.ReadExactAsync(1, ReadTimeoutMs).ConfigureAwait(false);
        // The length byte counts only the bytes after it: a value of 4 reads four more bytes and
        // yields a 5-byte packet.
        var restBytes = await serialPort.ReadExactAsync(lengthByte[0], ReadTimeoutMs).ConfigureAwait(false);
        static byte[] Combine(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            int offset = 0;
            a.CopyTo(result.AsSpan(offset, a.Length));
            offset += a.Length;
            b.CopyTo(result.AsSpan(offset, b.Length));
            offset += b.Length;
            return result;
        }

        byte[] responsePacket = Combine(lengthByte, restBytes);
        return LegacyFrame.Parse(responsePacket, channel, data[2]);
    }
}
