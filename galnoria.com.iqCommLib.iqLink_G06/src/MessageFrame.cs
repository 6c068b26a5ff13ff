/*
 * Lays out a G06 frame as a 19-byte header followed by the encrypted payload. The header holds a
 * big-endian 16-bit length, one check byte and a 16-byte IV. ToBytes and FromBytes mirror this
 * layout. The CRC is derived from the check byte on demand.
 */
using System;
using System.Buffers.Binary;
using galnoria.com.iqCommLib.Utils.IOLink;

namespace galnoria.com.iqCommLib.iqLink_G06;

public sealed class MessageFrame
{
    public const int IvSize = 16;
    public const int HeaderSize = 19;

    public ushort Length { get; }
    public byte Cks { get; }
    /// <summary>
    /// The check byte carries the CRC inside it, so it is extracted here rather than stored
    /// separately.
    /// </summary>
    public byte Crc => IoLinkCrc.ExtractCrc(Cks);
    public byte[] Iv { get; }
    public byte[] EncryptedPayload { get; }

    public MessageFrame(ushort length, byte cks, byte[] iv, byte[] encryptedPayload)
    {
        // Only the IV size is enforced, and the length field is stored as given.
        if (iv.Length != IvSize)
            throw new ArgumentException($"IV must be {IvSize} bytes.", nameof(iv));

        Length = length;
        Cks = cks;
        Iv = iv;
        EncryptedPayload = encryptedPayload;
    }

    public byte[] ToBytes()
    {
        // The buffer size comes from the payload, not the Length field. For example, a 32-byte
        // payload gives 51 bytes.
        var result = new byte[HeaderSize + EncryptedPayload.Length];

        BinaryPrimitives.WriteUInt16BigEndian(result, Length);
        result[2] = Cks;
        Iv.CopyTo(result, 3);
        EncryptedPayload.CopyTo(result, HeaderSize);

        return result;
    }

    public static MessageFrame FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new ArgumentException(
                $"Buffer too short to contain a valid frame (need at least {HeaderSize} bytes).",
                nameof(data));

        ushort length = BinaryPrimitives.ReadUInt16BigEndian(data);
        byte crc = data[2];
        byte[] iv = data.Slice(3, IvSize).ToArray();
        // Every byte after the header is taken as payload, without comparing it to the length
        // field.
        byte[] encryptedPayload = data[HeaderSize..].ToArray();

        return new MessageFrame(length, crc, iv, encryptedPayload);
    }
}
