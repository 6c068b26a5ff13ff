// Stand-in for the IO-Link master hardware (not the product's code): the master with its ports,
// which both wire protocols drive.
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace MasterStandIn;

/// <summary>One port: its configuration as written, its power, the Data Storage the master keeps and the outputs.</summary>
sealed class Port(byte number, Device? device)
{
    public byte Number { get; } = number;
    public Device? Device { get; } = device;
    public PortConfigResult Config { get; set; } =
        new(PortMode.IolAutostart, ValidationBackup.NoDeviceCheck, IqBehavior.NoSupport, 0, 0, 0);
    public bool Powered { get; set; } = true;
    /// <summary>When a timed power off ends.</summary>
    public DateTime PowerOnAt { get; set; } = DateTime.MaxValue;
    /// <summary>When the device's startup after a restart ends.</summary>
    public DateTime ReadyAt { get; set; }
    /// <summary>Whether the master has done its startup work (validation, Data Storage) since the restart.</summary>
    public bool Started { get; set; }
    /// <summary>The DS object the master holds (001's DsDataObject layout), empty when it holds none.</summary>
    public byte[] DataStorage { get; set; } = [];
    public byte OutputEnable { get; set; }
    /// <summary>The outputs the master holds for the device, zeros until written.</summary>
    public byte[] PdOut { get; set; } = new byte[device?.PdOutLength ?? 0];
    public byte IqOut { get; set; }
}

/// <summary>
/// The master: its identification, its ports (the device on port 1) and the events it holds until
/// they are read. Time-driven changes (startup, timed power, process data, events) are brought up
/// to date by <see cref="Update"/> before each request is served.
/// </summary>
sealed class Master
{
    public const ushort VendorId = 888;
    public const uint MasterId = 0x00010001;
    /// <summary>Master according to the SMI specification.</summary>
    public const byte MasterType = 2;
    /// <summary>Features_1: PortPowerOffOn (bit 2); the batch services are not offered.</summary>
    public const byte Features1 = 0b100;
    /// <summary>Class A with PortPowerOffOn.</summary>
    public const byte PortType = 1;
    public static readonly byte[] Version = [1, 0, 0, 0];
    public static readonly byte[] SerialNumber = [.. "SI-MASTER-0001"u8, 0, 0];

    // Event qualifiers (mode, type, source master, instance application).
    private const byte PortNotification = 0x40 | 0x10 | 0x08 | 0x04, PortErrorAppears = 0xC0 | 0x30 | 0x08 | 0x04;
    private const ushort IncorrectVendorId = 0x1802, IncorrectDeviceId = 0x1803, BackupIdentityFault = 0x180A,
        DownloadFault = 0x180D, UploadCompleted = 0xFF27, DevicePluggedIn = 0xFF21, CommunicationLost = 0xFF22;

    private readonly Port[] _ports;
    private readonly TimeSpan _startup;
    private readonly List<(byte Port, ArgBlockId Source, EventEntry Event)> _events = [];

    public Master(Device device, int portCount, TimeSpan startup)
    {
        _ports = [.. Enumerable.Range(1, portCount).Select(n => new Port((byte)n, n == 1 ? device : null))];
        _startup = startup;
    }

    public int PortCount => _ports.Length;
    /// <summary>--break restore: under "Restore" an upload request is backed up instead of answered by a restore.</summary>
    public bool BacksUpUnderRestore { get; init; }
    public bool EventsPending => _events.Count > 0;

    public Port Port(byte number) => number >= 1 && number <= _ports.Length
        ? _ports[number - 1]
        : throw new Refusal(SmiErrorCode.PortNumInvalid);

    public void Update(DateTime now)
    {
        foreach (var port in _ports)
        {
            if (!port.Powered && now >= port.PowerOnAt) PowerOn(port, now);
            if (port.Device is not { } device) continue;
            if (device.RestartRequested)
            {
                device.RestartRequested = false;
                Restart(port, now);
            }
            var state = State(port, now);
            if (state is PortStatusInfo.Operate or PortStatusInfo.PortDiag && !port.Started)
            {
                port.Started = true;
                if (Mismatch(port) is { } code) Raise(port, PortErrorAppears, code);
                else if (DataStorageOn(port)) StartupDataStorage(port, device);
            }
            if (state != PortStatusInfo.Operate) continue;
            if (device.Update(now) is { } deviceEvent) _events.Add((port.Number, ArgBlockId.DeviceEvent, deviceEvent));
            if (device.UploadFlag && DataStorageOn(port)) UploadRequest(port, device);
        }
    }

    public PortStatusInfo State(Port port, DateTime now)
    {
        switch (port.Config.PortMode)
        {
            case PortMode.Deactivated: return PortStatusInfo.Deactivated;
            case PortMode.DiCq: return PortStatusInfo.DiCq;
            case PortMode.DoCq: return PortStatusInfo.DoCq;
        }
        if (!port.Powered || port.Device is not { OffLine: false }) return PortStatusInfo.NoDevice;
        // Code 3 is PREOPERATE: the device starts up.
        if (now < port.ReadyAt) return PortStatusInfo.Reserved_3;
        return Mismatch(port) is null ? PortStatusInfo.Operate : PortStatusInfo.PortDiag;
    }

    public PortStatusResult Status(Port port, DateTime now)
    {
        var state = State(port, now);
        var device = state is PortStatusInfo.Operate or PortStatusInfo.PortDiag or PortStatusInfo.Reserved_3 ? port.Device : null;
        var operate = state == PortStatusInfo.Operate;
        // PortQualityInfo: bit 0 PD in invalid, bit 1 PD out invalid.
        var quality = (operate ? 0 : 1) | (operate && port.OutputEnable != 0 ? 0 : 2);
        DiagEntry[] diagnosis = Mismatch(port) is { } code && state == PortStatusInfo.PortDiag
            ? [new DiagEntry(PortErrorAppears, code)]
            : [];
        return new PortStatusResult(state, (PortQualityInfo)quality,
            device is null ? 0 : RevisionId.V11,
            device is null ? TransmissionRate.NotDetected : TransmissionRate.Com2,
            CycleTimeOf(port), (byte)(operate ? device!.PdInLength : 0), (byte)(operate ? device!.PdOutLength : 0),
            device?.VendorId ?? 0, device?.DeviceId ?? 0, diagnosis);
    }

    public void SetConfig(Port port, PortConfigResult config, DateTime now)
    {
        if ((byte)config.PortMode > 4 || (byte)config.ValidationBackup > 4 || (byte)config.IqBehavior > 2)
            throw new Refusal(SmiErrorCode.ArgBlockValOutOfRange);
        port.Config = config;
        // A configuration without backup or restore deletes what the master held.
        if (!DataStorageOn(port)) port.DataStorage = [];
        Restart(port, now);
    }

    /// <summary>PortPowerOffOn: 0 off for a time, 1 off, 2 on.</summary>
    public void SetPower(Port port, byte mode, ushort offTimeMs, DateTime now)
    {
        if (mode is 0 or 1 && port.Powered && port.Device is not null) Raise(port, PortNotification, CommunicationLost);
        switch (mode)
        {
            case 0:
                port.Powered = false;
                port.PowerOnAt = now.AddMilliseconds(offTimeMs);
                break;
            case 1:
                port.Powered = false;
                port.PowerOnAt = DateTime.MaxValue;
                break;
            case 2:
                if (!port.Powered) PowerOn(port, now);
                break;
            default:
                throw new Refusal(SmiErrorCode.ArgBlockValOutOfRange);
        }
    }

    /// <summary>The device on the port, if it is in OPERATE.</summary>
    public Device Operating(Port port, DateTime now) => State(port, now) == PortStatusInfo.Operate
        ? port.Device!
        : throw new Refusal(SmiErrorCode.DeviceNotInOperate);

    /// <summary>
    /// Port qualifier and process data in. PQI: bit 7 PQ (data valid), bit 6 DevErr (the device
    /// warns), bit 5 DevCom (the device communicates).
    /// </summary>
    public (byte Pqi, byte[] Data) PdIn(Port port, DateTime now)
    {
        if (State(port, now) != PortStatusInfo.Operate) return (0, []);
        var device = port.Device!;
        return ((byte)(0x80 | (device.Warning ? 0x40 : 0) | 0x20), device.PdIn(now));
    }

    public void SetPdOut(Port port, byte outputEnable, byte[] data)
    {
        if (port.Device is { } device && data.Length != device.PdOutLength)
            throw new Refusal(SmiErrorCode.ArgBlockLengthInvalid);
        port.OutputEnable = outputEnable;
        port.PdOut = data;
    }

    /// <summary>The level at C/Q: in DI mode the device, which supports SIO, puts its switching signal there.</summary>
    public byte IqIn(Port port, DateTime now) =>
        (byte)(port.Config.PortMode == PortMode.DiCq && port.Powered && port.Device is { } device && device.Switching(now) ? 1 : 0);

    public void WriteDataStorage(Port port, byte[] dataStorageObject)
    {
        try
        {
            if (dataStorageObject.Length > 0) DsDataObject.Parse(dataStorageObject);
        }
        catch (InvalidDataException)
        {
            throw new Refusal(SmiErrorCode.InconsistentDsData);
        }
        port.DataStorage = dataStorageObject;
    }

    /// <summary>Takes (at most <paramref name="count"/> of) the events that match out of the queue, oldest first.</summary>
    public List<(byte Port, ArgBlockId Source, EventEntry Event)> TakeEvents(
        Func<(byte Port, ArgBlockId Source, EventEntry Event), bool> match, int count = int.MaxValue)
    {
        var taken = _events.Where(match).Take(count).ToList();
        foreach (var e in taken) _events.Remove(e);
        return taken;
    }

    private void PowerOn(Port port, DateTime now)
    {
        port.Powered = true;
        port.PowerOnAt = DateTime.MaxValue;
        if (port.Device is { } device) device.OffLine = false;
        if (port.Device is not null) Raise(port, PortNotification, DevicePluggedIn);
        Restart(port, now);
    }

    private void Restart(Port port, DateTime now)
    {
        port.ReadyAt = now + _startup;
        port.Started = false;
    }

    /// <summary>The configured cycle time, never faster than the device allows; 0 asks for the device's fastest.</summary>
    private static byte CycleTimeOf(Port port)
    {
        var minimum = port.Device?.MinCycleTimeMs ?? 0;
        return CycleTime.FromMs(Math.Max(CycleTime.ToMs(port.Config.PortCycleTime), minimum));
    }

    /// <summary>In IOL_MANUAL with a type check, the diagnosis code when the device is not the configured one.</summary>
    private static ushort? Mismatch(Port port) =>
        port.Config is { PortMode: PortMode.IolManual, ValidationBackup: not ValidationBackup.NoDeviceCheck } config
        && port.Device is { } device
            ? config.VendorId != device.VendorId ? IncorrectVendorId
            : config.DeviceId != device.DeviceId ? IncorrectDeviceId
            : null
            : null;

    /// <summary>Data Storage runs in IOL_MANUAL with "Backup + Restore" or "Restore".</summary>
    private static bool DataStorageOn(Port port) =>
        port.Config is { PortMode: PortMode.IolManual, ValidationBackup: >= ValidationBackup.CompatibleDeviceBackup };

    /// <summary>
    /// At startup an empty store, or an upload request under "Backup + Restore", is filled from the
    /// device; otherwise parameters that differ from the stored ones are restored.
    /// </summary>
    private void StartupDataStorage(Port port, Device device)
    {
        if (port.DataStorage.Length == 0
            || (port.Config.ValidationBackup == ValidationBackup.CompatibleDeviceBackup && device.UploadFlag))
            Upload(port, device);
        else if (DsDataObject.Parse(port.DataStorage).Header.ParameterChecksum != device.Checksum())
            Download(port, device);
    }

    /// <summary>The device asks for a backup: taken under "Backup + Restore", answered by a restore under "Restore".</summary>
    private void UploadRequest(Port port, Device device)
    {
        if (port.Config.ValidationBackup == ValidationBackup.CompatibleDeviceBackup || port.DataStorage.Length == 0 || BacksUpUnderRestore)
            Upload(port, device);
        else
            Download(port, device);
    }

    private void Upload(Port port, Device device)
    {
        port.DataStorage = device.Upload();
        device.UploadFlag = false;
        Raise(port, PortNotification, UploadCompleted);
    }

    private void Download(Port port, Device device)
    {
        var stored = DsDataObject.Parse(port.DataStorage);
        device.UploadFlag = false;
        if (stored.Header.VendorId != device.VendorId || stored.Header.DeviceId != device.DeviceId)
            Raise(port, PortErrorAppears, BackupIdentityFault);
        else if (!device.Download(stored))
            Raise(port, PortErrorAppears, DownloadFault);
    }

    private void Raise(Port port, byte qualifier, ushort code) =>
        _events.Add((port.Number, ArgBlockId.PortEvent, new EventEntry(qualifier, code)));
}
