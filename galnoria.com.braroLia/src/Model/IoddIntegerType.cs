namespace galnoria.com.braroLia.Model;

/// <summary>
/// IODD 1.2 §15.3.6 <c>&lt;IntegerT&gt;</c>. <paramref name="Bits"/> is the raw
/// <c>BitLength</c> attribute.
/// </summary>
public sealed record IoddIntegerType(int Bits) : IoddSimpleDatatype
{
    /// <summary>
    /// Passed through unvalidated, so a zero or negative attribute value reaches every size
    /// calculation as is.
    /// </summary>
    public override int BitLength => Bits;
}
