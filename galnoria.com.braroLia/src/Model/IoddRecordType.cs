namespace galnoria.com.braroLia.Model;

/// <summary>
/// IODD 1.2 §15.3.16 <c>&lt;RecordT&gt;</c>. <paramref name="Items"/> are the <c>RecordItem</c> entries.
/// Each item's <see cref="IoddRecordItem.Subindex"/> addresses its member for single-member
/// read/write when <see cref="SubindexAccessSupported"/> is true. It is distinct from
/// <see cref="IoddRecordItem.BitOffset"/>, which is the member's bit position within the packed container.
/// </summary>
public sealed record IoddRecordType(int Bits, IReadOnlyList<IoddRecordItem> Items)
    : IoddDatatype
{
    /// <summary>
    /// Taken from the declared attribute, not summed from the items, so padding and gaps between
    /// members stay counted.
    /// </summary>
    public override int BitLength => Bits;
    /// <summary>
    /// Defaults to true, so items are addressable by subindex unless the description says
    /// otherwise.
    /// </summary>
    public bool SubindexAccessSupported { get; init; } = true;

    /// <summary>
    /// Finds the record member whose <paramref name="subindex"/> matches, or null.
    /// </summary>
    public IoddRecordItem? Item(byte subindex) => Items.FirstOrDefault(i => i.Subindex == subindex);
}
