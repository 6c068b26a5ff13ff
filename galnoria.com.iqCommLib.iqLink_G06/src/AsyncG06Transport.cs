using galnoria.com.iqCommLib.Utils.IOLink;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>
/// Asynchronous OSS#07 transceiver (SMI), built on the same G06 framing as the synchronous
/// <see cref="TransportClient"/>.
///
/// SMI requests carry transaction ID 0, exactly as kept for compatibility; every other
/// command advances a transaction ID that is verified against the response.
/// </summary>
public sealed class AsyncG06Transport : IAsyncSmiTransport
{
    private readonly IAsyncByteStream _stream;
    private readonly IAesCbcCipher _cipher;

    /// <summary>Default response timeout.</summary>
    public const int DefaultReadTimeoutMs = 5000;

    private byte _transactionId;

    public AsyncG06Transport(IAsyncByteStream stream, IAesCbcCipher cipher)
    {
        _stream = stream;
        _cipher = cipher;
        ReadTimeoutMs = DefaultReadTimeoutMs;
    }

    /// <summary>Response timeout; 5000 ms by default.</summary>
    public int ReadTimeoutMs { get; set; }

    /// <summary>Events-pending flag of the last received response frame.</summary>
    public bool EventsPending { get; private set; }

    /// <inheritdoc />
    public async Task<byte[]> SendAndReceiveAsync(byte clientId, byte[] context, CancellationToken ct)
    {
        // SMI exchanges always use ID 0, and neither the ID nor the command of the reply is
        // compared.
        var (_, _, response) = await ExchangeAsync(0, Command.SmiRequest, context).ConfigureAwait(false);
        return response;
    }

    /// <summary>Sends a non-SMI master command and returns its response payload.</summary>
    public async Task<byte[]> SendReceiveCommandAsync(Command command, byte[] context)
    {
        // The ID is taken before incrementing; byte arithmetic wraps 255 back to 0, so IDs repeat
        // every 256 commands.
        var transactionId = _transactionId;
        _transactionId++;

        var (respId, respCommand, response) =
            await ExchangeAsync(transactionId, command, context).ConfigureAwait(false);

        if (respId != transactionId)
            throw new InvalidDataException(
                $"Transaction ID mismatch for {command}: sent 0x{transactionId:X2}, " +
                $"received 0x{respId:X2}.");

        // Checked before the command comparison because an error reply carries 0xFF instead of the
        // sent command byte.
        if (respCommand == Command.ErrorResponse)
        {
            if (response.Length < 2)
                throw new InvalidDataException(
                    $"{command} failed, but the error response carries {response.Length} " +
                    "bytes instead of a 2-byte error code.");

            // Big-endian: bytes 0x12 0x34 give error code 0x1234.
            var errorCode = (response[0] << 8) | response[1];
            throw new InvalidDataException($"{command} failed with device error code 0x{errorCode:X4}.");
        }

        if (respCommand != command)
            throw new InvalidDataException(
                $"Command mismatch: sent {command} (0x{(byte)command:X2}), " +
                $"received 0x{(byte)respCommand:X2}.");

        return response;
    }

    /// <summary>Reads the master's 16-byte serial number.</summary>
    public async Task<byte[]> ReadSerialNumberAsync()
    {
        var response = await SendReceiveCommandAsync(Command.ReadSerialNumber, Array.Empty<byte>())
            .ConfigureAwait(false);

        if (response.Length != TransportClient.SerialNumberSize)
            throw new InvalidDataException(
                $"Serial number must be {TransportClient.SerialNumberSize} bytes, but {response.Length} were returned.");

        return response;
    }

    /// <summary>Reads the master's 4-byte firmware version.</summary>
    public async Task<byte[]> ReadVersionAsync()
    {
        var response = await SendReceiveCommandAsync(Command.ReadVersion, Array.Empty<byte>())
            .ConfigureAwait(false);

        if (response.Length != G06MasterInfo.VersionSize)
            throw new InvalidDataException(
                $"Firmware version must be {G06MasterInfo.VersionSize} bytes, but {response.Length} were returned.");

        return response;
    }

    /// <summary>
    /// Performs a request/response exchange: writes the frame and reads the complete response
    /// frame (19-byte header + encrypted payload, length according to the Length field).
    /// </summary>
    private async Task<(byte id, Command command, byte[] response)> ExchangeAsync(
        byte transactionId, Command command, byte[] context)
    {
        // Cleared before sending so that a failed exchange leaves the flag false rather than
        // stale.
        EventsPending = false; // cleared on receipt

        // A fresh random 16-byte IV per frame; MessageFrame rejects any other size.
        var iv = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var ciphertext = await _cipher.EncryptAsync(iv, G06Frame.Plaintext(transactionId, command, context))
            .ConfigureAwait(false);

        // Stale input is dropped before writing so the next header read starts at this request's
        // response.
        await _stream.DiscardInputAsync().ConfigureAwait(false);
        var frame = G06Frame.Build(iv, ciphertext);
        await _stream.WriteAsync(frame).ConfigureAwait(false);

        var header = await _stream.ReadExactAsync(MessageFrame.HeaderSize, ReadTimeoutMs).ConfigureAwait(false);
        // The payload size is known only after the header's Length field has been read.
        var payload = await _stream.ReadExactAsync(G06Frame.PayloadLength(header), ReadTimeoutMs)
            .ConfigureAwait(false);

        var response = G06Frame.ParseChecked(header.Concat(payload).ToArray());
        EventsPending = response.EventsPending;

        // The CRC has already been verified at this point, so a corrupted frame fails with
        // InvalidDataException before any decryption.
        var decrypted = await _cipher.DecryptAsync(response.Iv, response.EncryptedPayload).ConfigureAwait(false);
        return G06Frame.SplitPlaintext(decrypted);
    }
}
