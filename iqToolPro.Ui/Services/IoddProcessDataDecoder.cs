using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// Decodes live Process Data through the IODD datatype and its display treatment.
/// A record datatype is shown as its members; any other datatype is shown as one
/// whole-item value.
/// </summary>
public static class IoddProcessDataDecoder
{
    public static IReadOnlyList<DecodedProcessDataItem> DecodeIn(
        ResolvedDevice device,
        byte[] data) =>
        Decode(device, data, ProcessDataDirection.In);

    public static IReadOnlyList<DecodedProcessDataItem> DecodeOut(
        ResolvedDevice device,
        byte[] data) =>
        Decode(device, data, ProcessDataDirection.Out);

    /// <summary>
    /// Decodes the resolved DEVICE's Input-Data bytes through
    /// <see cref="IoddValueCodec"/> and returns a map of IODD values, using the same
    /// layout selection as the structured path below: an
    /// <see cref="IoddRecordValue"/> contributes every one of its items by key; any other
    /// value becomes a single entry at key 0. Empty when the payload is
    /// empty, the device declares no input process data, or the codec cannot decode the
    /// buffer.
    /// </summary>
    public static IReadOnlyDictionary<byte, IoddValue> DecodeInValues(
        ResolvedDevice device,
        byte[] data)
    {
        // An empty payload returns before layout selection, so a bit length of 0 is never used to
        // pick a layout.
        if (data.Length == 0)
        {
            return new Dictionary<byte, IoddValue>();
        }

        // The frame length in bits picks the layout; for example, a 4-byte frame looks for a
        // layout declaring 32 bits.
        var port = SelectLayout(device, data.Length * 8, ProcessDataDirection.In)?.In;
        if (port is null)
        {
            return new Dictionary<byte, IoddValue>();
        }

        try
        {
            var value = IoddValueCodec.Decode(data, port.Datatype);
            // A non-record value is stored under key 0, the same key the whole-item output field
            // uses.
            return value is IoddRecordValue record
                ? record.Items.ToDictionary(pair => pair.Key, pair => pair.Value)
                : new Dictionary<byte, IoddValue> { [0] = value };
        }
        catch (IoddCodecException)
        {
            // Undecodable data yields an empty map rather than partial values.
            return new Dictionary<byte, IoddValue>();
        }
    }

    /// <summary>
    /// The resolved device's OUTPUT process-data fields: a structured output record's
    /// shown members as editable fields, or one whole-item field for a scalar output.
    /// Empty when the device declares no Process Data Out.
    /// </summary>
    public static IReadOnlyList<ProcessDataField> OutFields(ResolvedDevice device, int frameBytes)
    {
        // The bit length comes from the caller's frame size, not from any payload.
        var variant = SelectLayout(device, frameBytes * 8, ProcessDataDirection.Out);
        var port = variant?.Out;
        if (port is null)
        {
            return Array.Empty<ProcessDataField>();
        }

        // Display treatment keyed by the port's own id wins; the variant id is only a fallback.
        var display = device.DisplayFor(port.Id) ?? device.DisplayFor(variant!.Id);
        if (port.Datatype is IoddRecordType record)
        {
            return Shown(record, display)
                .Select(member => new ProcessDataField(
                    member.Subindex,
                    device.Text(member.Name) ?? $"Subindex {member.Subindex}",
                    member.Datatype,
                    member.BitOffset,
                    display?.For(member.Subindex) ?? DisplayInfo.None))
                .ToArray();
        }

        // A scalar output is one field at subindex 0 and bit offset 0, covering the whole item.
        return new[]
        {
            new ProcessDataField(
                0,
                device.Text(port.Name) ?? "Process Data Out",
                port.Datatype,
                0,
                display?.WholeItem ?? DisplayInfo.None),
        };
    }

    /// <summary>
    /// The variant selection rule shared by the read-only
    /// (<see cref="DecodeIn"/>) and editable (<see cref="OutFields"/>) paths: only
    /// variants that declare the requested direction are considered. A single such
    /// variant is always used; among several, the first whose layout for that direction
    /// matches <paramref name="bitLength"/> wins, otherwise the first one.
    /// Null when no variant declares the direction.
    /// </summary>
    public static IoddProcessData? SelectLayout(ResolvedDevice device, int bitLength, ProcessDataDirection direction)
    {
        var usable = device.ProcessData
            .Where(pd => (direction == ProcessDataDirection.In ? pd.In : pd.Out) is not null)
            .ToArray();
        // With zero or one usable variant, no bit-length match is required, so a lone layout is
        // used even when the frame size differs.
        if (usable.Length <= 1)
        {
            return usable.FirstOrDefault();
        }

        // Several layouts with the same bit length resolve by declaration order, and with no match
        // the first usable one is used.
        return usable.FirstOrDefault(pd =>
                (direction == ProcessDataDirection.In ? pd.In : pd.Out)!.BitLength == bitLength)
            ?? usable[0];
    }

    private static IReadOnlyList<DecodedProcessDataItem> Decode(
        ResolvedDevice device,
        byte[] data,
        ProcessDataDirection direction)
    {
        if (data.Length == 0)
        {
            return Array.Empty<DecodedProcessDataItem>();
        }

        // Same selection rule as DecodeInValues/OutFields.
        var selectedDevice = SelectLayout(device, data.Length * 8, direction);
        // The port is re-read for the requested direction because the selected variant may declare
        // both directions.
        var port = direction == ProcessDataDirection.In ? selectedDevice?.In : selectedDevice?.Out;
        if (port is null)
        {
            return Array.Empty<DecodedProcessDataItem>();
        }

        // Display is looked up by port id first, then by variant id, matching the lookup used for
        // output fields.
        var display = device.DisplayFor(port.Id) ?? device.DisplayFor(selectedDevice?.Id);
        try
        {
            var value = IoddValueCodec.Decode(data, port.Datatype);

            // Both checks are required: only a record datatype whose decoded value is also a
            // record is split into members.
            if (port.Datatype is IoddRecordType record &&
                value is IoddRecordValue members)
            {
                // Items follow the record's declared member order, not the order of the display
                // listing.
                return Shown(record, display)
                    .Select(member => new DecodedProcessDataItem(
                        member.Subindex,
                        device.Text(member.Name) ?? $"Subindex {member.Subindex}",
                        Format(device, members[member.Subindex], member.Datatype, display?.For(member.Subindex))))
                    .ToArray();
            }

            // Without a device text, the fallback label names the direction.
            var label = device.Text(port.Name) ?? (direction == ProcessDataDirection.In ? "Process Data In" : "Process Data Out");
            return new[] { new DecodedProcessDataItem(null, label, Format(device, value, port.Datatype, display?.WholeItem)) };
        }
        catch (IoddCodecException)
        {
            // Data the codec cannot decode yields no items rather than an invented value.
            return Array.Empty<DecodedProcessDataItem>();
        }
    }

    /// <summary>The record members to SHOW: when the display treatment lists members
    /// by subindex, exactly those; otherwise every member.</summary>
    public static IEnumerable<IoddRecordItem> Shown(IoddRecordType record, ProcessDataDisplay? display) =>
        display?.BySubindex is { Count: > 0 } members
            ? record.Items.Where(member => members.ContainsKey(member.Subindex))
            : record.Items;

    /// <summary>
    /// A null value is shown as a dash instead of being passed to the formatter.
    /// </summary>
    private static string Format(ResolvedDevice device, IoddValue? value, IoddDatatype type, DisplayInfo? display) =>
        value is null
            ? "—"
            : IoddValueFormatter.Format(value, type, display, device);
}
