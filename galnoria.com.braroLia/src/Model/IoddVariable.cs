using System;
using System.Collections.Generic;
using System.Linq;

namespace galnoria.com.braroLia.Model;

/// <summary>
/// A device-defined ISDU variable (<c>Variable</c> element in the IODD).
/// Immutable; referenced standard variables are described by
/// <see cref="StdVariableRef"/>.
/// </summary>
public sealed record IoddVariable
{
    /// <summary>Unique ID within the device, e.g. <c>V_ApplicationSpecificTag</c>.</summary>
    public required string Id { get; init; }

    /// <summary>ISDU index.</summary>
    public required ushort Index { get; init; }

    /// <summary>
    /// Read/write permission for the ISDU index.
    /// </summary>
    public required AccessRights AccessRights { get; init; }

    /// <summary>
    /// Type used to interpret the raw bytes at Index.
    /// </summary>
    public required IoddDatatype Datatype { get; init; }

    /// <summary>
    /// Raw default text for the whole variable; RecordT subindex defaults come from RecordItemInfos
    /// instead.
    /// </summary>
    public string? DefaultValue { get; init; }

    /// <summary>
    /// Text references are resolved elsewhere; null when the IODD gives no name.
    /// </summary>
    public TextRef? Name { get; init; }

    public TextRef? Description { get; init; }

    /// <summary>Value changes during operation.</summary>
    public bool Dynamic { get; init; }

    /// <summary>Writing this variable can have side effects on other variables.</summary>
    public bool ModifiesOtherVariables { get; init; }

    /// <summary>
    /// The IODD marks this variable as one the device must support.
    /// </summary>
    public bool Mandatory { get; init; }

    /// <summary>Excluded from data storage.</summary>
    public bool ExcludedFromDataStorage { get; init; }

    /// <summary>
    /// RecordT item constraints (subindex + optional default).
    /// </summary>
    public IReadOnlyList<IoddRecordItemInfo> RecordItemInfos { get; init; } =
        Array.Empty<IoddRecordItemInfo>();

    /// <summary>
    /// Default for a RecordT subindex, from <see cref="RecordItemInfos"/>.
    /// Null when the item has no <c>DefaultValue</c> or the subindex isn't
    /// described here.
    /// </summary>
    public string? DefaultFor(byte subindex) =>
        RecordItemInfos.FirstOrDefault(i => i.Subindex == subindex)?.DefaultValue;
}
