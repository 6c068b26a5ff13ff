using System.Collections.Generic;

namespace galnoria.com.braroLia.Model;

/// <summary>
/// A reference to a device-independent standard variable
/// (<c>StdVariableRef</c> element). Overrides are kept as structured lists
/// (additions, kept values, record item overrides).
/// </summary>
public sealed record StdVariableRef
{
    /// <summary>Standard variable ID, e.g. <c>StdV_VendorName</c>.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// Overrides the standard variable's default; null keeps the standard's value.
    /// </summary>
    public string? DefaultValue { get; init; }

    /// <summary>
    /// Fixed length restriction for a <c>StringT</c> standard variable, if any.
    /// </summary>
    public int? FixedLengthRestriction { get; init; }

    /// <summary>
    /// True excludes this standard variable from data storage for this device.
    /// </summary>
    public bool ExcludedFromDataStorage { get; init; }

    /// <summary>
    /// <c>SingleValue</c> children added by this ref on top of the standard's
    /// single values.
    /// </summary>
    public IReadOnlyList<IoddSingleValue> AddedSingleValues { get; init; } =
        [];

    /// <summary>
    /// Standard single values kept by this ref.
    /// </summary>
    public IReadOnlyList<string> KeptStdSingleValues { get; init; } = [];

    /// <summary>
    /// Per-RecordItem restrictions/defaults when this ref overrides a standard
    /// Record variable.
    /// </summary>
    public IReadOnlyList<IoddRecordItemInfo> RecordItemOverrides { get; init; } =
        [];
}
