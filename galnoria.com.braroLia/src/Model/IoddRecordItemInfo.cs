namespace galnoria.com.braroLia.Model;

/// <summary>
/// Per-subindex constraints on a <c>RecordT</c> <c>Variable</c>:
/// an optional default value and the data-storage exclusion flag.
/// </summary>
public sealed record IoddRecordItemInfo(
    byte Subindex,
    string? DefaultValue = null,
    bool ExcludedFromDataStorage = false);
