using System;
using System.Globalization;
using System.Linq;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace galnoria.com.braroLia.Codec;

public static partial class IoddValueParser
{
    /// <summary>
    /// Reads user input into the type the IODD requires, without guessing and without
    /// clamping. Clamping would turn a typed 300 into 255 and write a value the user
    /// never saw confirmed; rejecting lets the caller say what the range is.
    /// </summary>
    public static IoddValue Parse(string text, IoddDatatype type, DisplayInfo? display = null)
    {
        display ??= DisplayInfo.None;
        // Input is trimmed before the name match, so surrounding spaces never make a state name or
        // a number fail.
        text = text.Trim();

        // Entered instead of the number, a state text resolves to the single value it
        // stands for: a parameter with named values is set by name, not by digits.
        if (type is IoddSimpleDatatype named && MatchByName(named, text) is { } single)
            text = single.Value;

        switch (type)
        {
            case IoddBooleanType:
                return new IoddBooleanValue(ParseBoolean(text));

            case IoddUIntegerType u:
                // When gradient or offset is set, the typed number is taken as displayed and
                // mapped back to raw counts. Only without scaling are hex, binary and plain
                // integer forms read.
                var unscaledUnsigned = Unscale(text, display, out var displayedUnsigned);
                var roundedUnsigned = Math.Round(unscaledUnsigned, MidpointRounding.AwayFromZero);
                // A displayed value that maps below zero raw counts is refused, not cast.
                Require(!displayedUnsigned || roundedUnsigned >= 0, $"{roundedUnsigned} does not fit in {u.Bits} unsigned bits.");
                var rawUnsigned = displayedUnsigned
                    ? (ulong)roundedUnsigned
                    : ParseUnsigned(text);
                // The 64-bit case is skipped because 1UL << 64 would shift by zero and reject
                // every value. For example, with 8 bits the limit is 256, so 300 is refused.
                Require(u.Bits >= 64 || rawUnsigned < 1UL << u.Bits, $"{rawUnsigned} does not fit in {u.Bits} unsigned bits.");
                return new IoddUIntegerValue(rawUnsigned);

            case IoddIntegerType i:
                var unscaledSigned = Unscale(text, display, out var displayedSigned);
                var rawSigned = displayedSigned
                    ? (long)Math.Round(unscaledSigned, MidpointRounding.AwayFromZero)
                    : ParseSigned(text);
                // For example, 8 bits allows -128 to 127. Hex or binary input above the signed
                // maximum arrives here already negative, so "FFh" passes as -1.
                Require(i.Bits >= 64 || (rawSigned >= -(1L << (i.Bits - 1)) && rawSigned < (1L << (i.Bits - 1))), $"{rawSigned} does not fit in {i.Bits} signed bits.");
                return new IoddIntegerValue(rawSigned);

            case IoddFloat32Type:
                // A float is not range-checked here; Validate is where its permitted ranges are
                // applied.
                return new IoddFloatValue((float)Unscale(text, display, out _));

            case IoddStringType:
            case IoddTimeType:
            case IoddTimeSpanType:
                return new IoddStringValue(text);

            case IoddOctetStringType:
                return new IoddOctetsValue(ParseOctets(text));

            default:
                throw new IoddCodecException($"Cannot parse text into {type.GetType().Name}.");
        }
    }

    /// <summary>
    /// Checks a value against the type without deciding it needs to change, so a form
    /// can warn as the user types and the senders can refuse what the device would.
    /// </summary>
    public static string? Validate(IoddValue value, IoddDatatype type, DisplayInfo? display = null)
    {
        // A string is measured against its fixed length, counted in the bytes of its
        // encoding.
        if (type is IoddStringType lengthbound
            && value is IoddStringValue typed)
        {
            // Only ASCII strings count one byte per character; every other encoding is measured as
            // UTF-8, so "ä" uses two of the fixed bytes.
            var used = lengthbound.Encoding == StringEncoding.Ascii
                ? System.Text.Encoding.ASCII.GetByteCount(typed.Value)
                : System.Text.Encoding.UTF8.GetByteCount(typed.Value);

            if (used > lengthbound.FixedLength)
                return $"Too long: {used} of {lengthbound.FixedLength} {(lengthbound.Encoding == StringEncoding.Ascii ? "characters" : "bytes")} used.";

            return null;
        }

        if (type is not IoddSimpleDatatype simple || (simple.SingleValues.Count == 0 && simple.ValueRanges.Count == 0))
            return null;

        var text = value.ToText();
        // A named value is accepted before any range is checked, so it may lie outside every
        // range.
        if (simple.SingleValues.Any(v => string.Equals(v.Value, text, StringComparison.OrdinalIgnoreCase)))
            return null;

        if (TryNumber(value, out var number))
        {
            foreach (var range in simple.ValueRanges)
            {
                // A range whose bounds do not parse as numbers never admits a value; both bounds
                // are inclusive.
                if (TryParseDouble(range.LowerValue, out var lower)
                    && TryParseDouble(range.UpperValue, out var upper)
                    && number >= lower && number <= upper)
                    return null;
            }
        }

        // Reported in the same units the format shows, without the unit text.
        var shown = InDisplayUnits(text, type, display);

        if (simple.ValueRanges.Count == 0)
        {
            // Only the first twelve names are listed, so a long enumeration keeps the message
            // short.
            var names = string.Join(", ", simple.SingleValues.Select(v => v.Value).Take(12));
            return $"'{shown}' is not one of the permitted values ({names}).";
        }

        var ranges = string.Join(", ", simple.ValueRanges.Select(r => Describe(r, type, display)));
        return $"'{shown}' is outside the permitted range ({ranges}).";
    }

    /// <summary>
    /// A range in the units the format shows, so "10.0…90.0" means the displayed
    /// numbers and not the raw counts.
    /// </summary>
    public static string Describe(IoddValueRange range, IoddDatatype type, DisplayInfo? display = null)
        => $"{InDisplayUnits(range.LowerValue, type, display)}…{InDisplayUnits(range.UpperValue, type, display)}";

    /// <summary>
    /// One raw value in the units the format shows, when it is numeric: text that does
    /// not parse as a number is returned unchanged, there being no number to present.
    /// </summary>
    public static string InDisplayUnits(string storedText, IoddDatatype type, DisplayInfo? display)
    {
        if (display is null || !TryParseDouble(storedText, out var number))
            return storedText;

        // A whole number becomes an integer value so it prints without decimals; a fraction or
        // anything beyond the long range becomes a float.
        IoddValue value = Math.Abs(number) <= long.MaxValue && number == Math.Floor(number)
            ? new IoddIntegerValue((long)number)
            : new IoddFloatValue((float)number);

        return IoddValueFormatter.FormatCore(value, type, display);
    }

    public static string? ValidateWritable(AccessRights rights)
        => rights == AccessRights.ReadOnly ? "This parameter is read only." : null;

    /// <summary>
    /// The single value a piece of input stands for: its name's text id, matched
    /// exactly ("OFF", "Item_15"). Tried before the numeric forms.
    /// </summary>
    private static IoddSingleValue? MatchByName(IoddSimpleDatatype type, string text)
        => type.SingleValues.FirstOrDefault(v => string.Equals(v.Name?.TextId, text, StringComparison.Ordinal));

    private static bool ParseBoolean(string text) => text.ToLowerInvariant() switch
    {
        "true" or "1" => true,
        "false" or "0" => false,
        _ => throw new IoddCodecException($"'{text}' is not a boolean; expected true or false.")
    };

    private static ulong ParseUnsigned(string text)
    {
        if (TryStripRadix(text, out var body, out var radix))
            return radix == 16 ? ulong.Parse(body, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                               : Convert.ToUInt64(body, 2);
        return ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new IoddCodecException($"'{text}' is not an unsigned integer.");
    }

    private static long ParseSigned(string text)
    {
        if (TryStripRadix(text, out var body, out var radix))
        {
            // Hex and binary are read as the raw bit pattern, so "0xFFFFFFFFFFFFFFFF" becomes -1
            // instead of failing as too large.
            var asUnsigned = radix == 16 ? ulong.Parse(body, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                                         : Convert.ToUInt64(body, 2);
            return unchecked((long)asUnsigned);
        }
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new IoddCodecException($"'{text}' is not an integer.");
    }

    /// <summary>
    /// Accepts "0x2A", "0b101010" and a trailing "2Ah" or "101010b".
    /// </summary>
    private static bool TryStripRadix(string text, out string body, out int radix)
    {
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        { body = text[2..]; radix = 16; return true; }
        if (text.StartsWith("0b", StringComparison.OrdinalIgnoreCase))
        { body = text[2..].Replace(" ", ""); radix = 2; return true; }

        // Every text ending in "h" is taken as hex; a body that is not hex then throws a
        // FormatException from ulong.Parse, not an IoddCodecException.
        if (text.EndsWith("h", StringComparison.OrdinalIgnoreCase))
        { body = text[..^1]; radix = 16; return true; }

        // A binary string is all 0 and 1; anything else ending in "b" is left alone.
        if (text.EndsWith("b", StringComparison.OrdinalIgnoreCase) && text[..^1].Replace(" ", "").All(c => c is '0' or '1'))
        { body = text[..^1].Replace(" ", ""); radix = 2; return true; }

        body = text; radix = 10; return false;
    }

    private static byte[] ParseOctets(string text) => text
        .Split(new[] { ',', ' ', ':', '-' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(t => byte.TryParse(t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? t[2..] : t,
            NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)
            ? b
            : throw new IoddCodecException($"'{t}' is not a hexadecimal octet."))
        .ToArray();

    private static bool TryNumber(IoddValue value, out double number)
    {
        switch (value)
        {
            case IoddIntegerValue i: number = i.Value; return true;
            case IoddUIntegerValue u: number = u.Value; return true;
            case IoddFloatValue f: number = f.Value; return true;
            case IoddBooleanValue b: number = b.Value ? 1 : 0; return true;
            default: number = 0; return false;
        }
    }

    /// <summary>
    /// The raw number for text typed in the units the format shows. <paramref name="displayed"/>
    /// is true when gradient or offset apply; without them the integer cases read the text
    /// themselves, so hex and binary forms are passed on as NaN.
    /// </summary>
    private static double Unscale(string text, DisplayInfo? display, out bool displayed)
    {
        display ??= DisplayInfo.None;
        displayed = display.Gradient is not null || display.Offset is not null;
        if (TryParseDouble(text, out var number))
            return IoddValueFormatter.Unscale(number, display);
        if (!displayed && TryStripRadix(text, out _, out _))
            return double.NaN;
        throw new IoddCodecException($"'{text}' is not a number.");
    }

    private static bool TryParseDouble(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new IoddCodecException(message);
    }
}

public readonly record struct IoddProbe(IoddValue? Value, IoddProbeRefusal Refusal, string Reason)
{
    public bool Found => Value is not null;

    internal static IoddProbe Ok(IoddValue value, string reason = "") => new(value, IoddProbeRefusal.None, reason);

    internal static IoddProbe No(IoddProbeRefusal refusal, string reason) => new(null, refusal, reason);
}
