using galnoria.com.iqCommLib.Utils.IOLink;

namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>OSS#01/#07 command identifiers (1 byte, matching on the response).</summary>
public enum Command : byte
{
    SmiRequest = 0x1,
    ReadSerialNumber = 0x2,
    FirmwareUpdate = 0x3,
    SetLed = 0x4,
    ReadVersion = 0x5,
    ReadTransceiverState = 0x6,
    /// <summary>
    /// Sent by the device in place of the request's command byte when the request fails; the
    /// context then starts with a 2-byte error code.
    /// </summary>
    ErrorResponse = 0xFF
}

/// <summary>
/// Wire layout: bytes 0-1 Length, byte 2 Cks, bytes 3-18 IV, then the encrypted payload.
/// </summary>
public sealed class MessageFrame
{
    // Fixed size of the IV, which is transmitted in the clear before the ciphertext.
    public const int IvSize = 16;

    // Fixed size of the message header: 2 bytes Length + 1 byte Cks + 16 bytes IV.
    public const int HeaderSize = 2 + 1 + IvSize; // 19 bytes

    // Bit in Cks that signals pending events.
    public const byte EventsPendingBit = 0x80;

    // Length = total frame size (header + encrypted payload), big-endian on the wire.
    public ushort Length { get; }

    // Cks = checksum byte built by IoLinkCrc.BuildCks over {IV, payload}.
    public byte Cks { get; }

    // CRC-6 over IV and payload, extracted from Cks (see IoLinkCrc).
    public byte Crc => IoLinkCrc.ExtractCrc(Cks);

    // Set by the master receiver if data is waiting to be transmitted to the master.
    public bool EventsPending => (Cks & 0x80) != 0;

    public byte[] Iv { get; }

    public byte[] EncryptedPayload { get; }

    public MessageFrame(ushort length, byte cks, byte[] iv, byte[] encryptedPayload)
    {
        if (iv.Length != IvSize)
        {
            throw new ArgumentException($"IV must be {IvSize} bytes.", nameof(iv));
        }

        Length = length;
        Cks = cks;
        Iv = iv;
        EncryptedPayload = encryptedPayload;
    }

    public byte[] ToBytes()
    {
        // Length is written as stored and is not recomputed from the payload size.
        var frame = new byte[HeaderSize + EncryptedPayload.Length];

        // Length is big-endian on the wire (network byte order).
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(), Length);

        frame[2] = Cks;
        Iv.CopyTo(frame, 3);
        EncryptedPayload.CopyTo(frame, HeaderSize);

        return frame;
    }

    public static MessageFrame FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            throw new ArgumentException(
                $"Buffer too short to contain a valid frame (need at least {HeaderSize} bytes).",
                nameof(data));
        }

        // Decode Length from its big-endian encoding.
        var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data);
        var cks = data[2];
        var iv = data.Slice(3, IvSize).ToArray();
        // The payload is everything after byte 18, e.g. a 35-byte buffer gives 16 payload bytes.
        var encryptedPayload = data.Slice(HeaderSize).ToArray();

        return new MessageFrame(length, cks, iv, encryptedPayload);
    }
}
