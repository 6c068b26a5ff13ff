namespace galnoria.com.braroLia.Model;

/// <summary>Text element referenced by ID.</summary>
public sealed record TextRef(string TextId)
{
    /// <summary>
    /// Returns the bare ID so that interpolating a reference yields the ID itself.
    /// </summary>
    public override string ToString() => TextId;
}

/// <summary>Fixed enumeration value with optional name and description.</summary>
public sealed record IoddSingleValue(string Value, TextRef? Name = null, TextRef? Description = null);

/// <summary>Value range with optional name and description.</summary>
public sealed record IoddValueRange(string LowerValue, string UpperValue, TextRef? Name = null, TextRef? Description = null);

/// <summary>Condition on the value of a referenced variable, optionally at a subindex.</summary>
public sealed record IoddCondition(string VariableId, string Value, byte? Subindex = null);

/// <summary>
/// Display metadata of a simple value element. Fields merge independently
/// (see <see cref="Merge"/>).
/// </summary>
public sealed record DisplayInfo(
    double? Gradient = null, double? Offset = null,
    int?    UnitCode  = null, string? DisplayFormat = null)
{
    public static readonly DisplayInfo None = new();
    /// <summary>
    /// A record built with no arguments is empty, so None is the identity for Merge in either
    /// position.
    /// </summary>
    public bool IsEmpty => Gradient is null && Offset is null && UnitCode is null && DisplayFormat is null;

    /// <summary>Fills remaining fields from <paramref name="other"/>; present fields win.</summary>
    public DisplayInfo Merge(DisplayInfo? other) => other is null ? this : new(
        Gradient      ?? other.Gradient,  Offset   ?? other.Offset,
        UnitCode      ?? other.UnitCode,  DisplayFormat ?? other.DisplayFormat);
}
