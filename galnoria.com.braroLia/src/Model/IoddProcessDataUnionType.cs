namespace galnoria.com.braroLia.Model;

/// <summary>
/// IODD 1.2 §15.3.17 <c>&lt;ProcessDataUnionT&gt;</c>. Not a <see cref="IoddSimpleDatatype"/>
/// and has no wire representation itself.
/// </summary>
public sealed record IoddProcessDataUnionType(ProcessDataDirection Direction) : IoddDatatype
{
    /// <summary>
    /// Zero because the union has no wire form of its own; callers must not treat it as a
    /// zero-length field.
    /// </summary>
    public override int BitLength => 0;
}
