namespace galnoria.com.braroLia.Model;

/// <summary>
/// Datatype as used by ProcessDataIn/-Out, Index and ObjArray.
/// A DatatypeRef (IoddDatatypeRef) holds only the referenced ID and has to be
/// replaced by a concrete type (IoddResolver) before use.
/// </summary>
public abstract record IoddDatatype
{
    /// <summary>Datatype ID, if any.</summary>
    public string? Id { get; init; }
    public abstract int BitLength { get; }
}

/// <summary>DatatypeRef placeholder. May not remain after resolution (InvalidOperationException on BitLength).</summary>
public sealed record IoddDatatypeRef(string DatatypeId) : IoddDatatype
{
    /// <summary>
    /// Throwing here makes an unresolved reference fail loudly at the first bit-length read instead
    /// of yielding a wrong length.
    /// </summary>
    public override int BitLength => throw new InvalidOperationException($"DatatypeRef '{DatatypeId}' was used before resolution. Run IoddResolver first.");
}

/// <summary>Shared by BooleanT and UIntegerT. Covers both child lists.</summary>
public abstract record IoddSimpleDatatype : IoddDatatype
{
    /// <summary>
    /// Defaults to empty rather than null, so Count checks need no null guard.
    /// </summary>
    public IReadOnlyList<IoddSingleValue> SingleValues { get; init; } = Array.Empty<IoddSingleValue>();
    public IReadOnlyList<IoddValueRange>  ValueRanges  { get; init; } = Array.Empty<IoddValueRange>();

    /// <summary>True when the type has single values and no value ranges.</summary>
    public bool IsEnumeration => SingleValues.Count > 0 && ValueRanges.Count == 0;
}

public sealed record IoddBooleanType() : IoddSimpleDatatype
{
    /// <summary>
    /// Always one bit, whatever values are listed.
    /// </summary>
    public override int BitLength => 1;
}

public sealed record IoddUIntegerType(int Bits) : IoddSimpleDatatype
{
    /// <summary>
    /// Taken as given, with no range check on Bits.
    /// </summary>
    public override int BitLength => Bits;
}
