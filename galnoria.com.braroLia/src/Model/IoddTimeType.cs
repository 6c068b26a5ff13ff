namespace galnoria.com.braroLia.Model;

/// <summary>IODD 1.2 §15.3.10 <c>&lt;TimeT&gt;</c>. Variable-length on the wire.</summary>
public sealed record IoddTimeType : IoddSimpleDatatype
{
    /// <summary>
    /// Zero stands for variable length here, not an empty value; size consumers must special-case
    /// it.
    /// </summary>
    public override int BitLength => 0;
}
