namespace galnoria.com.braroLia.Model;

/// <summary>IODD 1.2 §15.3.11 <c>&lt;TimeSpanT&gt;</c>. Variable-length on the wire.</summary>
public sealed record IoddTimeSpanType : IoddSimpleDatatype
{
    /// <summary>
    /// Zero marks variable length, as for TimeT, not an empty value.
    /// </summary>
    public override int BitLength => 0;
}
