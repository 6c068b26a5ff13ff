/*
 * Models a fixed-count array whose size derives from its element type.
 */
namespace galnoria.com.braroLia.Model;

/// <summary>IODD 1.2 §15.3.18 <c>&lt;ArrayT&gt;</c>.</summary>
public sealed record IoddArrayType(int Count, IoddDatatype Element) : IoddDatatype
{
    /// <summary>
    /// Example: 4 elements of 16 bits give 64 bits.
    /// </summary>
    public override int BitLength => Count * Element.BitLength;
    public bool SubindexAccessSupported { get; init; } = true;
}
