/*
 * Computes the 6-bit IO-Link checksum by XORing every data byte into a fixed seed, then folding
 * those eight bits down to six; the two mask helpers keep only the low six bits of a byte.
 */
namespace galnoria.com.iqCommLib.Utils.IOLink;

public static class IoLinkCrc
{
    private const byte Polynomial = 0b10111;
    private const byte InitValue = 0b1010010;
    private const byte CrcMask = 0b111111;

    private static readonly byte[] Table = BuildTable();

    private static byte[] BuildTable()
    {
        byte[] table = new byte[256];
        for (int crc = 0; crc < 256; crc++)
        {
            int r = crc << 2;
            for (int b = 0; b < 8; b++)
            {
                if ((r & 0x80) != 0)
                    r = (r << 1) ^ 0x5C;
                else
                    r = r << 1;
            }
            table[crc] = (byte)((r >> 2) & CrcMask);
        }

        return table;
    }

    /// <summary>
    /// 6-bit checksum: seed 0b1010010, each data byte XORed in, then the
    /// result is folded down to six bits.
    /// </summary>
    public static byte get6bitChecksum(byte[] data)
    {
        byte checksum = InitValue;
        int iLength;

        int iArray = 0;
        // Null data throws here on data.Length; empty data leaves the seed unchanged.
        for (iLength = data.Length; iLength > 0; iLength--)
        {
            checksum ^= data[iArray];
            iArray++;
        }

        // After these two steps, bit 5 is the parity of checksum bits 7, 5, 3 and 1, and bit 4 is
        // the parity of bits 6, 4, 2 and 0; bvC pairs neighbours, so output bits 3 to 0 are bits
        // 7^6, 5^4, 3^2 and 1^0. Empty input gives 0b1010010, which yields 0b101111.
        byte bvB = (byte)(checksum ^ (checksum << 4));
        bvB ^= (byte)(bvB >> 2);

        byte bvC = (byte)(checksum ^ (checksum >> 1));

        return (byte)((bvB & 0b110000) | ((bvC & 0b1000000) >> 3) |
                      (bvC & 0b00010000) >> 2 | (bvC & 0b00000100) >> 1 | (bvC & 0b1));
    }

    /// <summary>
    /// 6-bit checksum over the given bytes; same algorithm as get6bitChecksum.
    /// </summary>
    public static byte Compute(ReadOnlySpan<byte> data) => get6bitChecksum(data.ToArray());

    /// <summary>
    /// Drops the top two bits, so any input ends up in the range 0 to 63.
    /// </summary>
    public static byte BuildCks(byte crc6) => (byte)(crc6 & CrcMask);

    public static byte ExtractCrc(byte cks) => (byte)(cks & CrcMask);
}
