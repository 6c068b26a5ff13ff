// Stand-in for the IO-Link master hardware (not the product's code): the IO-Link device on
// port 1, described by an IODD that the project's 006 library reads and resolves.
using System.Globalization;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Parsing;
using galnoria.com.braroLia.Resolution;
using galnoria.com.braroLia.Standard;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace MasterStandIn;

/// <summary>A refused request, with the IO-Link (ISDU) or SMI error code that says why.</summary>
sealed class Refusal(SmiErrorCode code) : Exception($"refused: {code} (0x{(ushort)code:X4})")
{
    public SmiErrorCode Code { get; } = code;
}

/// <summary>
/// The device: every variable of its IODD answers ISDU reads with its stored value (defaults
/// from the IODD) and takes writes that the IODD permits. Process data in sweeps its range over
/// <c>period</c>; near the top of the sweep the IODD's warning event is active.
/// </summary>
sealed class Device
{
    private const ushort DirectParametersIndex = 0, SystemCommandIndex = 2, DataStorageIndex = 3,
        DeviceStatusIndex = 36, FirstApplicationIndex = 64;
    private const string SerialNumber = "0000001";

    private readonly ResolvedDevice _iodd;
    private readonly Dictionary<ushort, byte[]> _values = [];
    private readonly IoddEvent? _warning;
    private readonly DateTime _started = DateTime.UtcNow;
    private readonly TimeSpan _period;
    private bool _warningActive;

    public Device(string ioddPath, TimeSpan period)
    {
        var document = IoddFileLoader.Load(ioddPath);
        _iodd = IoddResolver.Resolve(document);
        _period = period;
        _warning = document.Events.FirstOrDefault(e => e.Type == EventType.Warning);
        ProcessData = _iodd.ProcessData.FirstOrDefault();
        Restore(_ => true);
    }

    public ushort VendorId => _iodd.Identity.VendorId;
    public uint DeviceId => _iodd.Identity.DeviceId;
    public string Name => _iodd.DisplayName;
    public IoddProcessData? ProcessData { get; }
    public int PdInLength => ProcessData?.In is { } pd ? IoddValueCodec.ByteLength(pd.Datatype) : 0;
    public int PdOutLength => ProcessData?.Out is { } pd ? IoddValueCodec.ByteLength(pd.Datatype) : 0;
    /// <summary>The IODD's minimum cycle time in ms (CommNetworkProfile), 0 when it gives none.</summary>
    public double MinCycleTimeMs => (_iodd.CommProfile.MinCycleTimeMicroseconds ?? 0) / 1000.0;

    /// <summary>DS_UPLOAD_FLAG: the device asks the master to back up its parameters.</summary>
    public bool UploadFlag { get; set; }
    /// <summary>Set by the system commands that restart the device; the master takes it.</summary>
    public bool RestartRequested { get; set; }
    /// <summary>Back-to-box: the device stays off the line until its power is switched.</summary>
    public bool OffLine { get; set; }
    /// <summary>--break range: the device takes values its IODD forbids.</summary>
    public bool AcceptsAnyValue { get; init; }

    public byte[] Read(ushort index, byte subindex)
    {
        var variable = Variable(index);
        if (variable.AccessRights == AccessRights.WriteOnly)
            throw new Refusal(SmiErrorCode.IdxNotAccessible);
        var whole = Current(variable);
        if (subindex == 0) return whole;
        var (type, bitOffset) = Member(variable.Datatype, subindex);
        return IoddValueCodec.Encode(IoddValueCodec.DecodeAt(whole, type, bitOffset), type);
    }

    public void Write(ushort index, byte subindex, byte[] data)
    {
        var variable = Variable(index);
        if (variable.AccessRights == AccessRights.ReadOnly)
            throw new Refusal(SmiErrorCode.IdxNotAccessible);
        if (index == SystemCommandIndex)
        {
            Command(variable, subindex, data);
            return;
        }
        if (index == DataStorageIndex)
        {
            // Only DS_Command (subindex 1) is written; the rest of the object is the device's state.
            if (subindex != 1) throw new Refusal(SmiErrorCode.IdxNotAccessible);
            var (commandType, _) = Member(variable.Datatype, 1);
            Check(commandType, data);
            // DS_UploadEnd and DS_DownloadEnd close a transfer, which clears the upload request.
            if (data[0] is 2 or 4) UploadFlag = false;
            return;
        }
        if (subindex == 0)
        {
            Check(variable.Datatype, data);
            _values[index] = data;
            return;
        }
        var (type, bitOffset) = Member(variable.Datatype, subindex);
        Check(type, data);
        var changed = (byte[])_values[index].Clone();
        IoddValueCodec.EncodeInto(changed, IoddValueCodec.Decode(data, type), type, bitOffset);
        _values[index] = changed;
    }

    /// <summary>Whether the IODD's warning event is active.</summary>
    public bool Warning => _warningActive;

    /// <summary>The switching signal: on in the upper half of the sweep, like the flags in process data in.</summary>
    public bool Switching(DateTime now) => Phase(now) > 0.5;

    /// <summary>Process data in: each number sweeps its range, each flag is set in the upper half.</summary>
    public byte[] PdIn(DateTime now)
    {
        if (ProcessData?.In is not { } item) return [];
        var data = new byte[IoddValueCodec.ByteLength(item.Datatype)];
        Sweep(data, item.Datatype, 0, Phase(now));
        return data;
    }

    /// <summary>
    /// A far target weakens the signal: the IODD's first warning event appears while process data
    /// in is in the top tenth of its sweep and disappears after. Returns the change, if any.
    /// </summary>
    public EventEntry? Update(DateTime now)
    {
        var active = _warning is not null && Phase(now) > 0.9;
        if (active == _warningActive) return null;
        _warningActive = active;
        // Qualifier: mode appears (0xC0) or disappears (0x80), type warning, source device,
        // instance application.
        return new EventEntry((byte)((active ? 0xC0 : 0x80) | 0x20 | 0x04), _warning!.Code);
    }

    /// <summary>The parameters that Data Storage carries, as a DS object (001's DsDataObject layout).</summary>
    public byte[] Upload() => new DsDataObject(new DsHeader(Checksum(), VendorId, DeviceId, 0), Storable()).ToBytes();

    /// <summary>Writes the entries of a DS object back; false when the device refused one.</summary>
    public bool Download(DsDataObject ds)
    {
        var refused = false;
        foreach (var entry in ds.Entries)
        {
            try { Write(entry.Index, entry.Subindex, entry.Data); }
            catch (Refusal) { refused = true; }
        }
        return !refused;
    }

    /// <summary>Parameter checksum over the storable parameters (FNV-1a, 32 bit).</summary>
    public uint Checksum()
    {
        var hash = 2166136261;
        foreach (var b in new DsDataObject(new DsHeader(0, 0, 0, 0), Storable()).ToBytes().AsSpan(DsDataObject.HeaderSize))
            hash = (hash ^ b) * 16777619u;
        return hash;
    }

    private DsEntry[] Storable() => [.. _iodd.VariablesById.Values
        .Where(v => v.AccessRights == AccessRights.ReadWrite && !v.ExcludedFromDataStorage && _values.ContainsKey(v.Index))
        .OrderBy(v => v.Index)
        .Select(v => new DsEntry(v.Index, 0, _values[v.Index]))];

    // A device with Data Storage answers index 3 whether its IODD names it or not.
    private IoddVariable Variable(ushort index) =>
        _iodd.Variable(index)
        ?? (index == DataStorageIndex && _iodd.Features.DataStorage ? StandardDefinitions.Default.Variable("V_DataStorageIndex") : null)
        ?? throw new Refusal(SmiErrorCode.IdxNotAvail);

    /// <summary>The type and bit offset of one record item or array element.</summary>
    private static (IoddDatatype Type, int BitOffset) Member(IoddDatatype type, byte subindex) => type switch
    {
        IoddRecordType { SubindexAccessSupported: true } record when record.Item(subindex) is { } item
            => (item.Datatype, item.BitOffset),
        IoddArrayType { SubindexAccessSupported: true } array when subindex <= array.Count
            => (array.Element, IoddValueCodec.ArrayElementBitOffset(array, subindex)),
        _ => throw new Refusal(SmiErrorCode.SubIdxNotAvail),
    };

    /// <summary>Refuses data of the wrong length or with a value the IODD does not permit.</summary>
    private void Check(IoddDatatype type, byte[] data)
    {
        var length = IoddValueCodec.ByteLength(type);
        if (data.Length > length) throw new Refusal(SmiErrorCode.ValLenOvRun);
        // A string is shorter than its fixed length only where the length is not exact.
        if (data.Length < length && type is not IoddStringType { ExactLength: false })
            throw new Refusal(SmiErrorCode.ValLenUndRun);
        var value = IoddValueCodec.Decode(data, type);
        if (type is IoddRecordType record)
        {
            foreach (var item in record.Items)
                CheckValue(((IoddRecordValue)value)[item.Subindex]!, item.Datatype);
        }
        else
        {
            CheckValue(value, type);
        }
    }

    private void CheckValue(IoddValue value, IoddDatatype type)
    {
        if (AcceptsAnyValue || IoddValueParser.Validate(value, type) is null) return;
        var ranges = (type as IoddSimpleDatatype)?.ValueRanges ?? [];
        if (ranges.Count > 0 && double.TryParse(value.ToText(), CultureInfo.InvariantCulture, out var number))
        {
            if (ranges.All(r => number > double.Parse(r.UpperValue, CultureInfo.InvariantCulture)))
                throw new Refusal(SmiErrorCode.ParValGtLim);
            if (ranges.All(r => number < double.Parse(r.LowerValue, CultureInfo.InvariantCulture)))
                throw new Refusal(SmiErrorCode.ParValLtLim);
        }
        throw new Refusal(SmiErrorCode.ParValOutOfRng);
    }

    /// <summary>SystemCommand: the IODD's values, plus the block parameter commands with Data Storage.</summary>
    private void Command(IoddVariable variable, byte subindex, byte[] data)
    {
        if (subindex != 0) throw new Refusal(SmiErrorCode.SubIdxNotAvail);
        if (data.Length != 1) throw new Refusal(data.Length > 1 ? SmiErrorCode.ValLenOvRun : SmiErrorCode.ValLenUndRun);
        var command = data[0];
        var listed = ((IoddSimpleDatatype)variable.Datatype).SingleValues
            .Any(v => v.Value == command.ToString(CultureInfo.InvariantCulture));
        if (!listed && !(command is >= 1 and <= 6 && _iodd.Features.DataStorage))
            throw new Refusal(SmiErrorCode.FuncNotAvail);
        switch (command)
        {
            case 5: // ParamDownloadStore: ask the master to back the parameters up.
                UploadFlag = true;
                break;
            case 128: // Device reset
                RestartRequested = true;
                break;
            case 129: // Application reset: the device's own parameters go back to their defaults.
                Restore(v => v.Index >= FirstApplicationIndex);
                break;
            case 130: // Restore factory settings
                Restore(_ => true);
                UploadFlag = true;
                break;
            case 131: // Back-to-box
                Restore(_ => true);
                OffLine = true;
                break;
        }
    }

    /// <summary>Sets the chosen writable variables (and read-only ones not yet set) to their IODD defaults.</summary>
    private void Restore(Func<IoddVariable, bool> which)
    {
        // Write-only commands hold no value, and the direct parameters and Data Storage object are
        // computed from the device's state.
        foreach (var variable in _iodd.VariablesById.Values.Where(v => v.AccessRights != AccessRights.WriteOnly
            && v.Index is not (DirectParametersIndex or DataStorageIndex)))
        {
            if (which(variable) && (variable.AccessRights == AccessRights.ReadWrite || !_values.ContainsKey(variable.Index)))
                _values[variable.Index] = Default(variable);
        }
    }

    private static byte[] Default(IoddVariable variable)
    {
        var type = variable.Datatype;
        if (type is IoddStringType)
            return IoddValueCodec.Encode(new IoddStringValue(variable.Id == "V_SerialNumber" ? SerialNumber : variable.DefaultValue ?? ""), type);
        if (variable.DefaultValue is { } text) return IoddValueCodec.Encode(IoddValueParser.Parse(text, type), type);
        var data = new byte[IoddValueCodec.ByteLength(type)];
        if (type is IoddRecordType record)
        {
            foreach (var info in variable.RecordItemInfos)
            {
                if (info.DefaultValue is { } itemText && record.Item(info.Subindex) is { } item)
                    IoddValueCodec.EncodeInto(data, IoddValueParser.Parse(itemText, item.Datatype), item.Datatype, item.BitOffset);
            }
        }
        return data;
    }

    /// <summary>The value as it is now: stored, or computed for the objects that follow the device's state.</summary>
    private byte[] Current(IoddVariable variable) => variable.Index switch
    {
        DirectParametersIndex => DirectParameters(),
        DataStorageIndex => IoddValueCodec.Encode(new IoddRecordValue(new Dictionary<byte, IoddValue>
        {
            [1] = new IoddUIntegerValue(0),
            // State_Property: bit 7 is DS_UPLOAD_FLAG, the state (bits 1-2) is inactive.
            [2] = new IoddUIntegerValue(UploadFlag ? 0x80u : 0u),
            [3] = new IoddUIntegerValue((ulong)(Upload().Length - DsDataObject.HeaderSize)),
            [4] = new IoddUIntegerValue(Checksum()),
            // Index_List: index and subindex of each stored parameter, ended by index 0.
            [5] = new IoddOctetsValue([.. Storable().SelectMany(e => new[] { (byte)(e.Index >> 8), (byte)e.Index, e.Subindex }), 0, 0, 0]),
        }), variable.Datatype),
        // Device status: maintenance required while the warning is active.
        DeviceStatusIndex => [(byte)(_warningActive ? 1 : 0)],
        _ when variable.Id == "V_Temperature" => IoddValueCodec.Encode(new IoddIntegerValue(
            (long)(350 + 20 * Math.Sin((DateTime.UtcNow - _started).TotalMinutes))), variable.Datatype),
        _ when variable.Id == "V_OperatingHours" => IoddValueCodec.Encode(new IoddUIntegerValue(
            (ulong)(DateTime.UtcNow - _started).TotalHours), variable.Datatype),
        _ => _values[variable.Index],
    };

    /// <summary>Direct parameter page 1: cycle times, M-sequence, revision, PD lengths, identity.</summary>
    private byte[] DirectParameters()
    {
        var page = new byte[16];
        page[2] = CycleTime.FromMs(MinCycleTimeMs);
        page[3] = (byte)(_iodd.CommProfile.MSequenceCapability ?? 0);
        page[4] = 0x11;
        page[5] = PdLengthCode(ProcessData?.In?.BitLength ?? 0);
        page[6] = PdLengthCode(ProcessData?.Out?.BitLength ?? 0);
        page[7] = (byte)(VendorId >> 8);
        page[8] = (byte)VendorId;
        page[9] = (byte)(DeviceId >> 16);
        page[10] = (byte)(DeviceId >> 8);
        page[11] = (byte)DeviceId;
        return page;
    }

    /// <summary>Up to 16 bits the length in bits, above that in octets less one with bit 7 set; bit 6 is SIO.</summary>
    private byte PdLengthCode(int bits) => (byte)((bits <= 16 ? bits : 0x80 | (bits / 8 - 1))
        | (_iodd.CommProfile.SioSupported == true ? 0x40 : 0));

    /// <summary>A triangle wave from 0 up to 1 and back over one period.</summary>
    private double Phase(DateTime now)
    {
        var t = (now - _started).TotalSeconds / _period.TotalSeconds % 1;
        return t < 0.5 ? 2 * t : 2 - 2 * t;
    }

    private static void Sweep(Span<byte> data, IoddDatatype type, int bitOffset, double phase)
    {
        switch (type)
        {
            case IoddRecordType record:
                foreach (var item in record.Items)
                    Sweep(data, item.Datatype, bitOffset + item.BitOffset, phase);
                break;
            case IoddBooleanType:
                IoddValueCodec.EncodeInto(data, new IoddBooleanValue(phase > 0.5), type, bitOffset);
                break;
            case IoddUIntegerType or IoddIntegerType:
                var simple = (IoddSimpleDatatype)type;
                var (low, high) = simple.ValueRanges.Count > 0
                    ? (double.Parse(simple.ValueRanges[0].LowerValue, CultureInfo.InvariantCulture),
                        double.Parse(simple.ValueRanges[0].UpperValue, CultureInfo.InvariantCulture))
                    : (0, Math.Pow(2, type.BitLength - (type is IoddIntegerType ? 1 : 0)) - 1);
                IoddValueCodec.EncodeInto(data, new IoddIntegerValue((long)(low + phase * (high - low))), type, bitOffset);
                break;
        }
    }
}
