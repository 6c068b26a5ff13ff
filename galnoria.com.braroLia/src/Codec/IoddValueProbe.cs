using galnoria.com.braroLia.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace galnoria.com.braroLia.Codec;

/// <summary>
/// Why <see cref="IoddValueProbe"/> found no value.
/// </summary>
public enum IoddProbeRefusal
{
    /// <summary>A value was found.</summary>
    None,

    /// <summary>The datatype carries no single value to write, for example a record.</summary>
    UnsupportedDatatype,

    /// <summary>The datatype declares no width, so a value cannot be sized for it.</summary>
    NoWidth,

    /// <summary>The description permits every value the type can hold, so none is forbidden.</summary>
    NoConstraints,

    /// <summary>The description is there but a constraint is not written in a form that parses.</summary>
    UnparsableConstraints,

    /// <summary>No forbidden value was found; for a narrow type every value it can hold was checked.</summary>
    ConstraintsCoverType,

    /// <summary>No valid value was found among the candidates tried.</summary>
    NoCandidate,
}

/// <summary>
/// Finds values from a datatype's own constraints: one the description permits, and one it forbids,
/// each checked with the engine's validation and codec.
/// </summary>
public static class IoddValueProbe
{
    // A type this wide is scanned value by value; anything wider is covered by its boundaries and the
    // constants a constraint quotes.
    private const int ExhaustiveScanBits = 16;

    // How many octets of a single value get a flipped bit each.
    private const int GeneratedCandidateLimit = 64;

    /// <summary>A StringT this wide or wider gets no over-length text.</summary>
    public const int MaxIsduDataOctets = 232;

    /// <summary>A value the datatype permits, for writing a device a value it should accept.</summary>
    /// <param name="current">
    /// The value the device is reporting now. It is returned only when no other permitted value is
    /// found, and the reason then says the write is a no-op.
    /// </param>
    public static IoddProbe InRange(IoddDatatype type, IoddValue? current = null)
    {
        // Refused before the constraint lists are read, so a type with none cannot reach them.
        if (Refuse(type) is { } refusal)
        {
            return refusal;
        }

        // Refuse has already returned for anything that is not an IoddSimpleDatatype, so this cast
        // cannot fail.
        var simple = (IoddSimpleDatatype)type;

        // Constraint text is only checked for parseability when there is some, so an unconstrained
        // type goes straight to the width candidates.
        bool read = simple.SingleValues.Count > 0 || simple.ValueRanges.Count > 0;
        if (read && Unusable(simple) is { } unusable)
        {
            return unusable;
        }

        // Holds the device's current value when it is permitted, so it is kept as a fallback while
        // other candidates are still tried.
        IoddValue? held = null;
        foreach (var candidate in InRangeCandidates(simple, current))
        {
            if (!Acceptable(candidate, simple, permitted: true))
            {
                continue;
            }

            // The device's own value is returned only when nothing else is permitted, and then says so.
            if (current is not null && candidate.Equals(current))
            {
                // Only the first match is kept; later duplicates of the current value change
                // nothing.
                held ??= candidate;
                continue;
            }

            // An empty reason means the value needs no explanation.
            return IoddProbe.Ok(candidate, "");
        }

        if (held is not null)
        {
            return IoddProbe.Ok(held, "the only permitted value; this write is a no-op");
        }

        return IoddProbe.No(
            IoddProbeRefusal.NoCandidate,
            read
                ? "no value the description permits could be constructed."
                : $"no value could be constructed for {TypeName(simple)}.");
    }

    /// <summary>
    /// A value the datatype forbids, or a report when none was found.
    /// </summary>
    public static IoddProbe OutOfRange(IoddDatatype type)
    {
        if (Refuse(type) is { } refusal)
        {
            return refusal;
        }

        var simple = (IoddSimpleDatatype)type;

        // This check comes before the StringT check, so an unconstrained StringT reports
        // NoConstraints with the general wording.
        if (simple.SingleValues.Count == 0 && simple.ValueRanges.Count == 0)
        {
            return IoddProbe.No(
                IoddProbeRefusal.NoConstraints,
                "the description permits every value the type can hold, so none is forbidden.");
        }

        // The only restriction a StringT carries is its length, which is not a range test.
        if (type is IoddStringType)
        {
            return IoddProbe.No(
                IoddProbeRefusal.NoConstraints,
                "the only restriction a StringT carries is its declared length, " +
                "which is a length test rather than a range test.");
        }

        // Constraint text that cannot be parsed would make any forbidden value meaningless, so the
        // walk is not attempted.
        if (Unusable(simple) is { } unusable)
        {
            return unusable;
        }

        // Candidates are tried in order and the first one the validation rejects, and which still
        // encodes and decodes unchanged, is returned.
        foreach (var candidate in OutOfRangeCandidates(simple))
        {
            if (Acceptable(candidate, simple, permitted: false))
            {
                return IoddProbe.Ok(candidate, "");
            }
        }

        // The walk above is exhaustive for narrow types, so nothing was forbidden; for the rest a
        // value may still exist and was simply not found.
        return IoddProbe.No(
            IoddProbeRefusal.ConstraintsCoverType,
            Exhaustive(simple)
                ? "every value the type can hold is permitted."
                : "no forbidden value was found among the candidates tried.");
    }

    /// <summary>
    /// Text one octet longer than a StringT's declared width, or <see langword="null"/> when the
    /// datatype is no StringT, declares no width, or is <see cref="MaxIsduDataOctets"/> wide or wider.
    /// </summary>
    public static byte[]? OverLength(IoddDatatype type) =>
        type is IoddStringType { FixedLength: > 0 and < MaxIsduDataOctets } text
            ? Text(text.FixedLength + 1)
            : null;

    /// <summary>
    /// Text one octet shorter than an exact-length StringT, or <see langword="null"/> when the type
    /// declares no exact length or has no octet to remove.
    /// </summary>
    public static byte[]? UnderLength(IoddDatatype type) =>
        type is IoddStringType { ExactLength: true, FixedLength: > 1 } text
            ? Text(text.FixedLength - 1)
            : null;

    /// <summary>
    /// Every octet is the ASCII letter 'A', so the length is the only thing that can make the text
    /// invalid; for a width of 8, 9 octets are returned.
    /// </summary>
    private static byte[] Text(int octets)
    {
        return Enumerable.Repeat((byte)'A', octets).ToArray();
    }

    /// <summary>A short name of the datatype for the reports.</summary>
    public static string TypeName(IoddDatatype type) => type switch
    {
        IoddBooleanType => "BooleanT",
        IoddUIntegerType unsignedType => $"UIntegerT({unsignedType.Bits})",
        IoddIntegerType signedType => $"IntegerT({signedType.Bits})",
        IoddFloat32Type => "Float32T",
        IoddStringType text => $"StringT({text.FixedLength}, {text.Encoding})",
        IoddOctetStringType octets => $"OctetStringT({octets.FixedLength})",
        IoddTimeType => "TimeT",
        IoddTimeSpanType => "TimeSpanT",
        IoddRecordType record => $"RecordT({record.Bits})",
        IoddArrayType array => $"ArrayT({array.Count})",
        IoddProcessDataUnionType union => $"ProcessData{union.Direction}UnionT",
        IoddDatatypeRef reference => "DatatypeRef(" + reference.DatatypeId + ")",
        _ => type.GetType().Name,
    };

    /// <summary>
    /// Returns null when the type can be probed, and otherwise the refusal to hand back to the
    /// caller.
    /// </summary>
    private static IoddProbe? Refuse(IoddDatatype type)
    {
        if (type is not IoddSimpleDatatype)
        {
            return IoddProbe.No(
                IoddProbeRefusal.UnsupportedDatatype,
                TypeName(type) + " carries no single value to write.");
        }

        // A zero bit length means the codec has no width to encode to.
        if (type.BitLength != 0)
        {
            return null;
        }

        return IoddProbe.No(
            IoddProbeRefusal.NoWidth,
            TypeName(type) + " declares no width, so a value cannot be sized for it.");
    }

    private static IoddProbe? Unusable(IoddSimpleDatatype type)
    {
        foreach (var single in type.SingleValues)
        {
            // A single value that does not read back as the same text (ignoring case) might be
            // compared differently by the validator, so the whole description is treated as
            // undecidable.
            if (!RoundTrips(single.Value, type))
            {
                return IoddProbe.No(
                    IoddProbeRefusal.UnparsableConstraints,
                    $"the permitted value '{single.Value}' is not written the way a {TypeName(type)} reads back, " +
                    "so what the description permits cannot be decided.");
            }
        }

        foreach (var range in type.ValueRanges)
        {
            // Ranges only need to read as numbers here; parsing at the type's width happens later,
            // and a range that fails there yields no candidates.
            if (!IsNumber(range.LowerValue) || !IsNumber(range.UpperValue))
            {
                return IoddProbe.No(
                    IoddProbeRefusal.UnparsableConstraints,
                    $"the range '{range.LowerValue}…{range.UpperValue}' is not numeric, so it cannot be decided.");
            }
        }

        return null;
    }

    // A candidate counts when the validation agrees with what is asked for and the value survives
    // encoding at the type's width and decoding back.
    private static bool Acceptable(IoddValue value, IoddSimpleDatatype type, bool permitted)
    {
        // NaN and infinities are never offered, even when the validation would accept or reject
        // them.
        if (value is IoddFloatValue floatValue && !float.IsFinite(floatValue.Value))
        {
            return false;
        }

        // A null result from Validate means the value is permitted, so this keeps only candidates
        // on the requested side.
        if ((IoddValueParser.Validate(value, type, null) is null) != permitted)
        {
            return false;
        }

        try
        {
            byte[] encoded = IoddValueCodec.Encode(value, type);
            // A value that encodes to the wrong number of octets would not be written as the
            // type's full width.
            if (encoded.Length != IoddValueCodec.ByteLength(type))
            {
                return false;
            }

            // The decoded value must equal the candidate, so a value that is stored differently
            // from how it was given is dropped.
            return IoddValueCodec.Decode(encoded, type).Equals(value);
        }
        catch (Exception)
        {
            // Any codec failure only disqualifies this candidate; the walk goes on.
            return false;
        }
    }

    /// <summary>
    /// True only where OutOfRangeCandidates walks every value the type can hold, so a failed search
    /// proves that nothing is forbidden.
    /// </summary>
    private static bool Exhaustive(IoddSimpleDatatype type) => type switch
    {
        IoddBooleanType => true,
        IoddUIntegerType unsignedType => unsignedType.Bits <= ExhaustiveScanBits,
        IoddIntegerType signedType => signedType.Bits <= ExhaustiveScanBits,
        _ => false,
    };

    // ------------------------------------------------------------------ candidates in range

    private static IEnumerable<IoddValue> InRangeCandidates(IoddSimpleDatatype type, IoddValue? current)
    {
        // Single values first: they are the values the manufacturer chose to name explicitly.
        foreach (var single in type.SingleValues)
        {
            // A single value that does not parse is skipped rather than ending the walk.
            if (TryParse(single.Value, type, out var value))
            {
                yield return value;
            }
        }

        foreach (var range in type.ValueRanges)
        {
            foreach (var candidate in RangeCandidates(range, type))
            {
                yield return candidate;
            }
        }

        // A description with constraints has named its values: nothing outside them is tried.
        if (type.SingleValues.Count > 0 || type.ValueRanges.Count > 0)
        {
            yield break;
        }

        foreach (var candidate in WidthCandidates(type, current))
        {
            yield return candidate;
        }
    }

    private static IEnumerable<IoddValue> RangeCandidates(IoddValueRange range, IoddSimpleDatatype type)
    {
        if (type is IoddUIntegerType)
        {
            // A range with a bound that does not parse, or with its bounds reversed, gives no
            // candidates.
            if (Unsigned(range.LowerValue, type) is not { } lowText ||
                Unsigned(range.UpperValue, type) is not { } highText || highText < lowText)
            {
                yield break;
            }

            ulong low = lowText, high = highText;
            // Written this way so that low + high cannot overflow; for 10…20 this gives 15, then
            // 16, 14, 10 and 20.
            ulong middle = low + ((high - low) / 2);
            yield return new IoddUIntegerValue(middle);
            if (middle < high)
            {
                yield return new IoddUIntegerValue(middle + 1);
            }

            if (middle > low)
            {
                yield return new IoddUIntegerValue(middle - 1);
            }

            // Both boundaries, because a range is closed.
            yield return new IoddUIntegerValue(low);
            yield return new IoddUIntegerValue(high);
            yield break;
        }

        if (type is IoddIntegerType)
        {
            if (Signed(range.LowerValue, type) is not { } lowText ||
                Signed(range.UpperValue, type) is not { } highText || highText < lowText)
            {
                yield break;
            }

            long low = lowText, high = highText;
            // The sum is taken in decimal because two longs can overflow when added; for -5…4 this
            // gives -0.5, truncated to 0.
            long middle = (long)(((decimal)low + high) / 2);
            yield return new IoddIntegerValue(middle);
            if (middle < high)
            {
                yield return new IoddIntegerValue(middle + 1);
            }

            if (middle > low)
            {
                yield return new IoddIntegerValue(middle - 1);
            }

            yield return new IoddIntegerValue(low);
            yield return new IoddIntegerValue(high);
            yield break;
        }

        if (type is IoddFloat32Type)
        {
            if (Float(range.LowerValue, type) is not { } lowText ||
                Float(range.UpperValue, type) is not { } highText || highText < lowText)
            {
                yield break;
            }

            // The midpoint written as low + (high - low) / 2.
            float low = lowText, high = highText;
            // The midpoint is computed without adding low and high first; when high - low itself
            // overflows to infinity, Acceptable drops the result.
            yield return new IoddFloatValue(low + ((high - low) / 2));
            yield return new IoddFloatValue(low);
            yield return new IoddFloatValue(high);
            yield break;
        }

        if (type is IoddBooleanType)
        {
            // Two values only, so this is exhaustive.
            yield return new IoddBooleanValue(false);
            yield return new IoddBooleanValue(true);
        }
    }

    private static IEnumerable<IoddValue> WidthCandidates(IoddSimpleDatatype type, IoddValue? current)
    {
        switch (type)
        {
            case IoddBooleanType:
                // The opposite of the current value first, so a write actually changes something;
                // with no current value, true is tried first.
                yield return new IoddBooleanValue(!(current is IoddBooleanValue { Value: true }));
                yield return new IoddBooleanValue(current is IoddBooleanValue { Value: true });
                break;

            case IoddUIntegerType uint_:
            {
                ulong max = UnsignedMax(uint_.Bits);
                if (current is IoddUIntegerValue value)
                {
                    // One step away from the device's own value first.
                    if (value.Value < max)
                    {
                        yield return new IoddUIntegerValue(value.Value + 1);
                    }

                    if (value.Value > 0)
                    {
                        yield return new IoddUIntegerValue(value.Value - 1);
                    }
                }

                // Math.Min keeps the candidate within a 0-bit maximum, although Refuse never lets
                // a zero width through.
                yield return new IoddUIntegerValue(Math.Min(1UL, max));
                yield return new IoddUIntegerValue(0UL);
                break;
            }

            case IoddIntegerType int_:
            {
                var (min, max) = SignedBounds(int_.Bits);
                if (current is IoddIntegerValue value)
                {
                    if (value.Value < max)
                    {
                        yield return new IoddIntegerValue(value.Value + 1);
                    }

                    if (value.Value > min)
                    {
                        yield return new IoddIntegerValue(value.Value - 1);
                    }
                }

                // For a 1-bit signed type the maximum is 0, so this yields 0 rather than 1.
                yield return new IoddIntegerValue(Math.Min(1L, max));
                yield return new IoddIntegerValue(0L);
                break;
            }

            case IoddFloat32Type:
            {
                if (current is IoddFloatValue { } value && float.IsFinite(value.Value))
                {
                    // The step may round away for large floats; the equality check in InRange then
                    // treats the candidate as the current value.
                    yield return new IoddFloatValue(value.Value + 1f);
                }

                yield return new IoddFloatValue(1f);
                yield return new IoddFloatValue(0f);
                break;
            }

            case IoddStringType text:
            {
                // A non-string or missing current value counts as empty text.
                foreach (var candidate in TextCandidates(text, (current as IoddStringValue)?.Value ?? ""))
                {
                    yield return new IoddStringValue(candidate);
                }

                break;
            }

            case IoddOctetStringType octets:
            {
                foreach (var candidate in OctetCandidates(octets, (current as IoddOctetsValue)?.Value))
                {
                    yield return new IoddOctetsValue(candidate);
                }

                break;
            }

            default:
                break;
        }
    }

    private static IEnumerable<string> TextCandidates(IoddStringType type, string current)
    {
        // A one-character step first, then the last character changed, then a bare character.
        if (Fits(current + "A", type))
        {
            yield return current + "A";
        }

        if (current.Length > 0)
        {
            // The last character is changed so the result always differs from the current text.
            char last = current[^1] == 'A' ? 'B' : 'A';
            string inContext = current[..^1] + last;
            if (Fits(inContext, type))
            {
                yield return inContext;
            }
        }

        if (Fits("A", type))
        {
            yield return "A";
        }

        if (Fits("B", type))
        {
            yield return "B";
        }

        // Empty text last.
        yield return "";
    }

    // Whether the text fits the declared width under the type's encoding.
    private static bool Fits(string text, IoddStringType type)
    {
        // Text ending in a space or a NUL is never offered.
        if (text.EndsWith(' ') || text.EndsWith('\0'))
        {
            return false;
        }

        // Any encoding other than Ascii is counted as UTF-8.
        int bytes = type.Encoding == StringEncoding.Ascii
            ? Encoding.ASCII.GetByteCount(text)
            : Encoding.UTF8.GetByteCount(text);
        return bytes <= type.FixedLength;
    }

    private static IEnumerable<byte[]> OctetCandidates(IoddOctetStringType type, byte[]? current)
    {
        // A zero-length octet string has no octet to change.
        if (type.FixedLength == 0)
        {
            yield break;
        }

        var seed = new byte[type.FixedLength];
        if (current is not null)
        {
            // A current value longer than the width is truncated and a shorter one is zero-padded,
            // so the seed always has exactly FixedLength octets.
            current.AsSpan(0, Math.Min(current.Length, type.FixedLength)).CopyTo(seed);
        }

        // One low-order bit away from the device's own report first.
        var stepped = (byte[])seed.Clone();
        // The low bit of the last octet is flipped, so the result always differs from the seed.
        stepped[^1] ^= 1;
        yield return stepped;

        // A non-zero tail before the all-zero pattern.
        var structural = new byte[type.FixedLength];
        structural[^1] = 1;
        yield return structural;

        yield return new byte[type.FixedLength];
    }

    // ------------------------------------------------------------------ candidates out of range

    private static IEnumerable<IoddValue> OutOfRangeCandidates(IoddSimpleDatatype type)
    {
        switch (type)
        {
            case IoddBooleanType:
                // The whole type, so two values are a complete walk.
                yield return new IoddBooleanValue(false);
                yield return new IoddBooleanValue(true);
                break;

            case IoddUIntegerType uint_:
            {
                ulong max = UnsignedMax(uint_.Bits);
                // The type's extremes come first, because they are the cheapest values to reject
                // when a range sits inside them.
                yield return new IoddUIntegerValue(max);
                yield return new IoddUIntegerValue(0);

                foreach (var range in type.ValueRanges)
                {
                    // The guards stop upper + 1 and lower - 1 from wrapping around at the type's
                    // limits.
                    if (Unsigned(range.UpperValue, type) is { } upper && upper < max)
                    {
                        yield return new IoddUIntegerValue(upper + 1);
                    }

                    if (Unsigned(range.LowerValue, type) is { } lower && lower > 0)
                    {
                        yield return new IoddUIntegerValue(lower - 1);
                    }
                }

                foreach (var single in type.SingleValues)
                {
                    if (Unsigned(single.Value, type) is not { } value)
                    {
                        continue;
                    }

                    if (value < max)
                    {
                        yield return new IoddUIntegerValue(value + 1);
                    }

                    if (value > 0)
                    {
                        yield return new IoddUIntegerValue(value - 1);
                    }
                }

                // Interior values, so a description that gates a single bit or an every-second-value
                // rule is caught even when no boundary is forbidden.
                yield return new IoddUIntegerValue(1);
                yield return new IoddUIntegerValue(2);
                // For 8 bits this is 127.
                yield return new IoddUIntegerValue(max / 2);

                // Narrow enough that walking it is cheap and complete.
                if (uint_.Bits <= ExhaustiveScanBits)
                {
                    // The loop cannot wrap, because Bits is at most 16 here and so max is far
                    // below ulong.MaxValue.
                    for (ulong value = 0; value <= max; value++)
                    {
                        yield return new IoddUIntegerValue(value);
                    }
                }

                break;
            }

            case IoddIntegerType int_:
            {
                var (min, max) = SignedBounds(int_.Bits);
                yield return new IoddIntegerValue(max);
                yield return new IoddIntegerValue(min);

                foreach (var range in type.ValueRanges)
                {
                    if (Signed(range.UpperValue, type) is { } upper && upper < max)
                    {
                        yield return new IoddIntegerValue(upper + 1);
                    }

                    if (Signed(range.LowerValue, type) is { } lower && lower > min)
                    {
                        yield return new IoddIntegerValue(lower - 1);
                    }
                }

                foreach (var single in type.SingleValues)
                {
                    if (Signed(single.Value, type) is not { } value)
                    {
                        continue;
                    }

                    if (value < max)
                    {
                        yield return new IoddIntegerValue(value + 1);
                    }

                    if (value > min)
                    {
                        yield return new IoddIntegerValue(value - 1);
                    }
                }

                yield return new IoddIntegerValue(0);
                yield return new IoddIntegerValue(1);

                if (int_.Bits <= ExhaustiveScanBits)
                {
                    // For 16 bits this walks -32768…32767, which is 65536 values, and may repeat
                    // candidates already tried.
                    for (long value = min; value <= max; value++)
                    {
                        yield return new IoddIntegerValue(value);
                    }
                }

                break;
            }

            case IoddFloat32Type:
            {
                foreach (var range in type.ValueRanges)
                {
                    if (Float(range.UpperValue, type) is { } upper)
                    {
                        // The step is at least 1 and grows with the bound's size, so upper + step
                        // still differs from upper after float rounding; for 10000 the step is 10.
                        yield return new IoddFloatValue(upper + Math.Max(1f, Math.Abs(upper) * 0.001f));
                    }

                    if (Float(range.LowerValue, type) is { } lower)
                    {
                        yield return new IoddFloatValue(lower - Math.Max(1f, Math.Abs(lower) * 0.001f));
                    }
                }

                foreach (var single in type.SingleValues)
                {
                    if (Float(single.Value, type) is not { } value)
                    {
                        continue;
                    }

                    // For a large value, adding 1 rounds back to the same float, so that candidate
                    // is simply permitted again and skipped.
                    yield return new IoddFloatValue(value + 1f);
                    yield return new IoddFloatValue(value - 1f);
                }

                // These are finite, unlike infinities, so Acceptable does not drop them.
                yield return new IoddFloatValue(float.MaxValue);
                yield return new IoddFloatValue(float.MinValue);
                yield return new IoddFloatValue(0f);
                break;
            }

            // A StringT has no arm here: the caller refuses such a type before this walk runs.

            case IoddOctetStringType octets:
            {
                // Every single value the description names; one whose text does not parse is simply
                // not a candidate.
                foreach (var single in type.SingleValues)
                {
                    // Only a parsed single value that comes back as octets can seed flipped
                    // variants.
                    if (!TryParse(single.Value, type, out var value) || value is not IoddOctetsValue { } octetValue)
                    {
                        continue;
                    }

                    // The low bit of each octet flipped in turn, starting from the last octet.
                    var seed = new byte[octets.FixedLength];
                    octetValue.Value.AsSpan(0, Math.Min(octetValue.Value.Length, octets.FixedLength))
                              .CopyTo(seed);
                    // At most GeneratedCandidateLimit variants are made for each single value, so
                    // a wide octet string cannot produce an unbounded number of candidates.
                    for (int index = 0; index < Math.Min(seed.Length, GeneratedCandidateLimit); index++)
                    {
                        var candidate = (byte[])seed.Clone();
                        // Counts backwards from the last octet; for 4 octets the indices are 3, 2,
                        // 1 and 0.
                        candidate[(seed.Length - 1) - index] ^= 1;
                        yield return new IoddOctetsValue(candidate);
                    }
                }

                break;
            }

            default:
                break;
        }
    }

    // ------------------------------------------------------------------ constraint text

    /// <summary>The engine's own parse for the type, or <see langword="false"/> when there is none.</summary>
    private static bool TryParse(string? text, IoddDatatype type, out IoddValue value)
    {
        try
        {
            value = IoddValueParser.Parse(text, type, null);
            return true;
        }

        // A constraint whose text the engine cannot parse is simply not a candidate.
        catch (IoddCodecException)
        {
            value = null!;
            return false;
        }
    }

    /// <summary>
    /// Whether a constraint's text survives the engine's own parse and conversion back to text,
    /// ignoring case.
    /// </summary>
    private static bool RoundTrips(string text, IoddDatatype type) =>
        TryParse(text, type, out var value) &&
        string.Equals(value.ToText(), text, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a constraint's text reads as a number in the invariant culture.</summary>
    private static bool IsNumber(string text) => double.TryParse(
        text,
        NumberStyles.Float,
        CultureInfo.InvariantCulture,
        out _);

    private static ulong? Unsigned(string text, IoddDatatype type) =>
        TryParse(text, type, out IoddValue value) && value is IoddUIntegerValue { Value: var number }
            ? number
            : null;

    private static long? Signed(string text, IoddDatatype type) =>
        TryParse(text, type, out IoddValue value) && value is IoddIntegerValue { Value: var number }
            ? number
            : null;

    private static float? Float(string text, IoddDatatype type) =>
        TryParse(text, type, out IoddValue value) && value is IoddFloatValue { Value: var number } && float.IsFinite(number)
            ? number
            : null;

    /// <summary>
    /// The shift is applied only below 64 bits, because shifting a ulong by 64 gives the same as
    /// shifting by 0.
    /// </summary>
    private static ulong UnsignedMax(int bits) => bits < 64 ? (1UL << bits) - 1 : ulong.MaxValue;

    /// <summary>
    /// For 8 bits this gives -128…127; a width of 64 or more takes the full long range.
    /// </summary>
    private static (long Minimum, long Maximum) SignedBounds(int bits) => bits < 64
        ? (-(1L << (bits - 1)), (1L << (bits - 1)) - 1)
        : (long.MinValue, long.MaxValue);
}
