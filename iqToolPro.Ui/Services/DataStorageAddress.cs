namespace iqToolPro.Services;

/// <summary>Where a value reads and writes: its index and subindex in the device.</summary>
public readonly record struct DataStorageAddress(ushort Index, byte Subindex)
{
    /// <summary>
    /// E.g. index 60, subindex 2 gives "60.2".
    /// </summary>
    public override string ToString() => $"{Index}.{Subindex}";
}
