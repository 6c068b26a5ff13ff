using System;
using System.IO;
using galnoria.com.iqCommLib.Utils.IOLink;

namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>
/// Pure G06 framing logic — no I/O. The same bytes work for the blocking
/// TransportClient, the async path, or a test fake.
/// </summary>
public static class G06Frame
{
    /// <summary>The context to be encrypted: transaction id, command, then the context bytes.</summary>
    public static byte[] Plaintext(byte transactionId, Command command, byte[] context)
    {
        // Two leading bytes plus the context; an empty context gives 2 bytes, which PKCS#7 pads to
        // one 16-byte block.
        byte[] plaintext = new byte[2 + context.Length];
        plaintext[0] = transactionId;
        plaintext[1] = (byte)command;
        context.CopyTo(plaintext, 2);
        return plaintext;
    }

    /// <summary>
    /// Builds a complete frame (header + encrypted payload) ready to write to
    /// the transport.
    /// </summary>
    public static byte[] Build(byte[] iv, byte[] ciphertext)
    {
        byte cks;
        byte[] afterCks = [.. iv, .. ciphertext];
        // The check byte covers only IV and ciphertext, not the length field.
        cks = IoLinkCrc.BuildCks(IoLinkCrc.Compute(afterCks));

        // The length field counts the whole frame, e.g. 32 bytes of ciphertext give 19 + 32 = 51.
        var frame = new MessageFrame(
            (ushort)(MessageFrame.HeaderSize + ciphertext.Length),
            cks, iv, ciphertext);

        return frame.ToBytes();
    }

    /// <summary>Reads the 16-bit length field and returns the number of bytes that follow the header to make up the full frame.</summary>
    public static int PayloadLength(byte[] header)
    {
        // Big-endian, matching MessageFrame.ToBytes; a field of 51 yields 51 - 19 = 32 payload
        // bytes.
        int length = (header[0] << 8) | header[1];
        int payloadLength = length - MessageFrame.HeaderSize;
        if (payloadLength < 0)
        {
            throw new InvalidDataException("Frame length field is smaller than the header size.");
        }

        return payloadLength;
    }

    /// <summary>
    /// Parses a complete frame (header + encrypted payload) and verifies its
    /// CRC-6. Throws InvalidDataException on a CRC mismatch.
    /// </summary>
    public static MessageFrame ParseChecked(byte[] frameBytes)
    {
        MessageFrame frame = MessageFrame.FromBytes(frameBytes);
        // The stored check byte is built with BuildCks, so the comparison uses the Crc property,
        // which extracts the CRC part.
        byte expected = IoLinkCrc.Compute([.. frame.Iv, .. frame.EncryptedPayload]);

        if (expected != frame.Crc)
        {
            throw new InvalidDataException(
                $"CRC-6 mismatch: expected 0x{expected:X2}, got 0x{frame.Crc:X2}.");
        }

        return frame;
    }

    /// <summary>
    /// Splits a decrypted response payload into its transaction ID, command,
    /// and trailing context bytes — the inverse of Plaintext. Throws
    /// InvalidDataException if the payload is too short to even contain a
    /// transaction ID and command.
    /// </summary>
    public static (byte TransactionId, Command Command, byte[] Context) SplitPlaintext(byte[] decrypted)
    {
        if (decrypted.Length < 2)
        {
            throw new InvalidDataException(
                "Decrypted response payload too short — missing transaction ID or command.");
        }

        // A 2-byte plaintext yields an empty context array, not an error.
        return (decrypted[0], (Command)decrypted[1], decrypted[2..]);
    }
}
