using System.Buffers.Binary;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

/// <summary>
/// High-level SMI client.
/// PortNumber handling follows V1.1 §7.1.3:
///   - PortNumber 0 → SMI-internal; addressed via SMI_xxx SIDs.
///   - PortNumber 1..n → port-associated.
/// </summary>
public sealed class SmiClient : ISmiClient
{
    /// <summary>
    /// All traffic goes through this transport; the client adds only request framing and
    /// serialisation, so the transport need not be thread-safe for calls made through this
    /// instance.
    /// </summary>
    private readonly ISmiTransport _transport;
    private readonly byte          _clientId;

    /// <summary>
    /// Transaction counter, advanced only by NextTxId; the starting value has no meaning of its own
    /// beyond being non-zero.
    /// </summary>
    private byte     _txId = 0xAA;
    /// <summary>
    /// Guards one full request/response exchange so concurrent callers on this instance cannot
    /// interleave frames on the shared transport.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// The same clientId is written into every request context and passed to the transport, so all
    /// calls from this instance share one client identity.
    /// </summary>
    public SmiClient(ISmiTransport transport, byte clientId = 1)
    {
        _transport = transport;
        _clientId  = clientId;
    }

    // ── generic SMI request dispatcher ───────────────────────────────────────

    /// <summary>
    /// Backward-compatible send helper for existing callers that already know
    /// the target port separately from the SMI ExpectedArgBlockId.
    /// Prefer <see cref="SendAndReceive(SmiRequest)"/> for new code.
    /// </summary>
    internal byte[] SendAndReceive(byte portNumber, ArgBlockId expArgBlockId, byte[] argBlock)
    {
        // Wraps the separate arguments into a request so both overloads take the same locked path.
        return SendAndReceive(new SmiRequest(portNumber, expArgBlockId, argBlock));
    }

    /// <summary>
    /// Send an already-built SMI request. The request carries its own target
    /// PortNumber, per IO-Link SMI V1.1 §7.1.3 / §7.2.
    /// </summary>
    internal byte[] SendAndReceive(SmiRequest request)
    {
        // The lock spans both building and parsing; releasing it between send and receive could
        // pair one caller's response with another caller's request.
        lock (_lock)
        {
            // The context is built from the instance clientId, so callers cannot choose a
            // different client per request.
            byte[] ctx = SmiCodec.BuildRequestContext(_clientId, request);
            // Whatever the response-context parser throws or returns reaches the caller unchanged;
            // no retry is attempted here.
            return SmiCodec.ParseResponseContext(_transport.SendAndReceive(_clientId, ctx));
        }
    }

    /// <summary>
    /// Returns the canonical "no argblock" placeholder used by SMI_Void (0xFFF0).
    /// </summary>
    internal static byte[] VoidBlock()
    {
        // The void ArgBlock is just the two-byte big-endian SMI_Void identifier with no payload,
        // so the array is exactly 2 bytes long.
        byte[] block = new byte[2];
        Wu16(block, 0, (ushort)ArgBlockId.SMI_Void);
        return block;
    }

    /// <summary>
    /// Wraps 0xFF back to 1 rather than 0, so after the first call the counter cycles through
    /// 1..255 and never yields 0; the first call from 0xAA returns 0xAB.
    /// </summary>
    private byte NextTxId() => _txId = _txId == 0xFF ? (byte)1 : (byte)(_txId + 1);

    // ── binary helpers ────────────────────────────────────────────────────────

    internal static ushort Ru16(byte[] b, int offset) =>
        BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(offset));

    /// <summary>
    /// All multi-byte SMI fields are big-endian; these helpers throw if fewer than 2 or 4 bytes
    /// remain after offset.
    /// </summary>
    internal static uint Ru32(byte[] b, int offset) =>
        BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(offset));

    internal static void Wu16(byte[] b, int offset, ushort value) =>
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(offset), value);

    internal static void Wu32(byte[] b, int offset, uint value) =>
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(offset), value);

    /// <summary>
    /// Checks only the lower bound; longer ArgBlocks are accepted and any extra bytes are left to
    /// the caller.
    /// </summary>
    internal static void EnsureMinLength(byte[] ab, int required, string service)
    {
        if (ab.Length < required)
            throw new System.IO.InvalidDataException(
                $"{service}: ArgBlock too short ({ab.Length} bytes, expected ≥{required}).");
    }

    // ══════════════════════════════════════════════════════════
    //  Data Storage — §7.2.2
    //  Port-associated service → handled via ParServToDS / DSToParServ (§7.1.3.1)
    // ══════════════════════════════════════════════════════════

    public static async Task PrintDataStorageAsync(SmiClient smi, byte portNumber = 1)
    {
        Console.WriteLine($"Reading Data Storage (port {portNumber})...");

        // The SMI call blocks on the transport, so it runs on the thread pool to keep the async
        // caller free.
        byte[] dataStorageObject = await Task.Run(() => smi.DSToParServ(portNumber));

        Console.WriteLine($"=== Data Storage [port {portNumber}] ===");
        // The object is printed as raw hex; no attempt is made to decode the header or its
        // contents.
        Console.WriteLine($"  DataStorageObject ({dataStorageObject.Length} bytes) : {Convert.ToHexString(dataStorageObject)}");
    }

    /// <summary>
    /// SMI DS_ToParServ.req — reads the DataStorageObject of the device at port <paramref name="portNumber"/>.
    /// Returns the raw DataStorageObject octet string.
    /// </summary>
    public byte[] DSToParServ(byte portNumber)
    {
        var request = SmiCodec.DSToParServ(portNumber);
        // Decoding is delegated to the codec; this method adds no length or content check of its
        // own.
        return SmiCodec.ParseDSToParServ(SendAndReceive(request));
    }

    /// <summary>
    /// SMI DS_ParServToDS.req — writes a DataStorageObject to the device at port <paramref name="portNumber"/>.
    /// </summary>
    public void ParServToDS(byte portNumber, byte[] dataStorageObject)
    {
        var request = SmiCodec.ParServToDS(portNumber, dataStorageObject);
        // The confirmation's ArgBlock is discarded; only an exception from the send or parse path
        // signals failure.
        SendAndReceive(request);
    }

    // ══════════════════════════════════════════════════════════
    //  Device Access — §7.2.8
    //  Port-associated service → handled via DeviceWrite / DeviceRead (§7.1.3.1)
    // ══════════════════════════════════════════════════════════

    /// <summary>
    /// Reads the parameter at Index=0x0018, Subindex=0x00 from the device at <paramref name="portNumber"/>
    /// and prints the result to the console.
    /// </summary>
    public static async Task PrintDeviceAccessAsync(SmiClient smi, byte portNumber = 1)
    {
        Console.WriteLine($"Reading device parameter (port {portNumber}, index 0x0018, subindex 0x00)...");

        // Index 0x0018, subindex 0 is the fixed example read by this console helper; other indices
        // need DeviceRead directly.
        OnRequestDataResult result = await Task.Run(() =>
            smi.DeviceRead(portNumber, 0x0018, 0x00));

        Console.WriteLine($"=== Device Read [port {portNumber}] ===");
        Console.WriteLine($"  Index    : 0x{result.Index:X4}");
        Console.WriteLine($"  Subindex : 0x{result.Subindex:X2}");
        Console.WriteLine($"  Data ({result.Data.Length} bytes) : {Convert.ToHexString(result.Data)}");
    }

    /// <summary>
    /// SMI DeviceWrite.req — writes a data block to an ISDU on the device at <paramref name="portNumber"/>.
    /// </summary>
    public void DeviceWrite(byte portNumber, ushort index, byte subindex, byte[] data)
    {
        var request = SmiCodec.DeviceWrite(portNumber, index, subindex, data);
        // The response ArgBlock is ignored, so a successful return means only that no exception
        // was raised.
        SendAndReceive(request);
    }

    /// <summary>
    /// SMI DeviceRead.req — reads a data block from an ISDU on the device at <paramref name="portNumber"/>.
    /// Returns Index, Subindex, and the raw data bytes as <see cref="OnRequestDataResult"/>.
    /// </summary>
    public OnRequestDataResult DeviceRead(byte portNumber, ushort index, byte subindex)
    {
        var request = SmiCodec.DeviceRead(portNumber, index, subindex);
        return SmiCodec.ParseDeviceRead(SendAndReceive(request));
    }


    // ══════════════════════════════════════════════════════════
    //  Events — §7.2.4 / §7.2.5
    //  Port-associated service → handled via DeviceEvent_Read / PortEvent_Read (§7.1.3.1)
    // ══════════════════════════════════════════════════════════

    public static async Task PrintEventsAsync(SmiClient smi, byte portNumber = 1)
    {
        Console.WriteLine($"Requesting DeviceEvent (port {portNumber})...");
        // Device events are fetched before port events; the two calls are independent and take the
        // lock separately.
        DeviceEventResult deviceEvents = await Task.Run(() => smi.DeviceEvent(portNumber));

        Console.WriteLine($"=== Device Event [port {portNumber}] ===");
        Console.WriteLine($"  Events : {deviceEvents.Events.Length}");
        for (int i = 0; i < deviceEvents.Events.Length; i++)
            Console.WriteLine($"  [{i}] Qualifier=0x{deviceEvents.Events[i].EventQualifier:X2}  Code=0x{deviceEvents.Events[i].EventCode:X4}");

        Console.WriteLine($"Requesting PortEvent (port {portNumber})...");
        PortEventResult portEvents = await Task.Run(() => smi.PortEvent(portNumber));

        Console.WriteLine($"=== Port Event [port {portNumber}] ===");
        Console.WriteLine($"  Events : {portEvents.Events.Length}");
        for (int i = 0; i < portEvents.Events.Length; i++)
            Console.WriteLine($"  [{i}] Qualifier=0x{portEvents.Events[i].EventQualifier:X2}  Code=0x{portEvents.Events[i].EventCode:X4}");
    }

    /// <summary>
    /// Retrieves active device events via DeviceEvent_Read.req (§7.2.5).
    /// Returns a <see cref="DeviceEventResult"/> with all pending events.
    /// </summary>
    public DeviceEventResult DeviceEvent(byte portNumber)
    {
        // Event reads carry no request payload, so the void block is sent and the port number
        // selects the target.
        byte[] response = SendAndReceive(portNumber, (ArgBlockId)ArgBlockId.DeviceEvent_Read, VoidBlock());
        // Three bytes cover the two-byte ArgBlock header plus the count byte read by
        // ParseEventEntries.
        EnsureMinLength(response, 3, "DeviceEvent");

        // Parsing begins after the header, so callers must have checked for at least 3 bytes
        // first.
        return new DeviceEventResult(portNumber, ParseEventEntries(response));
    }

    /// <summary>
    /// Retrieves active port events via PortEvent_Read.req (§7.2.4).
    /// Returns a <see cref="PortEventResult"/> with all pending events.
    /// </summary>
    public PortEventResult PortEvent(byte portNumber)
    {
        byte[] response = SendAndReceive(portNumber, (ArgBlockId)ArgBlockId.PortEvent_Read, VoidBlock());
        // Same 3-byte minimum as DeviceEvent: header plus count.
        EnsureMinLength(response, 3, "PortEvent");

        return new PortEventResult(portNumber, ParseEventEntries(response));
    }

    private static EventEntry[] ParseEventEntries(byte[] ab)
    {
        // The count is read from offset 2, right after the two-byte ArgBlock identifier, and is at
        // most 255.
        byte count = ab[2];
        // Each entry takes 3 bytes, a qualifier byte and a big-endian code; for example a count of
        // 2 needs at least 3 + 6 = 9 bytes. A count of 0 yields an empty array.
        EnsureMinLength(ab, 3 + count * 3, "ParseEventEntries");

        var entries = new EventEntry[count];
        for (int i = 0; i < count; i++)
        {
            // Entry i starts at 3 + 3·i, so entries 0, 1, 2 begin at offsets 3, 6, 9.
            int off = 3 + i * 3;
            entries[i] = new EventEntry(
                EventQualifier: ab[off],
                EventCode:      Ru16(ab, off + 1));
        }
        return entries;
    }

    // ══════════════════════════════════════════════════════════
    //  Master Identification — §7.2.1
    // ══════════════════════════════════════════════════════════

    public static async Task PrintMasterIdentificationAsync(ISmiClient smi)
    {
        Console.WriteLine("Requesting Master Identification...");

        MasterIdentResult result = await Task.Run(() => smi.MasterIdentification());

        Console.WriteLine("=== Master Identification ===");
        Console.WriteLine($"  VendorId         : 0x{result.VendorId:X4}");
        Console.WriteLine($"  MasterId         : 0x{result.MasterId:X8}");
        Console.WriteLine($"  MasterType       : 0x{result.MasterType:X2}");
        // Feature bytes are padded to 8 binary digits so each bit keeps a fixed column.
        Console.WriteLine($"  Features_1       : 0b{Convert.ToString(result.Features1, 2).PadLeft(8, '0')}");
        Console.WriteLine($"  Features_2       : 0b{Convert.ToString(result.Features2, 2).PadLeft(8, '0')}");
        Console.WriteLine($"  MaxNumberOfPorts : {result.MaxNumberOfPorts}");
        Console.Write(    $"  PortTypes        :");
        for (int i = 0; i < result.PortTypes.Length; i++)
            Console.Write($" [{i + 1}]=0x{result.PortTypes[i]:X2}");
        Console.WriteLine();
    }

    /// <summary>
    /// SMI_MasterIdentification.req — reads the master identification context.
    /// </summary>
    public MasterIdentResult MasterIdentification()
        => SmiCodec.ParseMasterIdentification(
            SendAndReceive(SmiCodec.MasterIdentification()));

    // ══════════════════════════════════════════════════════════
    //  Param Batch — §7.2.9
    //  Port-associated service → handled via ParamWriteBatch /
    //  ParamReadBatch (§7.1.3.1)
    // ══════════════════════════════════════════════════════════

    public static async Task PrintParamBatchAsync(SmiClient smi, byte portNumber = 1)
    {
        // The block carries its own two-byte header, so it is passed through unchanged as the
        // complete index-list ArgBlock.
        byte[] indexList =
        {
            0x70, 0x02,             // ArgBlock header
            0x02,                   // 2 objects
            0x00, 0x10, 0x00,       // Index 0x0010, Subindex 0
            0x00, 0x12, 0x00,       // Index 0x0012, Subindex 0
        };

        Console.WriteLine($"Requesting ParamReadBatch (port {portNumber}, 2 objects)...");

        // The batch reply is returned as a raw ArgBlock and printed as hex without being split
        // into items.
        byte[] deviceParBatch = await Task.Run(() =>
            smi.ParamReadBatch(portNumber, indexList));

        Console.WriteLine($"=== Param Read Batch [port {portNumber}] ===");
        Console.WriteLine($"  DeviceParBatch ({deviceParBatch.Length} bytes) : {Convert.ToHexString(deviceParBatch)}");
    }

    /// <summary>
    /// SMI_ParamWriteBatch.req — writes a list of ISDU values to the device at
    /// <paramref name="portNumber"/>.
    /// <paramref name="deviceParBatchArgBlock"/> must already be in SMI_ParamReadBatch.cnf wire format
    /// (NumOfValues + List of Index/Subindex/Length/Data items).
    /// </summary>
    public byte[] ParamWriteBatch(byte portNumber, byte[] deviceParBatchArgBlock)
        => SendAndReceive(SmiCodec.ParamWriteBatch(portNumber, deviceParBatchArgBlock));

    /// <summary>
    /// SMI_ParamReadBatch.req — reads a list of ISDU values from the device at
    /// <paramref name="portNumber"/>.
    /// </summary>
    public byte[] ParamReadBatch(byte portNumber, byte[] indexListArgBlock)
        => SendAndReceive(SmiCodec.ParamReadBatch(portNumber, indexListArgBlock));

    // ══════════════════════════════════════════════════════════
    //  Port Configuration — §7.2.12
    //  Port-associated service → handled via SetPortConfiguration /
    //  ReadbackPortConfiguration
    // ══════════════════════════════════════════════════════════

    // ── Port Configuration ────────────────────────────────────

    public static void PrintPortConfiguration(PortConfigResult portConfiguration)
    {
        Console.WriteLine($"  PortMode          : {portConfiguration.PortMode} (0x{(byte)portConfiguration.PortMode:X2})");
        Console.WriteLine($"  ValidationBackup  : {portConfiguration.ValidationBackup} (0x{(byte)portConfiguration.ValidationBackup:X2})");
        Console.WriteLine($"  IqBehavior        : {portConfiguration.IqBehavior} (0x{(byte)portConfiguration.IqBehavior:X2})");
        Console.WriteLine($"  PortCycleTime     : {portConfiguration.PortCycleTime}");
        Console.WriteLine($"  VendorId          : 0x{portConfiguration.VendorId:X4}");
        Console.WriteLine($"  DeviceId          : 0x{portConfiguration.DeviceId:X8}");
    }

    public static async Task<PortConfigResult> GetPortConfigurationAsync(SmiClient smi, byte portNumber = 1)
    {
        Console.WriteLine($"Requesting Port Configuration (port {portNumber})...");
        PortConfigResult result = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));

        Console.WriteLine($"=== Port Configuration [port {portNumber}] ===");
        PrintPortConfiguration(result);

        return result;
    }

    public static async Task SetPortModeDeactivatedAsync(SmiClient smi, byte portNumber)
    {
        Console.WriteLine($"Reading current Port Configuration (port {portNumber})...");
        PortConfigResult current = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));

        Console.WriteLine($"=== Port Configuration before change [port {portNumber}] ===");
        PrintPortConfiguration(current);

        // Only PortMode changes; the other fields are copied from the readback so they are written
        // back as they were.
        var configuration = current with { PortMode = PortMode.Deactivated };

        Console.WriteLine($"Setting PortMode to {configuration.PortMode} (port {portNumber})...");
        await Task.Run(() => smi.SetPortConfiguration(portNumber, configuration));

        Console.WriteLine("  Result : OK");
    }

    public static async Task SetPortModeAutostartAsync(SmiClient smi, byte portNumber)
    {
        Console.WriteLine($"Reading current Port Configuration (port {portNumber})...");
        PortConfigResult current = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));

        Console.WriteLine($"=== Port Configuration before change [port {portNumber}] ===");
        PrintPortConfiguration(current);

        // Autostart clears the expected VendorId/DeviceId and turns off device checking, so any
        // device is accepted instead of the previously configured identity.
        var configuration = current with { PortMode = PortMode.IolAutostart, DeviceId = 0x00000000, VendorId = 0x0000, ValidationBackup = ValidationBackup.NoDeviceCheck };

        Console.WriteLine($"Setting PortMode to {configuration.PortMode} (port {portNumber})...");
        await Task.Run(() => smi.SetPortConfiguration(portNumber, configuration));

        Console.WriteLine("  Result : OK");
    }

    public static async Task SetPortModeAsync(SmiClient smi, byte portNumber, PortMode portMode)
    {
        Console.WriteLine($"Reading current Port Configuration (port {portNumber})...");
        PortConfigResult current = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));

        Console.WriteLine($"=== Port Configuration before change [port {portNumber}] ===");
        PrintPortConfiguration(current);

        // Read-modify-write: the remaining fields keep their current values. A change made by
        // someone else between the readback and the write will be overwritten.
        var configuration = current with { PortMode = portMode };

        Console.WriteLine($"Setting PortMode to {portMode} (port {portNumber})...");
        await Task.Run(() => smi.SetPortConfiguration(portNumber, configuration));

        Console.WriteLine("  Result : OK");
    }

    public static async Task SetPortConfigurationAsync(SmiClient smi, byte portNumber, PortMode portMode, ValidationBackup validationBackup, IqBehavior iqBehavior, byte portCycleTime, ushort vendorId, uint deviceId)
    {
        Console.WriteLine($"Reading current Port Configuration (port {portNumber})...");
        // The readback here is printed only for comparison; the new configuration below is built
        // entirely from the arguments.
        PortConfigResult current = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));

        Console.WriteLine($"=== Port Configuration before change [port {portNumber}] ===");
        PrintPortConfiguration(current);

        // Every field is replaced, so nothing from the current configuration survives this write.
        var configuration = new PortConfigResult(PortMode: portMode, ValidationBackup: validationBackup, IqBehavior: iqBehavior, PortCycleTime: portCycleTime, VendorId: vendorId, DeviceId: deviceId);

        Console.WriteLine($"Setting Port Configuration (port {portNumber})...");
        Console.WriteLine($"  PortMode          : {portMode} (0x{(byte)portMode:X2})");
        Console.WriteLine($"  ValidationBackup  : {validationBackup} (0x{(byte)validationBackup:X2})");
        Console.WriteLine($"  IqBehavior        : {iqBehavior} (0x{(byte)iqBehavior:X2})");
        Console.WriteLine($"  PortCycleTime     : {portCycleTime}");
        Console.WriteLine($"  VendorId          : 0x{vendorId:X4}");
        Console.WriteLine($"  DeviceId          : 0x{deviceId:X8}");

        await Task.Run(() => smi.SetPortConfiguration(portNumber, configuration));

        Console.WriteLine("  Result : OK");
    }

    /// <summary>
    /// SMI_SetPortConfiguration.req — sets the port configuration.
    /// </summary>
    public void SetPortConfiguration(byte portNumber, PortConfigResult cfg)
    {
        var request = SmiCodec.SetPortConfiguration(portNumber, cfg);
        // Completion without an exception is the only success signal; the configuration is not
        // read back to confirm it.
        SendAndReceive(request);
    }

    /// <summary>
    /// SMI_ReadbackPortConfiguration.req — reads back the port configuration.
    /// </summary>
    public PortConfigResult ReadbackPortConfiguration(byte portNumber)
        => SmiCodec.ParseReadbackPortConfiguration(
            SendAndReceive(SmiCodec.ReadbackPortConfiguration(portNumber)));

    // ══════════════════════════════════════════════════════════
    //  Port Power — §7.2.13
    // ══════════════════════════════════════════════════════════

    public static async Task ExecutePortPowerOffTimedAsync(SmiClient smi, byte portNumber, ushort powerOffTimeMs)
    {
        Console.WriteLine($"=== Port Power Off Timed [port {portNumber}] ===");
        Console.WriteLine($"  PowerOffTime : {powerOffTimeMs} ms");
        await Task.Run(() => smi.PortPowerOffTimed(portNumber, powerOffTimeMs));
        Console.WriteLine("  Result       : OK");
    }

    public static async Task ExecutePortPowerOffPermanentAsync(SmiClient smi, byte portNumber)
    {
        Console.WriteLine($"=== Port Power Off Permanent [port {portNumber}] ===");
        await Task.Run(() => smi.PortPowerOffPermanent(portNumber));
        Console.WriteLine("  Result : OK");
    }

    public static async Task ExecutePortPowerOnPermanentAsync(SmiClient smi, byte portNumber)
    {
        Console.WriteLine($"=== Port Power On Permanent [port {portNumber}] ===");
        await Task.Run(() => smi.PortPowerOnPermanent(portNumber));
        Console.WriteLine("  Result : OK");
    }

    /// <summary>
    /// Power-off <paramref name="portNumber"/> for <paramref name="powerOffTimeMs"/> milliseconds
    /// (V1.1 §7.2.13 PortPowerMode = 0).
    /// </summary>
    public void PortPowerOffTimed(byte portNumber, ushort powerOffTimeMs)
        => SetPortPower(portNumber, 0x00, powerOffTimeMs);

    /// <summary>Named wrapper for PortPowerMode = 1 (permanent power off).</summary>
    public void PortPowerOffPermanent(byte portNumber)
        => SetPortPower(portNumber, 0x01, 0);

    /// <summary>Named wrapper for PortPowerMode = 2 (permanent power on).</summary>
    public void PortPowerOnPermanent(byte portNumber)
        => SetPortPower(portNumber, 0x02, 0);

    /// <summary>
    /// SMI_SetPortPower.req — generic set-port-power call.
    /// <paramref name="portPowerMode"/>: 0 = timed off (<paramref name="powerOffTimeMs"/> ms),
    /// 1 = permanent off, 2 = permanent on.
    /// </summary>
    public void SetPortPower(byte portNumber, byte portPowerMode, ushort powerOffTimeMs)
    {
        // portPowerMode is passed through unchecked; values outside 0–2 are left for the codec or
        // master to handle.
        var request = SmiCodec.SetPortPower(portNumber, portPowerMode, powerOffTimeMs);
        SendAndReceive(request);
    }

    // ══════════════════════════════════════════════════════════
    //  Port Status — §7.2.12
    // ══════════════════════════════════════════════════════════

    public static async Task<PortStatusResult> PrintPortStatusAsync(SmiClient smi, byte portNumber = 1)
    {
        Console.WriteLine($"Requesting Port Status (port {portNumber})...");

        PortStatusResult result = await Task.Run(() => smi.GetPortStatus(portNumber));

        Console.WriteLine($"=== Port Status [port {portNumber}] ===");
        // Enum fields are printed by name and by raw byte, so values with no named member still
        // show up.
        Console.WriteLine($"  PortStatusInfo   : {result.PortStatusInfo} (0x{(byte)result.PortStatusInfo:X2})");
        Console.WriteLine($"  PortQualityInfo  : {result.PortQualityInfo} (0x{(byte)result.PortQualityInfo:X2})");
        Console.WriteLine($"  RevisionId       : {result.RevisionId} (0x{(byte)result.RevisionId:X2})");
        Console.WriteLine($"  TransmissionRate : {result.TransmissionRate} (0x{(byte)result.TransmissionRate:X2})");
        Console.WriteLine($"  MasterCycleTime  : {result.MasterCycleTime}");
        Console.WriteLine($"  InputDataLength  : {result.InputDataLength}");
        Console.WriteLine($"  OutputDataLength : {result.OutputDataLength}");
        Console.WriteLine($"  VendorId         : 0x{result.VendorId:X4}");
        Console.WriteLine($"  DeviceId         : 0x{result.DeviceId:X8}");
        Console.WriteLine($"  DiagEntries      : {result.DiagEntries.Length}");
        for (int i = 0; i < result.DiagEntries.Length; i++)
            Console.WriteLine($"    [{i}] Qualifier=0x{result.DiagEntries[i].EventQualifier:X2}  Code=0x{result.DiagEntries[i].EventCode:X4}");

        return result;
    }

    /// <summary>
    /// SMI_GetPortStatus.req — reads status and configuration parameters of the specified port.
    /// </summary>
    public PortStatusResult GetPortStatus(byte portNumber)
        => SmiCodec.ParseGetPortStatus(SendAndReceive(SmiCodec.GetPortStatus(portNumber)));

    // ══════════════════════════════════════════════════════════
    //  Process Data — §7.2.10
    // ══════════════════════════════════════════════════════════

    public static async Task PrintProcessDataAsync(SmiClient smi, byte portNumber = 1)
    {
        // ── PDIn: read input data ─────────────────────────────
        Console.WriteLine($"Requesting PDIn (port {portNumber})...");
        PdInResult pdInResult = await Task.Run(() => smi.GetPDIn(portNumber));

        Console.WriteLine($"=== PDIn [port {portNumber}] ===");
        Console.WriteLine($"  PQI       : 0x{pdInResult.Pqi:X2}");
        Console.WriteLine($"  InputData : {Convert.ToHexString(pdInResult.InputData)}");

        // ── PDOut: write zeroed output data of the input data's length ──
        byte[] outputData = new byte[pdInResult.InputData.Length];

        Console.WriteLine($"Sending PDOut (port {portNumber}, {outputData.Length} bytes)...");
        // OutputEnable 0x01 marks the zeroed output as valid, so the device really receives zeros.
        await Task.Run(() => smi.SetPDOut(portNumber, outputEnable: 0x01, outputData));
        Console.WriteLine($"=== PDOut [port {portNumber}] ===");
        Console.WriteLine($"  Result : OK");

        // ── PDInOut: exchange both directions simultaneously ──
        Console.WriteLine($"Requesting PDInOut (port {portNumber})...");
        // Called after SetPDOut, so the output half of the reply should reflect the zeros just
        // written.
        PdInOutResult pdInOutResult = await Task.Run(() => smi.GetPDInOut(portNumber));

        Console.WriteLine($"=== PDInOut [port {portNumber}] ===");
        Console.WriteLine($"  PQI        : 0x{pdInOutResult.Pqi:X2}");
        Console.WriteLine($"  OE         : 0x{pdInOutResult.OutputEnable:X2}");
        Console.WriteLine($"  InputData  : {Convert.ToHexString(pdInOutResult.InputData)}");
        Console.WriteLine($"  OutputData : {Convert.ToHexString(pdInOutResult.OutputData)}");

        // ── PDInIQ: read single IQ input bit ────────────────
        Console.WriteLine($"Requesting PDInIQ (port {portNumber})...");
        byte iqBit = await Task.Run(() => smi.GetPDInIQ(portNumber));

        Console.WriteLine($"=== PDInIQ [port {portNumber}] ===");
        Console.WriteLine($"  IQ input bit : {iqBit}");

        // ── PDOutIQ / ReadbackOutIQ: write and verify single IQ output bit ──
        Console.WriteLine($"Sending PDOutIQ (port {portNumber}, bit=0)...");
        // Bit 0 is used because 0 is valid in both digital-output and push-pull mode, whereas 1 is
        // not defined in push-pull mode.
        await Task.Run(() => smi.SetPDOutIQ(portNumber, iqOutputBit: 0x00));
        Console.WriteLine($"=== PDOutIQ [port {portNumber}] ===");
        Console.WriteLine($"  Result : OK");

        Console.WriteLine($"Requesting PDReadbackOutIQ (port {portNumber})...");
        // The readback follows the write so the printed value can be compared with the 0 just
        // sent.
        byte iqReadback = await Task.Run(() => smi.PDReadbackOutIQ(portNumber));

        Console.WriteLine($"=== PDReadbackOutIQ [port {portNumber}] ===");
        Console.WriteLine($"  IQ output bit (readback) : {iqReadback}");
    }

    /// <summary>
    /// SMI_GetPDIn.req — reads cyclic input process data from IO-Link device.
    /// Returns PQI and input data bytes.
    /// </summary>
    public PdInResult GetPDIn(byte portNumber)
        => SmiCodec.ParseGetPDIn(SendAndReceive(SmiCodec.GetPDIn(portNumber)));

    /// <summary>
    /// SMI_SetPDOut.req — writes cyclic output process data to IO-Link device.
    /// </summary>
    public void SetPDOut(byte portNumber, byte outputEnable, byte[] outputData)
        => SendAndReceive(SmiCodec.SetPDOut(portNumber, outputEnable, outputData));

    /// <summary>
    /// SMI_GetPDInOut.req — simultaneously writes output and reads input process data.
    /// </summary>
    public PdInOutResult GetPDInOut(byte portNumber)
        => SmiCodec.ParseGetPDInOut(SendAndReceive(SmiCodec.GetPDInOut(portNumber)));

    /// <summary>
    /// SMI_GetPDInIQ.req — reads single input bit via C/Q pin (V1.1 §7.2.10.6).
    /// </summary>
    public byte GetPDInIQ(byte portNumber)
        => SmiCodec.ParseGetPDInIQ(SendAndReceive(SmiCodec.GetPDInIQ(portNumber)));

    /// <summary>
    /// SMI_SetPDOutIQ.req — writes single output bit via C/Q pin.
    /// • Digital Output Mode : set to 0 or 1.
    /// • Push-Pull Mode      : set to 0 only (1 is not defined).
    /// </summary>
    public void SetPDOutIQ(byte portNumber, byte iqOutputBit)
        => SendAndReceive(SmiCodec.SetPDOutIQ(portNumber, iqOutputBit));

    /// <summary>
    /// SMI_PDReadbackOutIQ.req — reads back the last written output bit (V1.1 §7.2.10.6).
    /// </summary>
    public byte PDReadbackOutIQ(byte portNumber)
        => SmiCodec.ParsePDReadbackOutIQ(SendAndReceive(SmiCodec.PDReadbackOutIQ(portNumber)));
}
