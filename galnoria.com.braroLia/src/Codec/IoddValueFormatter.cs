using System;
using System.Globalization;
using System.Linq;
using System.Text;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace galnoria.com.braroLia.Codec;

/// <summary>
/// Presents parameter values against the type from the IODD. The parser reads them
/// back in the same units, so the two directions agree.
/// </summary>
public static class IoddValueFormatter
{
    /// <summary>
    /// How a value is presented: the name where the value carries one, otherwise the
    /// value formatted and, when the device knows a symbol for the unit code, the unit
    /// appended.
    ///
    /// <c>device</c> is optional. Absent, a named value shows its value text and no
    /// unit is appended.
    /// </summary>
    public static string Format(IoddValue value, IoddDatatype type, DisplayInfo? display = null, ResolvedDevice? device = null)
    {
        display ??= DisplayInfo.None;

        // A named value answers by name, without scaling.
        if (type is IoddSimpleDatatype simple && MatchSingleValue(simple, value) is { } named)
            return device?.Text(named.Name) ?? named.Value;

        var text = FormatCore(value, type, display);

        var unit = device?.UnitSymbol(display.UnitCode);

        return string.IsNullOrEmpty(unit) ? text : $"{text} {unit}";
    }

    /// <summary>
    /// The value alone, unit aside. Also used to show raw values and range bounds in
    /// the units the format shows.
    /// </summary>
    public static string FormatCore(IoddValue value, IoddDatatype type, DisplayInfo? display = null)
    {
        display ??= DisplayInfo.None;

        return value switch
        {
            IoddBooleanValue b => display.DisplayFormat == "Dec" ? (b.Value ? "1" : "0") : (b.Value ? "true" : "false"),
            IoddUIntegerValue u => FormatInteger(u.Value, unchecked((long)u.Value), type, display),
            IoddIntegerValue i => FormatInteger(unchecked((ulong)i.Value), i.Value, type, display),
            IoddFloatValue f => FormatDecimal(Scale(f.Value, display) ?? f.Value, display),
            IoddStringValue s => s.Value,
            IoddOctetsValue o => string.Join(":", o.Value.Select(x => x.ToString("X2"))),
            IoddArrayValue a => string.Join(", ", a.Items.Select(item => FormatCore(item, ElementType(type), display))),
            IoddRecordValue r => string.Join(", ", r.Items.OrderBy(p => p.Key).Select(p => p.Value.ToText())),
            _ => value.ToText()
        };
    }

    /// <summary>
    /// The displayed number after gradient and offset: gradient first, then offset
    /// added. Null when neither is given.
    /// </summary>
    public static double? Scale(double raw, DisplayInfo display)
    {
        if (display.Gradient is null && display.Offset is null) return null;
        // Example: raw 250 with gradient 0.1 and offset -5 gives 250 * 0.1 - 5 = 20. A missing
        // gradient counts as 1 and a missing offset as 0.
        return raw * (display.Gradient ?? 1) + (display.Offset ?? 0);
    }

    /// <summary>
    /// The inverse of <see cref="Scale"/>: from the displayed number back to the raw one.
    /// </summary>
    public static double Unscale(double displayed, DisplayInfo display)
    {
        if (display.Gradient is null && display.Offset is null) return displayed;
        // A gradient of zero divides by zero here and gives infinity or NaN rather than an
        // exception.
        return (displayed - (display.Offset ?? 0)) / (display.Gradient ?? 1);
    }

    /// <summary>
    /// The single value whose value text matches the value's text, ignoring case.
    /// </summary>
    public static IoddSingleValue? MatchSingleValue(IoddSimpleDatatype type, IoddValue value)
    {
        if (type.SingleValues.Count == 0)
            return null;

        var text = value.ToText();
        return type.SingleValues.FirstOrDefault(v => string.Equals(v.Value, text, StringComparison.OrdinalIgnoreCase));
    }

    private static string FormatInteger(ulong raw, long signed, IoddDatatype type, DisplayInfo display)
    {
        switch (display.DisplayFormat)
        {
            case "Bin":
                // The digit width follows the type's bit length rounded up to 8, 16, 32 or 64, so
                // a 12-bit value prints as 16 digits.
                return FormatBinary(raw, DigitBits(type));
            case "Hex":
                return FormatHex(raw, DigitBits(type));
            default:
                // Gradient and offset come before the decimal count of the format.
                if (Scale(signed, display) is { } scaled)
                    return FormatDecimal(scaled, display);

                var writeDecimals = Decimals(display.DisplayFormat);
                // Without scaling, "Dec.N" on an integer only appends N zero decimals; for example
                // 42 with "Dec.2" gives "42.00".
                return writeDecimals is { } writeWhole
                    ? signed.ToString($"F{writeWhole}", CultureInfo.InvariantCulture)
                    : signed.ToString(CultureInfo.InvariantCulture);
        }
    }

    private static string FormatDecimal(double value, DisplayInfo display)
    {
        // Without a decimal count the value shows at up to ten decimals.
        if (Decimals(display.DisplayFormat) is not { } digits)
            return value.ToString("0.##########", CultureInfo.InvariantCulture);

        // Midpoints round away from zero, so 2.345 at two decimals is meant to show as 2.35
        // instead of the banker's 2.34. The double's binary value can still tip it.
        var rounded = Math.Round(value, digits, MidpointRounding.AwayFromZero);
        return rounded.ToString($"F{digits}", CultureInfo.InvariantCulture);
    }

    private static int DigitBits(IoddDatatype type) => type.BitLength switch
    {
        <= 8 => 8,
        <= 16 => 16,
        <= 32 => 32,
        _ => 64
    };

    private static string FormatBinary(ulong raw, int bits)
    {
        // A negative signed value yields 64 binary digits, so the padded string is cut back to the
        // low bits for the type's width.
        var digits = Convert.ToString(unchecked((long)raw), 2).PadLeft(bits, '0');
        if (digits.Length > bits)
            digits = digits[^bits..];

        var groups = new StringBuilder();
        // Digits are grouped in fours from the left, for example 8 bits as "1010 0101b". The width
        // is always a multiple of four, so every group is full.
        for (var i = 0; i < digits.Length; i += 4)
        {
            if (i > 0) groups.Append(' ');
            groups.Append(digits, i, Math.Min(4, digits.Length - i));
        }

        return groups.Append('b').ToString();
    }

    private static string FormatHex(ulong raw, int bits)
    {
        var width = bits / 4;
        // The mask drops sign-extension bits of a negative value above the width. The shift is
        // skipped at 64 bits because 1UL << 64 would shift by zero.
        var masked = bits >= 64 ? raw : raw & ((1UL << bits) - 1);
        return masked.ToString($"X{width}", CultureInfo.InvariantCulture) + "h";
    }

    /// <summary>
    /// The count carried by "Dec.N", or null when there is none.
    /// </summary>
    private static int? Decimals(string? displayFormat)
        => displayFormat is not null
           && displayFormat.StartsWith("Dec.", StringComparison.Ordinal)
           && int.TryParse(displayFormat.AsSpan(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var digits)
            ? digits
            : null;
    private static IoddDatatype ElementType(IoddDatatype type) => type is IoddArrayType array ? array.Element : type;
}
