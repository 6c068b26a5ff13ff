using galnoria.com.iqCommLib.Utils.IOLink;

namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>
/// OSS#01 §2.3.4.15 frame helpers, shared by <see cref="TransportClient"/> and
/// <see cref="AsyncG06Transport"/>.
/// </summary>
public static class G06Frame
{
    /// <summary>Plaintext = transaction ID + command + context.</summary>
    public static byte[] Plaintext(byte transactionId, Command command, byte[] context)
    {
        // Two leading bytes hold ID and command; an empty context gives a 2-byte plaintext, which
        // PKCS7 pads to one 16-byte block.
        var plaintext = new byte[2 + context.Length];
        plaintext[0] = transactionId;
        plaintext[1] = (byte)command;
        context.CopyTo(plaintext, 2);

        return plaintext;
    }

    /// <summary>
    /// Builds the outgoing frame: CKS = iolinkCrc(IV||ciphertext),
    /// Length = header size + ciphertext length.
    /// </summary>
    public static byte[] Build(byte[] iv, byte[] ciphertext)
    {
        var iolink = new byte[iv.Length + ciphertext.Length];
        iv.CopyTo(iolink, 0);
        ciphertext.CopyTo(iolink, iv.Length);

        // The CRC covers IV and ciphertext only, not the Length field; ParseChecked recomputes it
        // over the same bytes in the same order.
        var cks = IoLinkCrc.BuildCks(IoLinkCrc.Compute(iolink));
        return new MessageFrame((ushort)(MessageFrame.HeaderSize + ciphertext.Length), cks, iv, ciphertext)
            .ToBytes();
    }

    /// <summary>Ciphertext length according to the Length field of the header.</summary>
    public static int PayloadLength(byte[] header)
    {
        // The cast yields 0..65535 before the subtraction, so the result is an int and can go
        // negative; e.g. 0x00 0x23 gives 35 - 19 = 16.
        var length = (ushort)((header[0] << 8) | header[1]) - MessageFrame.HeaderSize;
        if (length < 0)
            throw new InvalidDataException("Frame length field is smaller than the header size.");

        return length;
    }

    /// <summary>Parses a frame and checks the CRC in the Cks field.</summary>
    public static MessageFrame ParseChecked(byte[] frameBytes)
    {
        var frame = MessageFrame.FromBytes(frameBytes);

        var data = new byte[frame.Iv.Length + frame.EncryptedPayload.Length];
        frame.Iv.CopyTo(data, 0);
        frame.EncryptedPayload.CopyTo(data, frame.Iv.Length);
        var computedCrc = IoLinkCrc.Compute(data);
        if (computedCrc != frame.Crc)
        {
            throw new InvalidDataException(
                $"CRC-6 mismatch: expected 0x{computedCrc:X2}, got 0x{frame.Crc:X2}.");
        }

        return frame;
    }

    /// <summary>Extracts transaction ID, command and context from the decrypted payload.</summary>
    public static (byte id, Command command, byte[] context) SplitPlaintext(byte[] decrypted)
    {
        if (decrypted.Length < 2)
            throw new InvalidDataException("Decrypted response payload too short — missing transaction ID or command.");

        // The range copy returns an empty context when the payload holds only ID and command.
        return (decrypted[0], (Command)decrypted[1], decrypted[2..]);
    }
}
