namespace galnoria.com.braroLia.Model;

/// <summary>
/// IODD 1.2 §15.3.8 <c>&lt;StringT&gt;</c>. <paramref name="FixedLength"/> is in bytes.
/// </summary>
public sealed record IoddStringType(int FixedLength, StringEncoding Encoding)
    : IoddSimpleDatatype
{
    /// <summary>
    /// Bytes to bits; for example, a 16-byte string reports 128 bits.
    /// </summary>
    public override int BitLength => FixedLength * 8;
    /// <summary>Spec/xsd default <c>true</c>.</summary>
    public bool ExactLength { get; init; } = true;
}
