using System.Text;
using galnoria.com.braroLia.Model;

namespace galnoria.com.braroLia.Codec;

/// <summary>
/// Decodes and encodes one item of process data - the datatype-shaped
/// counterpart of a port's bytes.
/// </summary>
public static class IoddValueCodec
{
    /// <summary>
    /// The whole octets a datatype spans in process data.
    /// </summary>
    public static int ByteLength(IoddDatatype type) => type switch
    {
        IoddStringType { FixedLength: var n } => n,
        IoddOctetStringType { FixedLength: var n } => n,
        IoddArrayType a => BitField.ByteLength(
            a.Count * a.Element.BitLength),
        _ => BitField.ByteLength(type.BitLength),
    };

    /// <summary>
    /// The bit offset of one element within an array.
    /// </summary>
    /// <remarks>
    /// Indexing runs outward from the datum: element 1 ends at the array's
    /// last bit.
    /// </remarks>
    public static int ArrayElementBitOffset(IoddArrayType array, int subindex)
        => (array.Count - subindex) * array.Element.BitLength;

    /// <summary>
    /// Decodes a whole port datum, fixed-length text included. A string is
    /// decoded from at most the octets its type declares; an array given
    /// fewer octets than its type names decodes the whole elements they
    /// contain. Everything else takes <see cref="DecodeAt"/>.
    /// </summary>
    public static IoddValue Decode(ReadOnlySpan<byte> data, IoddDatatype type)
    {
        // Only a whole datum may arrive short or long; DecodeAt below assumes the span already
        // spans every field it reads.
        switch (type)
        {
            // A text case's own encoding, never its supertype's.
            case IoddStringType s:
                // A string field longer than the datum is read from what is there; a shorter slice
                // is never an error here.
                return new IoddStringValue(
                    DecodeText(data[..Math.Min(data.Length, s.FixedLength)],
                        s.Encoding));
            case IoddOctetStringType o:
                // Octet strings keep the datum as given, so a datum of another length than
                // FixedLength passes through unchanged.
                return new IoddOctetsValue(data.ToArray());
            case IoddTimeType:
            case IoddTimeSpanType:
                // Time values are shown as ASCII text, not converted to a date or duration.
                return new IoddStringValue(
                    DecodeText(data, StringEncoding.Ascii));
            case IoddProcessDataUnionType u:
                // The union's member is not known from the datum itself.
                return new IoddOctetsValue(data.ToArray());
            // A zero-bit element would divide by zero below, so such arrays fall through to the
            // default case.
            case IoddArrayType a when a.Element.BitLength > 0:
            {
                int whole = ByteLength(a);
                // Extra octets beyond the array are dropped from the end; only the leading whole
                // octets are decoded.
                if (data.Length >= whole)
                    return DecodeAt(data[..whole], a, 0);
                // Counts whole elements only: with 3 octets and 16-bit elements, 24 / 16 gives 1
                // element, and the spare 8 bits are ignored.
                int count = data.Length * 8 / a.Element.BitLength;
                if (count == 0)
                    throw new IoddCodecException(
                        $"{data.Length} octet(s) is short of one "
                        + $"{a.Element.BitLength}-bit array element.");
                // The shorter copy keeps element 1 at the last bit, so the surviving elements keep
                // their positions counted from the datum's end.
                var shorter = a with { Count = count };
                return DecodeAt(data[..ByteLength(shorter)], shorter, 0);
            }
            // References must be replaced by their target type before decoding, since their size
            // and layout are not known here.
            case IoddDatatypeRef r:
                throw new IoddCodecException(
                    $"Datatype reference '{r.DatatypeId}' was not resolved. "
                    + "Run IoddResolver first.");
            default:
                // Decode from a copy sized to the type's whole octets.
                int n = ByteLength(type);
                // A type with no octet length cannot be padded, so its bytes are handed back raw.
                if (n == 0) return new IoddOctetsValue(data.ToArray());
                // The stack buffer is sized by the type, which keeps DecodeAt from reading past a
                // short datum.
                Span<byte> padded = stackalloc byte[n];
                // A short datum is right-aligned, so its low-order bits, counted from the datum's
                // end, keep their offsets.
                Normalize(data, padded);
                return DecodeAt(padded, type, 0);
        }
    }

    /// <summary>
    /// The value a datatype holds within a datum, at a bit offset.
    /// </summary>
    /// <remarks>
    /// A text case keeps the text as decoded, without trailing NUL and space
    /// padding. A record or an array sees every member or element whole.
    /// </remarks>
    public static IoddValue DecodeAt(
        ReadOnlySpan<byte> data, IoddDatatype type, int bitOffset)
    {
        switch (type)
        {
            case IoddBooleanType:
                // Any nonzero bit reads as true; only one bit is ever examined.
                return new IoddBooleanValue(BitField.Read(data, bitOffset, 1) != 0);
            case IoddUIntegerType t:
                return new IoddUIntegerValue(
                    BitField.Read(data, bitOffset, t.Bits));
            case IoddIntegerType t:
                // The raw field is unsigned, so the top bit of the t.Bits-wide field must be
                // spread up to make negatives: 8 bits of 0xFF give -1.
                return new IoddIntegerValue(
                    BitField.SignExtend(
                        BitField.Read(data, bitOffset, t.Bits), t.Bits));
            case IoddFloat32Type:
                // The 32 bits are reinterpreted as IEEE 754 single precision, not converted
                // numerically.
                return new IoddFloatValue(BitConverter.Int32BitsToSingle(
                    (int)BitField.Read(data, bitOffset, 32)));
            case IoddStringType t:
                return new IoddStringValue(
                    DecodeText(ByteSlice(data, bitOffset,
                        t.FixedLength * 8), t.Encoding));
            case IoddOctetStringType t:
                return new IoddOctetsValue(
                    ByteSlice(data, bitOffset, t.FixedLength * 8).ToArray());
            // Reads the whole span, ignoring bitOffset, so this only fits a datum holding just the
            // time value.
            case IoddTimeType or IoddTimeSpanType:
                return new IoddStringValue(
                    DecodeText(data, StringEncoding.Ascii));
            case IoddRecordType t:
            {
                // Keyed by subindex; a duplicate subindex in the type keeps only the last member
                // decoded.
                var items = new Dictionary<byte, IoddValue>();
                foreach (var item in t.Items)
                    items[item.Subindex] = DecodeAt(
                        data, item.Datatype, bitOffset + item.BitOffset);
                return new IoddRecordValue(items);
            }
            case IoddArrayType t:
            {
                var items = new List<IoddValue>(t.Count);
                // Element offsets come from ArrayElementBitOffset, so element 1 ends at the
                // array's last bit and higher subindexes move toward the front.
                for (int i = 1; i <= t.Count; i++)
                    items.Add(DecodeAt(data, t.Element,
                        bitOffset + ArrayElementBitOffset(t, i)));
                return new IoddArrayValue(items);
            }
            case IoddDatatypeRef r:
                throw new IoddCodecException(
                    $"Datatype reference '{r.DatatypeId}' was not resolved. "
                    + "Run IoddResolver first.");
            default:
                throw new IoddCodecException(
                    $"Cannot decode {type.GetType().Name}.");
        }
    }

    /// <summary>Encodes a value into a whole port datum.</summary>
    /// <remarks>The datum's <see cref="ByteLength"/>, never one byte less or more.</remarks>
    public static byte[] Encode(IoddValue value, IoddDatatype type)
    {
        int n = ByteLength(type);
        // Without a fixed size the value's own bytes become the datum; other kinds of value cannot
        // be sized and are rejected.
        if (n == 0)
        {
            return value switch
            {
                IoddOctetsValue o => o.Value,
                IoddStringValue s => Encoding.ASCII.GetBytes(s.Value),
                _ => throw new IoddCodecException(
                    $"Cannot size a value of {type.GetType().Name}."),
            };
        }
        // A fresh zeroed buffer means bits the type does not reach are zero in the result.
        var bytes = new byte[n];
        EncodeInto(bytes, value, type, 0);
        return bytes;
    }

    /// <summary>
    /// Encodes a value over a datum's octets.
    /// </summary>
    /// <remarks>
    /// Bits the datatype does not reach are left as they were. A record's
    /// value supplies only the members it names - omitted members keep
    /// their bits.
    /// </remarks>
    public static void EncodeInto(
        Span<byte> data, IoddValue value, IoddDatatype type, int bitOffset)
    {
        switch (type)
        {
            case IoddBooleanType:
                // Writes over existing bits, leaving neighbours untouched, which lets several
                // fields share an octet.
                BitField.Write(data, bitOffset, 1,
                    Expect<IoddBooleanValue>(value, type).Value ? 1UL : 0UL);
                break;
            case IoddUIntegerType t:
                // Values wider than t.Bits rely on BitField.Write to limit the field; no range
                // check happens here.
                BitField.Write(data, bitOffset, t.Bits,
                    ToUnsigned(value, type));
                break;
            case IoddIntegerType t:
                BitField.Write(data, bitOffset, t.Bits,
                    Mask(ToSigned(value, type), t.Bits));
                break;
            case IoddFloat32Type:
                BitField.Write(data, bitOffset, 32, (uint)
                    BitConverter.SingleToInt32Bits(
                        Expect<IoddFloatValue>(value, type).Value));
                break;
            case IoddStringType t:
                // The field is cleared first, so text shorter than the
                // field is right-filled with zeros.
                WriteBytes(data, bitOffset, t.FixedLength,
                    EncodeText(Expect<IoddStringValue>(value, type).Value,
                        t.Encoding, t.FixedLength));
                break;
            case IoddOctetStringType t:
                // Octets longer than the field are cut, and shorter ones leave the field's tail
                // zeroed, with no error either way.
                WriteBytes(data, bitOffset, t.FixedLength,
                    Expect<IoddOctetsValue>(value, type).Value);
                break;
            case IoddRecordType t:
            {
                var rec = Expect<IoddRecordValue>(value, type);
                // A record's value supplies only the members it names;
                // omitted members keep their octets.
                foreach (var item in t.Items)
                    if (rec[item.Subindex] is { } v)
                        EncodeInto(
                            data, v, item.Datatype, bitOffset + item.BitOffset);
                break;
            }
            case IoddArrayType t:
            {
                var items = Expect<IoddArrayValue>(value, type).Items;
                // Extra elements in the value are ignored, and missing ones keep the datum's bits
                // for those subindexes.
                for (int i = 1; i <= Math.Min(t.Count, items.Count); i++)
                    EncodeInto(data, items[i - 1], t.Element,
                        bitOffset + ArrayElementBitOffset(t, i));
                break;
            }
            default:
                throw new IoddCodecException(
                    $"Cannot encode {type.GetType().Name}.");
        }
    }

    /// <summary>
    /// Copies an octet run into a zeroed buffer. A longer run is cut to its
    /// leading octets; a shorter one lands at the buffer's end.
    /// </summary>
    private static void Normalize(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        // Clearing first makes any gap left by a short source zero.
        destination.Clear();
        if (source.Length >= destination.Length)
            source[..destination.Length].CopyTo(destination);
        else
            source.CopyTo(destination[^source.Length..]);
    }

    /// <summary>
    /// The whole octets of a field <paramref name="bitLength"/> bits wide at
    /// <paramref name="bitOffset"/>, the offset counted from the datum's last bit.
    /// </summary>
    private static ReadOnlySpan<byte> ByteSlice(
        ReadOnlySpan<byte> data, int bitOffset, int bitLength)
    {
        // Counts the bits after the field; offsets run from the datum's end, so this gives where
        // the field starts from the front.
        int rest = data.Length * 8 - (bitOffset + bitLength);
        // The field must start on an octet boundary and end inside the datum, or no whole-octet
        // slice exists.
        if (rest < 0 || rest % 8 != 0 || bitLength % 8 != 0)
            throw new IoddCodecException(
                $"A {bitLength}-bit string or octet field at bit offset {bitOffset} is not octet aligned "
                + $"within {data.Length} octet(s).");
        // For 4 octets, offset 8 and length 16: rest is 32 - 24 = 8, so the slice is octets 1 and
        // 2.
        return data.Slice(rest / 8, bitLength / 8);
    }

    /// <summary>
    /// Clears a field of <paramref name="byteLength"/> octets at
    /// <paramref name="bitOffset"/> and copies as much of
    /// <paramref name="source"/> into it as fits, left-aligned.
    /// </summary>
    private static void WriteBytes(
        Span<byte> data, int bitOffset, int byteLength, ReadOnlySpan<byte> source)
    {
        // Same back-to-front offset arithmetic as ByteSlice, in octets.
        int rest = data.Length * 8 - (bitOffset + byteLength * 8);
        if (rest < 0 || rest % 8 != 0)
            throw new IoddCodecException(
                $"A {byteLength}-octet field at bit offset {bitOffset} is not octet aligned "
                + $"within {data.Length} octet(s).");
        var field = data.Slice(rest / 8, byteLength);
        // Clearing before the copy makes shorter text right-filled with zeros, which DecodeText
        // later trims.
        field.Clear();
        source[..Math.Min(source.Length, byteLength)].CopyTo(field);
    }

    /// <summary>
    /// Reads text from a fixed-length region, without the trailing NUL and
    /// space octets it is right-filled with.
    /// </summary>
    private static string DecodeText(
        ReadOnlySpan<byte> data, StringEncoding encoding)
    {
        string text = encoding == StringEncoding.Ascii
            ? Encoding.ASCII.GetString(data) : Encoding.UTF8.GetString(data);
        // Trims only trailing NUL and space, so leading spaces and inner NULs survive a round
        // trip.
        return text.TrimEnd('\0', ' ');
    }

    /// <summary>
    /// Encodes text for a fixed-length field, rejecting text whose octets
    /// the field cannot hold.
    /// </summary>
    private static byte[] EncodeText(
        string text, StringEncoding encoding, int fixedLength)
    {
        byte[] bytes = encoding == StringEncoding.Ascii
            ? Encoding.ASCII.GetBytes(text) : Encoding.UTF8.GetBytes(text);
        // The length check is on encoded octets, not characters, so UTF-8 text with multibyte
        // characters can fail while a shorter-looking string passes.
        if (bytes.Length > fixedLength)
            throw new IoddCodecException(
                $"Value is {bytes.Length} octets encoded, but the parameter holds {fixedLength}.");
        return bytes;
    }

    /// <summary>Checking what the value holds, in what it is held.</summary>
    private static T Expect<T>(IoddValue value, IoddDatatype type)
        where T : IoddValue
        => value as T ?? throw new IoddCodecException(
            $"{type.GetType().Name} needs a {typeof(T).Name}, "
            + $"got {value.GetType().Name}.");

    private static ulong ToUnsigned(IoddValue value, IoddDatatype type) => value
        switch
    {
        // Negative signed values have no unsigned form and fall to the error arm.
        IoddUIntegerValue u => u.Value,
        IoddIntegerValue { Value: >= 0 } i => (ulong)i.Value,
        IoddBooleanValue b => b.Value ? 1UL : 0UL,
        _ => throw new IoddCodecException(
            $"{type.GetType().Name} needs an unsigned value, "
            + $"got {value.ToText()}."),
    };

    private static long ToSigned(IoddValue value, IoddDatatype type) => value
        switch
    {
        // Unsigned values above long.MaxValue would change sign if cast, so they are rejected.
        IoddIntegerValue i => i.Value,
        IoddUIntegerValue { Value: <= long.MaxValue } u => (long)u.Value,
        IoddBooleanValue b => b.Value ? 1 : 0,
        _ => throw new IoddCodecException(
            $"{type.GetType().Name} needs a signed value, "
            + $"got {value.ToText()}."),
    };

    /// <summary>
    /// A shift by 64 wraps to a shift by 0 in C#, so full width is handled apart rather than
    /// through the mask.
    /// </summary>
    private static ulong Mask(long value, int bitLength)
        => bitLength >= 64
            ? (ulong)value
            : (ulong)value & ((1UL << bitLength) - 1);
}
