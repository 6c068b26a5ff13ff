/*
 * Computes the 6-bit IO-Link checksum over a byte array by XOR-folding every byte into one seed
 * byte, then compressing those 8 bits into 6 with fixed XOR and bit picks; Compute adapts spans,
 * and BuildCks and ExtractCrc keep only the low six bits.
 */
using System.Linq;
using System;

namespace galnoria.com.iqCommLib.Utils.IOLink;

// IO-Link CRC reference functions — IO-Link Interface and System Specification V1.1.3,
// Annex B.1.1.
public static class IoLinkCrc
{
    private const byte Polynomial = 0x17;
    private const byte InitValue = 0x52;
    private const byte CrcMask = 0x3F;

    private static readonly byte[] Table = BuildTable();

    private static byte[] BuildTable()
    {
        var t = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            int x = i << 2;
            for (int j = 0; j < 8; j++)
            {
                x = (x & 0x80) != 0 ? ((x << 1) ^ 0x5C) : (x << 1);
            }
            t[i] = (byte)((x >> 2) & CrcMask);
        }
        return t;
    }

    public static byte get6bitChecksum(byte[] data)
    {
        int len = data.Length;
        byte crc = InitValue;
        int pos = 0;
        while (len > 0)
        {
            crc ^= data[pos];
            pos++;
            len--;
        }

        // Worked example for an empty array: crc stays 0x52, sc1 becomes 0x6E, sc2 becomes 0x7B,
        // and the picked bits give 0x20|0x08|0x04|0x01 = 0x2D.
        byte sc1 = (byte)((crc ^ (crc << 4)) & 0xFF);
        sc1 ^= (byte)((sc1 >> 2) & 0xFF);
        byte sc2 = (byte)((crc ^ (crc >> 1)) & 0xFF);
        // Bits 5..4 come from sc1, and bits 3..0 from sc2 bits 6, 4, 2 and 0, so the result is
        // always at most 0x3F.
        return (byte)((sc1 & 0x30)
            | ((sc2 & 0x40) >> 3)
            | ((sc2 & 0x10) >> 2)
            | ((sc2 & 0x04) >> 1)
            | (sc2 & 0x01));
    }

    public static byte Compute(ReadOnlySpan<byte> data) => get6bitChecksum(data.ToArray());
    public static byte BuildCks(byte crc6) => (byte)(crc6 & 0x3F);
    public static byte ExtractCrc(byte cks) => (byte)(cks & 0x3F);
}
