using System.Globalization;

namespace galnoria.com.braroLia.Codec;

/// <summary>
/// A value carried in process data, tagged with the kind of data type that describes it.
///
/// The type is what makes the decoded value convertible back into bytes without loss - an
/// integer of a given width and a float are not interchangeable.
/// </summary>
public abstract record IoddValue
{
    /// <summary>The value in a form that survives being re-parsed.</summary>
    public abstract string ToText();
}

/// <summary>BooleanT.</summary>
public sealed record IoddBooleanValue(bool Value) : IoddValue
{
    /// <summary>
    /// Lower-case literals match bool.Parse as well as xsd boolean text.
    /// </summary>
    public override string ToText() => Value ? "true" : "false";
}

/// <summary>IntegerT, after sign extension over its declared bit length.</summary>
public sealed record IoddIntegerValue(long Value) : IoddValue
{
    public override string ToText() => Value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>UIntegerT.</summary>
public sealed record IoddUIntegerValue(ulong Value) : IoddValue
{
    public override string ToText() => Value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Float32T.</summary>
public sealed record IoddFloatValue(float Value) : IoddValue
{
    /// <summary>
    /// "R" round-trips the float, so re-parsing yields the same bits.
    /// </summary>
    public override string ToText() => Value.ToString("R", CultureInfo.InvariantCulture);
}
