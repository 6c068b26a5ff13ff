/*
 * Sends one SMI request to the device asynchronously and returns the context bytes of its reply.
 * The request is wrapped with transaction id 0 and the SmiRequest command, then encrypted under a
 * fresh random 16-byte IV. It is framed with a checksum and written after pending input is
 * discarded. The reply is read as a fixed 19-byte header and then the payload length that header
 * announces. It is CRC-checked, decrypted and split, and only its context is returned.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using galnoria.com.iqCommLib.Utils.IOLink;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>
/// Async G06 transport. The byte source is injected via IAsyncByteStream.
/// </summary>
public sealed class AsyncG06Transport : IAsyncSmiTransport
{
    private IAsyncByteStream _stream;
    private IAesCbcCipher _cipher;

    /// <summary>Default per-read timeout in milliseconds.</summary>
    public const int DefaultReadTimeoutMs = 5000;

    public AsyncG06Transport(IAsyncByteStream stream, IAesCbcCipher cipher)
    {
        _stream = stream;
        _cipher = cipher;
        // Callers can change the timeout after construction; each ReadExactAsync call reads it at
        // that moment.
        ReadTimeoutMs = DefaultReadTimeoutMs;
    }

    /// <summary>
    /// Per-read timeout in milliseconds.
    /// </summary>
    public int ReadTimeoutMs { get; set; }

    public async Task<byte[]> SendAndReceiveAsync(
        byte clientId, byte[] context, CancellationToken ct)
    {
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        byte[] ciphertext = await _cipher.EncryptAsync(
            iv, G06Frame.Plaintext(0, Command.SmiRequest, context)).ConfigureAwait(false);

        // Stale bytes left from an earlier exchange would otherwise be read as this reply's header
        // and derail the length calculation.
        await _stream.DiscardInputAsync().ConfigureAwait(false);
        await _stream.WriteAsync(G06Frame.Build(iv, ciphertext)).ConfigureAwait(false);

        byte[] header = await _stream.ReadExactAsync(MessageFrame.HeaderSize, ReadTimeoutMs).ConfigureAwait(false);
        // The header's length field counts the header too, so a field of 51 leaves 51 - 19 = 32
        // payload bytes to read.
        byte[] payload = await _stream.ReadExactAsync(G06Frame.PayloadLength(header), ReadTimeoutMs).ConfigureAwait(false);

        var frame = G06Frame.ParseChecked([.. header, .. payload]);
        byte[] decrypted = await _cipher.DecryptAsync(frame.Iv, frame.EncryptedPayload).ConfigureAwait(false);
        // The reply's transaction id and command are dropped here.
        return G06Frame.SplitPlaintext(decrypted).Context;
    }
}
