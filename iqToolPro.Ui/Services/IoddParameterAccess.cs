using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// One parameter, exactly as the loaded IODD describes it. IODD is a published,
/// controlled format, so everything the UI needs to know about a parameter is
/// here rather than guessed from its name: how it is laid out in the device's
/// own memory, whether it may be written, the text it carries, the units and
/// ranges it is shown in and the values it may take.
/// </summary>
public sealed record ParameterRow
{
    public required string VariableId    { get; init; }
    public required ushort Index          { get; init; }
    public required IoddDatatype Datatype { get; init; }
    public required AccessRights Access   { get; init; }

    /// <summary>The device's own numbering, not a position in the table.</summary>
    public byte Subindex                   { get; init; }

    public string Name                     { get; init; } = "";
    public string Description              { get; init; } = "";
    public DisplayInfo Display             { get; init; } = DisplayInfo.None;

    /// <summary>The device may change this while it is running.</summary>
    public bool Dynamic                    { get; init; }

    /// <summary>
    /// The record this field sits in, or null.
    /// <para>
    /// Only a record that answers a subindex by itself is written field by field.
    /// One that only answers whole is read whole, changed where the field sits, and
    /// written back.
    /// </para>
    /// </summary>
    public IoddRecordType? ParentRecord    { get; init; }
    public int BitOffset                   { get; init; }

    /// <summary>
    /// Unique per variable and subindex, so fields of one record can share a variable id.
    /// </summary>
    public string Key                      => $"{VariableId}:{Subindex}";
    public bool IsWritable                 => Access != AccessRights.ReadOnly;
    public bool IsReadable                 => Access != AccessRights.WriteOnly;

    /// <summary>Only values added by name are listed. A range of values is shown as a number, not a menu.</summary>
    public bool IsEnumeration              => Datatype is IoddSimpleDatatype { SingleValues.Count: > 0, ValueRanges.Count: 0 };

    public IReadOnlyList<IoddSingleValue> Choices
        => Datatype is IoddSimpleDatatype s ? s.SingleValues : [];
}

/// <summary>Reads and writes parameters with the connection the user already has open.</summary>
public sealed class IoddParameterAccess(IAsyncSmiClient smi, ResolvedDevice device, byte port)
{
    private readonly IAsyncSmiClient _smi         = smi;
    private readonly ResolvedDevice  _device      = device;
    private readonly byte            _port        = port;

    public async Task<IoddValue> ReadAsync(ParameterRow row, CancellationToken ct = default)
    {
        if (!row.IsReadable)
            throw new InvalidOperationException($"'{row.Name}' is write only.");

        // A field outside any record, or in a record that answers by subindex, is read on its own.
        if (row.ParentRecord is null || row.ParentRecord.SubindexAccessSupported)
            return IoddValueCodec.Decode(await ReadRawAsync(row.Index, row.Subindex, ct), row.Datatype);

        // A record that only answers as a whole: read it all and look one field out.
        var blob   = await ReadRawAsync(row.Index, 0, ct);
        var record = (IoddRecordValue)IoddValueCodec.Decode(blob, row.ParentRecord);
        // The whole record is decoded even though one field is wanted, so reading several fields
        // of it costs one device read each.
        return record[row.Subindex] ?? throw new InvalidOperationException($"Subindex {row.Subindex} missing from the record.");
    }

    public async Task<IoddRecordValue> ReadRecordAsync(ushort index, IoddRecordType record, CancellationToken ct = default)
        => (IoddRecordValue)IoddValueCodec.Decode(await ReadRawAsync(index, 0, ct), record);

    /// <summary>Validates the value against the IODD before writing.</summary>
    public async Task WriteAsync(ParameterRow row, IoddValue value, CancellationToken ct = default)
    {
        // Access is checked first so a read-only parameter reports that, not a value error.
        if (IoddValueParser.ValidateWritable(row.Access) is { } canWrite)
            throw new InvalidOperationException(canWrite);
        if (IoddValueParser.Validate(value, row.Datatype, row.Display) is { } error)
            throw new InvalidOperationException(error);

        await WriteUncheckedAsync(row, value, ct);
    }

    /// <summary>
    /// Checks only the access rights, not the value against its datatype.
    /// </summary>
    public async Task WriteUncheckedAsync(ParameterRow row, IoddValue value, CancellationToken ct = default)
    {
        if (IoddValueParser.ValidateWritable(row.Access) is { } canWrite)
            throw new InvalidOperationException(canWrite);

        // A record that only answers whole is read, changed where the field sits, and written back whole.
        var oldRecord = row.ParentRecord;
        if (oldRecord is not null && !oldRecord.SubindexAccessSupported)
        {
            var blob = await ReadRawAsync(row.Index, 0, ct);
            // A short or long read is fitted to the record's declared length before the field is
            // placed, so the encoder's bit offset lands inside the buffer; bytes are kept at the
            // end, so a two-byte read into a four-byte record gains two zero bytes in front.
            if (blob.Length != IoddValueCodec.ByteLength(oldRecord))
                blob = Resize(blob, IoddValueCodec.ByteLength(oldRecord));
            // The other fields keep the bytes just read, so only this field's bits change when the
            // whole record is written back.
            IoddValueCodec.EncodeInto(blob, value, row.Datatype, row.BitOffset);
            // Subindex 0 addresses the whole record; writing the field's own subindex would be
            // refused by such a device.
            await WriteRawAsync(row.Index, 0, blob, ct);
            return;
        }

        var data = IoddValueCodec.Encode(value, row.Datatype);
        await WriteRawAsync(row.Index, row.Subindex, data, ct);
    }

    /// <summary>
    /// Writes the given octets untouched, without encoding them through the datatype.
    /// Only the access rights are checked.
    /// </summary>
    public async Task WriteOctetsUncheckedAsync(ParameterRow row, byte[] data, CancellationToken ct = default)
    {
        if (IoddValueParser.ValidateWritable(row.Access) is { } canWrite)
            throw new InvalidOperationException(canWrite);
        // Raw octets carry no bit offset to place them inside a whole record, so such a field is
        // refused rather than written on its own.
        if (row.ParentRecord is { SubindexAccessSupported: false })
            throw new InvalidOperationException(row.Name +
                " belongs to a record that only answers as a whole, so it cannot be written on its own.");

        await WriteRawAsync(row.Index, row.Subindex, data, ct);
    }

    /// <summary>
    /// Presses an operator command, which is an ordinary writable parameter whose controls carry its value instead of a typed one.
    /// </summary>
    public async Task PressAsync(MenuButton button, CancellationToken ct = default)
    {
        var variable = _device.Variable(button.VariableId)
            ?? throw new InvalidOperationException($"Unknown variable '{button.VariableId}'.");

        // A button carries its value as text, so it is parsed with no display.
        var value = IoddValueParser.Parse(button.ButtonValue, variable.Datatype, (DisplayInfo?)null);
        var data  = IoddValueCodec.Encode(value, variable.Datatype);
        // The button's value is always written to subindex 0 of its variable, whatever the
        // variable's layout.
        await WriteRawAsync(variable.Index, 0, data, ct);
    }

    /// <summary>
    /// Whether a condition is true of the device right now, or null where it cannot be said.
    /// A condition that cannot be read is not false.
    /// </summary>
    public Task<bool?> EvaluateAsync(IoddCondition condition, CancellationToken ct = default)
        => DecideAsync(condition, new Dictionary<string, IoddValue?>(), ct);

    /// <summary>
    /// Evaluates a batch of conditions, reading each variable once.
    /// </summary>
    public async Task<IReadOnlyDictionary<IoddCondition, bool?>> EvaluateAllAsync(
        IEnumerable<IoddCondition> conditions, CancellationToken ct = default)
    {
        var reads   = new Dictionary<string, IoddValue?>();
        var results = new Dictionary<IoddCondition, bool?>();
        foreach (var condition in conditions)
            results[condition] = results.ContainsKey(condition) ? results[condition] : await DecideAsync(condition, reads, ct);
        return results;
    }

    private async Task<bool?> DecideAsync(
        IoddCondition condition, Dictionary<string, IoddValue?> reads, CancellationToken ct)
    {
        if (_device.Variable(condition.VariableId) is not { } variable)
            return null;

        IoddValue? value;
        // Every condition on a variable shares one cache entry, and all read subindex 0, the whole
        // variable, so a field is looked out of the decoded record below.
        if (!reads.TryGetValue(condition.VariableId, out value))
        {
            try { value = IoddValueCodec.Decode(await ReadRawAsync(variable.Index, 0, ct), variable.Datatype); }
            catch (Exception) { value = null; }
            reads[condition.VariableId] = value;
        }
        if (value is null)
            return null;

        // Compared as text, ignoring case.
        var actual = condition.Subindex is { } index && value is IoddRecordValue record
            ? record[index]
            : value;
        // A missing field yields false, not null, because the variable itself was read.
        return actual is not null && string.Equals(actual.ToText(), condition.Value, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<byte[]> ReadRawAsync(ushort index, byte subindex, CancellationToken ct)
        => (await _smi.DeviceReadAsync(_port, index, subindex, ct)).Data;

    private Task WriteRawAsync(ushort index, byte subindex, byte[] data, CancellationToken ct)
        => _smi.DeviceWriteAsync(_port, index, subindex, data, ct);

    /// <summary>Fits the bytes to the given length, placed at its end.</summary>
    private static byte[] Resize(byte[] source, int length)
    {
        var result = new byte[length];
        int take   = Math.Min(source.Length, length);
        // Copying to the end and taking the first bytes keeps the head of the source; with source
        // 1 2 3 and length 2 the result is 1 2, with length 5 it is 0 0 1 2 3.
        Array.Copy(source, 0, result, length - take, take);
        return result;
    }
}
