/*
 * Synchronous request/response client over an ISmiTransport. Each public service builds a request
 * with SmiCodec, sends it through SendAndReceive, and decodes the reply with the matching SmiCodec
 * parser. Every exchange runs under _lock. Inside that lock the client also drains events the
 * transport reports as pending, and it raises EventsReceived with them only after the lock is
 * released. The static Print/Set/Execute helpers run these blocking calls on the thread pool
 * through Task.Run and write the results to the console.
 */
namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

public sealed class SmiClient : ISmiClient
{
    /// <summary>
    /// Performs all I/O for this instance. Requests from different threads reach it one at a time
    /// because every call through Send is made while holding _lock.
    /// </summary>
    private readonly ISmiTransport _transport;
    /// <summary>
    /// Sent twice per exchange: inside the request context built by SmiCodec and as the first
    /// argument to the transport.
    /// </summary>
    private readonly byte _clientId;
    /// <summary>
    /// Starts at 0xAA and changes only through NextTxId.
    /// </summary>
    private byte _txId = 0xAA;
    /// <summary>
    /// Makes a request and its follow-up event reads one unit, so another thread's request cannot
    /// slip in between them.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// clientId defaults to 1 when omitted.
    /// </summary>
    public SmiClient(ISmiTransport transport, byte clientId = 1)
    {
        _transport = transport;
        _clientId = clientId;
    }

    /// <summary>
    /// Convenience overload that packs port, expected ArgBlockId and argument block into an
    /// SmiRequest.
    /// </summary>
    internal byte[] SendAndReceive(byte portNumber, ArgBlockId expArgBlockId, byte[] argBlock)
        => SendAndReceive(new SmiRequest(portNumber, expArgBlockId, argBlock));

    /// <summary>
    /// Strips the response context with ParseResponseContext and returns only the payload. Callers
    /// that parse the whole reply themselves use SendAndReceiveRaw instead.
    /// </summary>
    internal byte[] SendAndReceive(SmiRequest request) => SmiCodec.ParseResponseContext(SendAndReceiveRaw(request));

    /// <summary>
    /// Returns the undecoded reply. The event drain happens inside the lock, but the event is
    /// raised after it. If Send throws, the lock statement releases _lock, the exception
    /// propagates, and no event is raised.
    /// </summary>
    internal byte[] SendAndReceiveRaw(SmiRequest request)
    {
        byte[] rsp;
        EventsReceivedEventArgs? received;

        lock (_lock)
        {
            rsp = Send(request);
            // Starts from an empty list, so the event args contain only events gathered by the
            // follow-up reads.
            received = ReadPendingEvents([]);
        }

        // Handlers run without _lock held, so a slow handler does not hold up other threads'
        // requests.
        Raise(received);
        return rsp;
    }

    /// <summary>
    /// Takes no lock itself, so callers must already hold _lock. Otherwise two requests could
    /// interleave on the transport.
    /// </summary>
    private byte[] Send(SmiRequest request)
    {
        var ctx = SmiCodec.BuildRequestContext(_clientId, request);
        return _transport.SendAndReceive(_clientId, ctx);
    }

    /// <summary>
    /// Two-byte argument block holding 65520 big-endian, i.e. bytes FF F0. PortEvent sends it as
    /// its argument block.
    /// </summary>
    internal static byte[] VoidBlock()
    {
        var it = new byte[2];
        Wu16(it, 0, 65520);
        return it;
    }

    /// <summary>
    /// Advances the counter and returns the new value. After 0xFF it goes to 0x01, so 0x00 is never
    /// produced. Starting from 0xAA, the first call returns 0xAB.
    /// </summary>
    private byte NextTxId() => _txId = _txId == 0xFF ? (byte)0x01 : (byte)(_txId + 1);

    /// <summary>
    /// Big-endian (network order) readers and writers at a byte offset. BinaryPrimitives throws
    /// ArgumentOutOfRangeException when fewer than 2 or 4 bytes remain after the offset.
    /// </summary>
    internal static ushort Ru16(byte[] b, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(offset));
    internal static uint Ru32(byte[] b, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(offset));
    internal static void Wu16(byte[] b, int offset, ushort value) => System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(offset), value);
    internal static void Wu32(byte[] b, int offset, uint value) => System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(offset), value);

    /// <summary>
    /// An array exactly the required length passes. For example, 3 bytes with 4 required throws "X:
    /// ArgBlock too short (3 bytes, expected ≥4)." where X is the service name.
    /// </summary>
    internal static void EnsureMinLength(byte[] ab, int required, string service)
    {
        if (ab.Length < required)
            throw new InvalidDataException($"{service}: ArgBlock too short ({ab.Length} bytes, expected ≥{required}).");
    }

    // DS services

    public static async Task PrintDataStorageAsync(SmiClient smi, byte portNumber = 1)
    {
        // DSToParServ blocks on the transport, so it runs through Task.Run to keep the awaiting
        // caller free. The result is printed as its length and hex string.
        Console.WriteLine($"Reading Data Storage (port {portNumber})...");
        var data = await Task.Run(() => smi.DSToParServ(portNumber));
        Console.WriteLine($"=== Data Storage [port {portNumber}] ===");
        Console.WriteLine($"  DataStorageObject ({data.Length} bytes) : {Convert.ToHexString(data)}");
    }

    /// <summary>
    /// Builds the request, unwraps the response context, then parses the payload into the returned
    /// byte array.
    /// </summary>
    public byte[] DSToParServ(byte portNumber) => SmiCodec.ParseDSToParServ(SendAndReceive(SmiCodec.DSToParServ(portNumber)));

    /// <summary>
    /// The payload returned by SendAndReceive is discarded. Pending events are still drained and
    /// raised as with any other call.
    /// </summary>
    public void ParServToDS(byte portNumber, byte[] dataStorageObject) => SendAndReceive(SmiCodec.ParServToDS(portNumber, dataStorageObject));

    // Device access (non-cyclic)

    public static async Task PrintDeviceAccessAsync(SmiClient smi, byte portNumber = 1)
    {
        // Fixed index and subindex read by this demo. The values are only echoed in the printed
        // output.
        const ushort i = 0x0018;
        const byte s = 0x00;
        Console.WriteLine($"Reading device parameter (port {portNumber}, index 0x{i:X4}, subindex 0x{s:X2})...");
        var result = await Task.Run(() => smi.DeviceRead(portNumber, i, s));
        Console.WriteLine($"=== Device Read [port {portNumber}] ===");
        Console.WriteLine($"  Index    : 0x{result.Index:X4}");
        Console.WriteLine($"  Subindex : 0x{result.Subindex:X2}");
        Console.WriteLine($"  Data ({result.Data.Length} bytes) : {Convert.ToHexString(result.Data)}");
    }

    /// <summary>
    /// Like the other write-style services, it ignores the reply payload.
    /// </summary>
    public void DeviceWrite(byte portNumber, ushort index, byte subindex, byte[] data)
        => SendAndReceive(SmiCodec.DeviceWrite(portNumber, index, subindex, data));

    /// <summary>
    /// The result carries the index and subindex back along with the data, and the demo above
    /// prints them from the result.
    /// </summary>
    public OnRequestDataResult DeviceRead(byte portNumber, ushort index, byte subindex)
        => SmiCodec.ParseDeviceRead(SendAndReceive(SmiCodec.DeviceRead(portNumber, index, subindex)));

    // Events

    public static async Task PrintEventsAsync(SmiClient smi, byte portNumber = 1)
    {
        // DeviceEvent and PortEvent are awaited one after the other, so their requests never run
        // concurrently here.
        Console.WriteLine($"Requesting DeviceEvent (port {portNumber})...");
        var result = await Task.Run(() => smi.DeviceEvent(portNumber));
        Console.WriteLine($"=== Device Event [port {portNumber}] ===");
        Console.WriteLine($"  Events : {result.Events.Length}");
        for (var i = 0; i < result.Events.Length; i++)
            Console.WriteLine($"  [{i}] Qualifier=0x{result.Events[i].EventQualifier:X2}  Code=0x{result.Events[i].EventCode:X4}");

        Console.WriteLine($"Requesting PortEvent (port {portNumber})...");
        var portResult = await Task.Run(() => smi.PortEvent(portNumber));
        Console.WriteLine($"=== Port Event [port {portNumber}] ===");
        Console.WriteLine($"  Events : {portResult.Events.Length}");
        for (var i = 0; i < portResult.Events.Length; i++)
            Console.WriteLine($"  [{i}] Qualifier=0x{portResult.Events[i].EventQualifier:X2}  Code=0x{portResult.Events[i].EventCode:X4}");
    }

    /// <summary>
    /// Sends a read-events request for the port and parses it. Then, still under the lock, it
    /// drains pending events into a list seeded with those results. The return value holds only the
    /// first response's entries, while EventsReceived gets both. Example: 2 events in the reply and
    /// 1 drained gives 2 returned entries and 3 in the event args.
    /// </summary>
    public EventEntry[] ReadEvents(byte portNumber)
    {
        MasterEvent[] master;
        EventsReceivedEventArgs? received;

        lock (_lock)
        {
            master = SmiCodec.ParseMasterEvents(Send(SmiCodec.ReadEvents(portNumber)));
            // Copies master into a new list, so the AddRange calls in ReadPendingEvents never
            // touch the array returned to the caller.
            received = ReadPendingEvents([.. master]);
        }

        Raise(received);
        // Returns only each MasterEvent's Event, dropping its other fields.
        return [.. master.Select(e => e.Event)];
    }

    /// <summary>
    /// Raised synchronously on the thread that made the request, after that request has completed.
    /// </summary>
    public event EventHandler<EventsReceivedEventArgs>? EventsReceived;

    /// <summary>
    /// Any exception during the drain is caught and handed to SmiCodec.EventsRead, not thrown, so
    /// the caller's response is still returned. Events read before the failure stay in the list.
    /// The follow-up read requests always name port 1, whatever port the triggering request used. A
    /// null result means Raise does nothing.
    /// </summary>
    private EventsReceivedEventArgs? ReadPendingEvents(List<MasterEvent> events)
    {
        Exception? exception = null;

        try
        {
            // The count is checked before EventsPending, so at most four extra requests are sent.
            // If the transport keeps reporting pending events, exactly four are made.
            for (var retry = 0; retry < 4 && _transport.EventsPending; retry++)
                events.AddRange(SmiCodec.ParseMasterEvents(Send(SmiCodec.ReadEvents(1))));
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        return SmiCodec.EventsRead(events, exception);
    }

    /// <summary>
    /// A null args object or no subscribers means nothing is invoked.
    /// </summary>
    private void Raise(EventsReceivedEventArgs? received)
    {
        if (received is not null)
            EventsReceived?.Invoke(this, received);
    }

    /// <summary>
    /// Goes through ReadEvents, so it also drains and raises pending events.
    /// </summary>
    public DeviceEventResult DeviceEvent(byte portNumber) => new(portNumber, ReadEvents(portNumber));

    /// <summary>
    /// Uses the raw path with VoidBlock as the argument block. ParseEvents receives the full reply,
    /// with the response context not stripped by ParseResponseContext.
    /// </summary>
    public PortEventResult PortEvent(byte portNumber) => new(
            portNumber,
            SmiCodec.ParseEvents(SendAndReceiveRaw(new SmiRequest(portNumber, ArgBlockId.PortEvent, VoidBlock()))));

    // Master identification

    public static async Task PrintMasterIdentificationAsync(ISmiClient smi)
    {
        // Unlike the other demos, this one takes ISmiClient, so any implementation can be passed
        // in.
        Console.WriteLine("Requesting Master Identification...");
        var r = await Task.Run(() => smi.MasterIdentification());
        Console.WriteLine("=== Master Identification ===");
        Console.WriteLine($"  VendorId         : 0x{r.VendorId:X4}");
        Console.WriteLine($"  MasterId         : 0x{r.MasterId:X8}");
        Console.WriteLine($"  MasterType       : 0x{r.MasterType:X2}");
        // Feature bytes are shown as binary zero-padded to 8 digits. For example, 5 prints
        // 0b00000101.
        Console.WriteLine("  Features_1       : 0b" + Convert.ToString(r.Features1, 2).PadLeft(8, '0'));
        Console.WriteLine("  Features_2       : 0b" + Convert.ToString(r.Features2, 2).PadLeft(8, '0'));
        Console.WriteLine($"  MaxNumberOfPorts : {r.MaxNumberOfPorts}");
        Console.Write("  PortTypes        :");
        for (var i = 0; i < r.PortTypes.Length; i++)
            Console.Write($" [{i + 1}]=0x{r.PortTypes[i]:X2}");
        Console.WriteLine();
    }

    public MasterIdentResult MasterIdentification()
        => SmiCodec.ParseMasterIdentification(SendAndReceive(SmiCodec.MasterIdentification()));

    // Param Batch

    public static async Task PrintParamBatchAsync(SmiClient smi, byte portNumber = 1)
    {
        // Raw index-list argument block, sent unchanged. The printed message says it covers two
        // objects.
        var indexList = new byte[] { 112, 0x02, 0x02, 0x00, 0x10, 0x00, 0x00, 0x12, 0x00 };

        Console.WriteLine($"Requesting ParamReadBatch (port {portNumber}, 2 objects)...");
        var result = await Task.Run(() => smi.ParamReadBatch(portNumber, indexList));
        Console.WriteLine($"=== Param Read Batch [port {portNumber}] ===");
        Console.WriteLine($"  DeviceParBatch ({result.Length} bytes) : {Convert.ToHexString(result)}");
    }

    /// <summary>
    /// Returns the unwrapped payload without parsing it. The caller supplies and interprets the
    /// batch layout.
    /// </summary>
    public byte[] ParamWriteBatch(byte portNumber, byte[] deviceParBatchArgBlock)
        => SendAndReceive(SmiCodec.ParamWriteBatch(portNumber, deviceParBatchArgBlock));

    /// <summary>
    /// Same as ParamWriteBatch: the argument block goes out as given and the reply payload comes
    /// back unparsed.
    /// </summary>
    public byte[] ParamReadBatch(byte portNumber, byte[] indexListArgBlock)
        => SendAndReceive(SmiCodec.ParamReadBatch(portNumber, indexListArgBlock));

    // Port Configuration


    public static void PrintPortConfiguration(PortConfigResult portConfiguration)
    {
        // Enum fields are cast to byte so each prints by name and by raw value.
        Console.WriteLine($"  PortMode          : {portConfiguration.PortMode} (0x{(byte)portConfiguration.PortMode:X2})");
        Console.WriteLine($"  ValidationBackup  : {portConfiguration.ValidationBackup} (0x{(byte)portConfiguration.ValidationBackup:X2})");
        Console.WriteLine($"  IqBehavior        : {portConfiguration.IqBehavior} (0x{(byte)portConfiguration.IqBehavior:X2})");
        Console.WriteLine($"  PortCycleTime     : {portConfiguration.PortCycleTime}");
        Console.WriteLine($"  VendorId          : 0x{portConfiguration.VendorId:X4}");
        Console.WriteLine($"  DeviceId          : 0x{portConfiguration.DeviceId:X8}");
    }

    /// <summary>
    /// Prints the configuration and returns it, so callers can derive a modified copy with a
    /// with-expression.
    /// </summary>
    public static async Task<PortConfigResult> GetPortConfigurationAsync(SmiClient smi, byte portNumber = 1)
    {
        Console.WriteLine($"Requesting Port Configuration (port {portNumber})...");
        var current = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));
        Console.WriteLine($"=== Port Configuration [port {portNumber}] ===");
        PrintPortConfiguration(current);
        return current;
   }

    /// <summary>
    /// Read-modify-write that changes only PortMode and keeps every other field as read. The read
    /// and the write are separate locked exchanges, so another caller's change in between would be
    /// overwritten.
    /// </summary>
    public static async Task SetPortModeDeactivatedAsync(SmiClient smi, byte portNumber)
    {
        Console.WriteLine($"Reading current Port Configuration (port {portNumber})...");
        var current = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));
        Console.WriteLine($"=== Port Configuration before change [port {portNumber}] ===");
        PrintPortConfiguration(current);

        // The with-expression copies the record, leaving current unchanged.
        var updated = current with { PortMode = PortMode.Deactivated };

        Console.WriteLine($"Setting PortMode to {updated.PortMode} (port {portNumber})...");
        await Task.Run(() => smi.SetPortConfiguration(portNumber, updated));
        Console.WriteLine("  Result : OK");
    }

    public static async Task SetPortModeAutostartAsync(SmiClient smi, byte portNumber)
    {
        Console.WriteLine($"Reading current Port Configuration (port {portNumber})...");
        var current = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));
        Console.WriteLine($"=== Port Configuration before change [port {portNumber}] ===");
        PrintPortConfiguration(current);

        // Besides switching the mode, it clears VendorId and DeviceId to 0 and sets NoDeviceCheck.
        // IqBehavior and PortCycleTime keep their read values.
        var updated = current with { PortMode = PortMode.IolAutostart, DeviceId = 0, VendorId = 0, ValidationBackup = ValidationBackup.NoDeviceCheck };

        Console.WriteLine($"Setting PortMode to {updated.PortMode} (port {portNumber})...");
        await Task.Run(() => smi.SetPortConfiguration(portNumber, updated));
        Console.WriteLine("  Result : OK");
    }

    /// <summary>
    /// General form of the two helpers above, with the mode supplied by the caller.
    /// </summary>
    public static async Task SetPortModeAsync(SmiClient smi, byte portNumber, PortMode portMode)
    {
        Console.WriteLine($"Reading current Port Configuration (port {portNumber})...");
        var current = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));
        Console.WriteLine($"=== Port Configuration before change [port {portNumber}] ===");
        PrintPortConfiguration(current);

        var updated = current with { PortMode = portMode };

        Console.WriteLine($"Setting PortMode to {portMode} (port {portNumber})...");
        await Task.Run(() => smi.SetPortConfiguration(portNumber, updated));
        Console.WriteLine("  Result : OK");
    }

    public static async Task SetPortConfigurationAsync(
        SmiClient smi,
        byte portNumber,
        PortMode portMode,
        ValidationBackup validationBackup,
        IqBehavior iqBehavior,
        byte portCycleTime,
        ushort vendorId,
        uint deviceId)
    {
        Console.WriteLine($"Reading current Port Configuration (port {portNumber})...");
        // The current configuration is read only for display. The written configuration is built
        // entirely from the parameters.
        var current = await Task.Run(() => smi.ReadbackPortConfiguration(portNumber));
        Console.WriteLine($"=== Port Configuration before change [port {portNumber}] ===");
        PrintPortConfiguration(current);

        var updated = new PortConfigResult(portMode, validationBackup, iqBehavior, portCycleTime, vendorId, deviceId);

        Console.WriteLine($"Setting Port Configuration (port {portNumber})...");
        Console.WriteLine($"  PortMode          : {portMode} (0x{(byte)portMode:X2})");
        Console.WriteLine($"  ValidationBackup  : {validationBackup} (0x{(byte)validationBackup:X2})");
        Console.WriteLine($"  IqBehavior        : {iqBehavior} (0x{(byte)iqBehavior:X2})");
        Console.WriteLine($"  PortCycleTime     : {portCycleTime}");
        Console.WriteLine($"  VendorId          : 0x{vendorId:X4}");
        Console.WriteLine($"  DeviceId          : 0x{deviceId:X8}");

        await Task.Run(() => smi.SetPortConfiguration(portNumber, updated));
        Console.WriteLine("  Result : OK");
    }

    /// <summary>
    /// Writes all six fields of cfg, so fields the caller did not mean to change must already hold
    /// their current values.
    /// </summary>
    public void SetPortConfiguration(byte portNumber, PortConfigResult cfg)
        => SendAndReceive(SmiCodec.SetPortConfiguration(portNumber, cfg));

    /// <summary>
    /// Returns the configuration as parsed by SmiCodec. The Set helpers read it before writing.
    /// </summary>
    public PortConfigResult ReadbackPortConfiguration(byte portNumber)
        => SmiCodec.ParseReadbackPortConfiguration(SendAndReceive(SmiCodec.ReadbackPortConfiguration(portNumber)));

    // Port Power

    public static async Task ExecutePortPowerOffTimedAsync(SmiClient smi, byte portNumber, ushort powerOffTimeMs)
    {
        // The duration is passed through unchanged as a 16-bit millisecond value, so at most 65535
        // ms.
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
    /// Mode codes used here: 0 for timed off with the given duration, 1 for permanent off and 2 for
    /// permanent on. The permanent modes send a time of 0.
    /// </summary>
    public void PortPowerOffTimed(byte portNumber, ushort powerOffTimeMs) => SetPortPower(portNumber, 0, powerOffTimeMs);
    public void PortPowerOffPermanent(byte portNumber) => SetPortPower(portNumber, 1, 0);
    public void PortPowerOnPermanent(byte portNumber) => SetPortPower(portNumber, 2, 0);

    /// <summary>
    /// Public so callers can send any mode byte and duration directly.
    /// </summary>
    public void SetPortPower(byte portNumber, byte portPowerMode, ushort powerOffTimeMs)
        => SendAndReceive(SmiCodec.SetPortPower(portNumber, portPowerMode, powerOffTimeMs));

    // Port Status

    public static async Task<PortStatusResult> PrintPortStatusAsync(SmiClient smi, byte portNumber = 1)
    {
        Console.WriteLine($"Requesting Port Status (port {portNumber})...");
        var result = await Task.Run(() => smi.GetPortStatus(portNumber));
        Console.WriteLine($"=== Port Status [port {portNumber}] ===");
        // Each status enum is cast to byte so its raw value prints in hex beside its name.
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
        {
            Console.WriteLine($"    [{i}] Qualifier=0x{result.DiagEntries[i].EventQualifier:X2}  Code=0x{result.DiagEntries[i].EventCode:X4}");

        }
        return result;
    }

    public PortStatusResult GetPortStatus(byte portNumber)
        => SmiCodec.ParseGetPortStatus(SendAndReceive(SmiCodec.GetPortStatus(portNumber)));

    // ProcessData

    public static async Task PrintProcessDataAsync(SmiClient smi, byte portNumber = 1)
    {

        // PDIn
        Console.WriteLine($"Requesting PDIn (port {portNumber})...");
        // Runs the process-data services in sequence: read inputs, write outputs, read both, then
        // read the IQ input, write the IQ output and read it back.
        var pdIn = await Task.Run(() => smi.GetPDIn(portNumber));
        Console.WriteLine($"=== PDIn [port {portNumber}] ===");
        Console.WriteLine($"  PQI       : 0x{pdIn.Pqi:X2}");
        Console.WriteLine($"  InputData : " + Convert.ToHexString(pdIn.InputData));

        // PDOut
        var outputData = new byte[pdIn.InputData.Length];
        Console.WriteLine($"Sending PDOut (port {portNumber}, {outputData.Length} bytes)...");
        // Sends zero-filled output data sized to the input just read, with output enable 1. An
        // empty input gives empty output.
        await Task.Run(() => smi.SetPDOut(portNumber, 1, outputData));
        Console.WriteLine($"=== PDOut [port {portNumber}] ===");
        Console.WriteLine($"  Result : OK");

        // PDInOut
        Console.WriteLine($"Requesting PDInOut (port {portNumber})...");
        var pdInOut = await Task.Run(() => smi.GetPDInOut(portNumber));
        Console.WriteLine($"=== PDInOut [port {portNumber}] ===");
        Console.WriteLine($"  PQI        : 0x{pdInOut.Pqi:X2}");
        Console.WriteLine($"  OE         : 0x{pdInOut.OutputEnable:X2}");
        Console.WriteLine($"  InputData  : " + Convert.ToHexString(pdInOut.InputData));
        Console.WriteLine($"  OutputData : " + Convert.ToHexString(pdInOut.OutputData));

        // PDInIQ
        Console.WriteLine($"Requesting PDInIQ (port {portNumber})...");
        var iqIn = await Task.Run(() => smi.GetPDInIQ(portNumber));
        Console.WriteLine($"=== PDInIQ [port {portNumber}] ===");
        Console.WriteLine($"  IQ input bit : {iqIn}");

        // PDOutIQ
        Console.WriteLine($"Sending PDOutIQ (port {portNumber}, bit=0)...");
        // Writes IQ output bit 0. The readback below then reports what the port holds.
        await Task.Run(() => smi.SetPDOutIQ(portNumber, 0));
        Console.WriteLine($"=== PDOutIQ [port {portNumber}] ===");
        Console.WriteLine($"  Result : OK");

        // PDReadbackOutIQ
        Console.WriteLine($"Requesting PDReadbackOutIQ (port {portNumber})...");
        var iqOut = await Task.Run(() => smi.PDReadbackOutIQ(portNumber));
        Console.WriteLine($"=== PDReadbackOutIQ [port {portNumber}] ===");
        Console.WriteLine($"  IQ output bit (readback) : {iqOut}");
    }

    /// <summary>
    /// Each process-data service follows the same path: build the request, exchange with event
    /// draining, unwrap the context, then parse.
    /// </summary>
    public PdInResult GetPDIn(byte portNumber)
        => SmiCodec.ParseGetPDIn(SendAndReceive(SmiCodec.GetPDIn(portNumber)));

    /// <summary>
    /// The reply payload is discarded. The output enable byte is passed through unchanged.
    /// </summary>
    public void SetPDOut(byte portNumber, byte outputEnable, byte[] outputData)
        => SendAndReceive(SmiCodec.SetPDOut(portNumber, outputEnable, outputData));

    public PdInOutResult GetPDInOut(byte portNumber)
        => SmiCodec.ParseGetPDInOut(SendAndReceive(SmiCodec.GetPDInOut(portNumber)));

    /// <summary>
    /// Returns the IQ input as a single byte decoded by SmiCodec.
    /// </summary>
    public byte GetPDInIQ(byte portNumber)
        => SmiCodec.ParseGetPDInIQ(SendAndReceive(SmiCodec.GetPDInIQ(portNumber)));

    /// <summary>
    /// The bit value is passed through as a byte with no range check here.
    /// </summary>
    public void SetPDOutIQ(byte portNumber, byte iqOutputBit)
        => SendAndReceive(SmiCodec.SetPDOutIQ(portNumber, iqOutputBit));

    /// <summary>
    /// Reads back the IQ output state as a byte decoded by SmiCodec.
    /// </summary>
    public byte PDReadbackOutIQ(byte portNumber)
        => SmiCodec.ParsePDReadbackOutIQ(SendAndReceive(SmiCodec.PDReadbackOutIQ(portNumber)));
}
