namespace galnoria.com.braroLia.Model;

/// <summary>IODD 1.2 §15.3.9 <c>&lt;OctetStringT&gt;</c>. <paramref name="FixedLength"/> is in bytes.</summary>
public sealed record IoddOctetStringType(int FixedLength) : IoddSimpleDatatype
{
    /// <summary>
    /// Bytes to bits, so 4 octets report 32 bits.
    /// </summary>
    public override int BitLength => FixedLength * 8;
}
