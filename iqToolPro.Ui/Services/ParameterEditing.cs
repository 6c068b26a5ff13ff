using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// How a parameter is shown and turned back into bytes when it is edited — the frontend half of what the
/// IODD's display format says, kept separate from the view so the rules can be tested.
/// </summary>
public static class ParameterEditing
{
    /// <summary>
    /// The current value as it is edited: the bare number, in the IODD's display units, for a numeric
    /// parameter the IODD formats; what it shows otherwise.
    /// </summary>
    public static string EditText(IoddValue value, ParameterRow row)
        => !row.Display.IsEmpty && !row.IsEnumeration
            ? IoddValueFormatter.FormatCore(value, row.Datatype, row.Display)
            : value.ToText();

    /// <summary>
    /// What the editor accepts, beside the field — the IODD's own ranges and its unit, or the limits of the
    /// data type.
    /// </summary>
    public static string Hint(ParameterRow row, ResolvedDevice device)
    {
        // The switch beside the value says what each state is — repeating it as a range would only add
        // that the state has a width.
        if (row.IsEnumeration || row.Datatype is IoddBooleanType)
            return "";

        // Ranges the IODD declares take precedence over the width of the data type.
        if (row.Datatype is IoddSimpleDatatype { ValueRanges.Count: > 0 } range)
            return WithUnit("range " + string.Join(", ", range.ValueRanges.Select(r => IoddValueParser.Describe(r, row.Datatype, row.Display))), row, device);

        return row.Datatype switch
        {
            IoddStringType { Encoding: StringEncoding.Ascii } text => $"up to {text.FixedLength} characters",
            IoddStringType { FixedLength: var length } => $"up to {length} bytes",
            IoddOctetStringType octets => $"{octets.FixedLength} hex octets",
            IoddUIntegerType { Bits: var bits } => WithUnit($"range {Bound(0UL, row)} … {Bound(bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1, row)}", row, device),
            IoddIntegerType { Bits: var bits } => WithUnit($"range {Bound(-(1L << (bits - 1)), row)} … {Bound((1L << (bits - 1)) - 1, row)}", row, device),
            IoddFloat32Type => WithUnit("decimal", row, device),
            _ => "",
        };
    }

    /// <summary>The field's own complaint, offline — null while it reads.</summary>
    public static string? ValidationError(ParameterRow row, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "A value is required.";
        // A lone sign, point or radix prefix is left without an error while it is typed; the full
        // check applies once there is a number.
        if (IsPartialNumber(row.Datatype, text))
            return null;

        try
        {
            // A parse failure and a value outside the ranges both come back as message text, never
            // as an exception to the field.
            return IoddValueParser.Validate(IoddValueParser.Parse(text, row.Datatype, row.Display), row.Datatype, row.Display);
        }
        catch (IoddCodecException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Whether the text is a sign or a radix on its own — the state the field shows while it is being
    /// typed, which parses as nothing yet without being wrong.
    /// </summary>
    public static bool IsPartialNumber(IoddDatatype type, string text) => type is IoddIntegerType or IoddUIntegerType or IoddFloat32Type
        && text.Trim() is "-." or "+." or "0x" or "0X" or "0b" or "0B" or "+" or "-" or ".";

    /// <summary>A stored value in the IODD's display units, for the hint.</summary>
    private static string Bound(ulong stored, ParameterRow row)
        => IoddValueParser.InDisplayUnits(stored.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Datatype, row.Display);

    private static string Bound(long stored, ParameterRow row)
        => IoddValueParser.InDisplayUnits(stored.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Datatype, row.Display);

    private static string WithUnit(string text, ParameterRow row, ResolvedDevice? device)
        => device?.UnitSymbol(row.Display.UnitCode) is { Length: > 0 } unit ? $"{text} {unit}" : text;
}
