/*
 * Models the 32-bit float datatype with a fixed bit length.
 */
namespace galnoria.com.braroLia.Model;

/// <summary>IODD 1.2 §15.3.7 <c>&lt;Float32T&gt;</c>.</summary>
public sealed record IoddFloat32Type : IoddSimpleDatatype
{
    public override int BitLength => 32;
}
