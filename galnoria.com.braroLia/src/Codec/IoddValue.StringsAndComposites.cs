using galnoria.com.braroLia.Model;

namespace galnoria.com.braroLia.Codec;

/// <summary>
/// ASCII or UTF-8 text. The text is carried as decoded: trailing NUL and
/// space padding is what a fixed-length field right-fills with. The bytes
/// are not kept; re-encoding with <see cref="IoddValueCodec.EncodeInto"/>
/// regenerates them, and rejects what the field cannot hold.
/// </summary>
public sealed record IoddStringValue(string Value) : IoddValue
{
    /// <summary>The decoded text, without the field's trailing padding.</summary>
    public string Value { get; init; } = Value;

    /// <summary>
    /// Returns the text as decoded, so trailing NUL and space padding never shows and two fields
    /// differing only in padding render alike.
    /// </summary>
    public override string ToText() => Value;
}

/// <summary>
/// A fixed run of octets, rendered the way a trace or a device dialog
/// shows them raw.
/// </summary>
public sealed record IoddOctetsValue(byte[] Value) : IoddValue
{
    /// <summary>The octets, in datum order.</summary>
    public byte[] Value { get; init; } = Value;

    /// <summary>
    /// <b>Hex, two characters per octet</b>, the raw layout of a hex dump.
    /// </summary>
    public override string ToText() => Convert.ToHexString(Value);

    /// <summary>Content equality, not array identity: two decoded copies match.</summary>
    public bool Equals(IoddOctetsValue? other)
        => other is not null && Value.AsSpan().SequenceEqual(other.Value);

    /// <summary>
    /// Hashes the octets, not the array reference, so values equal by content land in the same
    /// bucket as Equals requires.
    /// </summary>
    public override int GetHashCode()
    {
        // AddBytes feeds every octet in order; an empty array still yields a stable hash.
        var hash = new HashCode();
        hash.AddBytes(Value);
        return hash.ToHashCode();
    }
}

/// <summary>
/// A record's members, decoded - the runtime counterpart of its
/// <see cref="IoddRecordItem"/> list.
/// </summary>
/// <param name="Items">The members that were written, keyed by subindex.</param>
public sealed record IoddRecordValue(IReadOnlyDictionary<byte, IoddValue> Items)
    : IoddValue
{
    /// <summary>The value of one member, or <c>null</c> if it is a hole.</summary>
    public IoddValue? this[byte subindex] => Items.GetValueOrDefault(subindex);

    /// <summary>Each present member as <c>subindex=value</c>, in ascending subindex order.</summary>
    public override string ToText()
        => "{" + string.Join(", ", Items.OrderBy(i => i.Key)
            .Select(i => $"{i.Key}={i.Value.ToText()}")) + "}";
}

/// <summary>
/// The elements of an array of one item datatype.
/// </summary>
/// <param name="Items">The elements, subindex order from 1.</param>
public sealed record IoddArrayValue(IReadOnlyList<IoddValue> Items) : IoddValue
{
    /// <summary>
    /// Elements render in list order, which is subindex order from 1, not bit order within the
    /// datum.
    /// </summary>
    public override string ToText()
        => "[" + string.Join(", ", Items.Select(i => i.ToText())) + "]";
}
