namespace galnoria.com.braroLia.Codec;

/// <summary>
/// Reads and writes the bit slices that make up a process-data value.
///
/// Octets are laid out most-significant bit first, and a value occupies <c>BitLength</c>
/// consecutive bits whose last bit lies bit-offset bits before the end of the stream.
/// Offset <c>0</c> is therefore the lowest bit of the last octet.
/// </summary>
static class BitField
{
    public const int MaxBits = 64;

    /// <summary>The value at <paramref name="bitOffset"/>, right-aligned.</summary>
    public static ulong Read(ReadOnlySpan<byte> data, int bitOffset, int bitLength)
    {
        // The start is counted from the front of the stream: with 2 octets, offset 0 and length 4,
        // the start is 16 - 4 = 12, the low nibble of the last octet.
        var index = StartIndex(data.Length, bitOffset, bitLength);
        var value = 0UL;

        for (var i = 0; i < bitLength; i++)
        {
            var position = index + i;
            // Bit 0 of each octet position is its most significant bit, hence 7 minus the position
            // within the octet.
            var shift = 7 - (position & 7);
            // Bits go in most significant first; 64 iterations fill the ulong exactly.
            value = (value << 1) | (uint)((data[position >> 3] >> shift) & 1);
        }

        return value;
    }

    /// <summary>Writes <paramref name="value"/> right-aligned at <paramref name="bitOffset"/>; other bits are preserved.</summary>
    public static void Write(Span<byte> data, int bitOffset, int bitLength, ulong value)
    {
        var index = StartIndex(data.Length, bitOffset, bitLength);

        for (var i = 0; i < bitLength; i++)
        {
            var position = index + i;
            var shift = 7 - (position & 7);

            // Only the low bitLength bits of the value are written; higher bits are ignored.
            if (((value >> (bitLength - 1 - i)) & 1) != 0)
            {
                data[position >> 3] |= (byte)(1 << shift);
            }
            else
            {
                data[position >> 3] &= (byte)~(1 << shift);
            }
        }
    }

    /// <summary>Sign-extends a right-aligned field of <paramref name="bitLength"/> bits.</summary>
    public static long SignExtend(ulong raw, int bitLength)
    {
        // At 64 bits the raw value already holds the sign, and shifting 1L by 64 would wrap to a
        // shift of 0.
        if (bitLength >= MaxBits)
        {
            return unchecked((long)raw);
        }

        var sign = 1UL << (bitLength - 1);

        if ((raw & sign) == 0)
        {
            return unchecked((long)raw);
        }

        // For 4 bits, raw 0b1010 becomes -6 once the upper bits are filled with ones.
        return unchecked((long)raw | ~((1L << bitLength) - 1L));
    }

    /// <summary>
    /// Rounds up: 12 bits need 2 octets.
    /// </summary>
    public static int ByteLength(int bitLength) => (bitLength + 7) / 8;

    static int StartIndex(int byteCount, int bitOffset, int bitLength)
    {
        if (bitLength is < 1 or > MaxBits)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bitLength),
                bitLength,
                $"Expected 1..{MaxBits} bits.");
        }

        if (bitOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bitOffset), bitOffset, "Must not be negative.");
        }

        // A field that would extend past the first octet gives a negative start, which is rejected
        // below.
        var start = (byteCount * 8) - (bitOffset + bitLength);

        if (start < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bitOffset),
                $"A {bitLength}-bit field at bit offset {bitOffset} does not fit in {byteCount} octet(s).");
        }

        return start;
    }
}
