using galnoria.com.iqCommLib.Utils.IOLink;
using static galnoria.com.IQCommLib.LegacyFrame;

namespace galnoria.com.IQCommLib;

/// <summary>
/// Async COM backend for the legacy IQ Interface frames,
/// built on <see cref="IAsyncByteStream"/>.
/// </summary>
public sealed class AsyncSerialComm : IAsyncTransmitComm
{
    /// <summary>
    /// Each call discards input, writes one frame, then reads one length byte and that many payload
    /// bytes.
    /// </summary>
    readonly IAsyncByteStream bl;

    public const int ReadTimeoutMs = 500;

    public AsyncSerialComm(IAsyncByteStream stream)
    {
        bl = stream;
    }

    public async Task<List<byte>> SendRecvAsync(IQCommChannel channel,
        List<byte> transmitData)
    {
        // The frame's third byte is passed to Parse later so the reply can be matched to this
        // request.
        var sendBuffer = Build(channel, transmitData);

        /* Discard any stale receive bytes before transmitting */
        await bl.DiscardInputAsync().ConfigureAwait(false);

        await bl.WriteAsync(sendBuffer).ConfigureAwait(false);

        /* Receive the response header - length */
        var length = await bl.ReadExactAsync(1, ReadTimeoutMs)
            .ConfigureAwait(false);

        /* Receive the response payload */
        var payload = await bl.ReadExactAsync(length[0], ReadTimeoutMs)
            .ConfigureAwait(false);

        // Rebuilds the frame as length byte plus payload, since Parse expects the length at index
        // 0.
        var frame = new byte[length.Length + payload.Length];
        var write = 0;
        length.CopyTo(frame.AsSpan(write, length.Length));
        write += length.Length;
        payload.CopyTo(frame.AsSpan(write, payload.Length));

        return Parse(frame, channel, sendBuffer[2]);
    }
}
