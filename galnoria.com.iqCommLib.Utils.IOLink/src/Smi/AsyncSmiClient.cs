/*
 * Asynchronous SMI client that turns each call into a request from SmiCodec, exchanges it over the
 * transport under clientId, and decodes the reply. All exchanges pass through one semaphore, so
 * only one request and its follow-up event reads are on the transport at a time. After each reply,
 * up to four more ReadEvents exchanges drain events that the transport reports as pending. The
 * collected events are raised through EventsReceived once the semaphore is released.
 */
namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

public sealed class AsyncSmiClient(IAsyncSmiTransport transport, byte clientId = 1) : IAsyncSmiClient
{
    /// <summary>
    /// The gate stays held for a whole exchange, including the event drain; SemaphoreSlim is not
    /// reentrant, so nothing that runs while it is held may call back into a public method of this
    /// client.
    /// </summary>
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Raised only after the gate is released, so a handler can issue further requests without
    /// deadlocking.
    /// </summary>
    public event EventHandler<EventsReceivedEventArgs>? EventsReceived;

    public async Task<byte[]> DSToParServAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseDSToParServ(await SendAndReceiveAsync(SmiCodec.DSToParServ(portNumber), ct)
            .ConfigureAwait(false));

    /// <summary>
    /// The decoded reply of commands like this one is discarded; awaiting the task still waits for
    /// the full exchange and surfaces any failure.
    /// </summary>
    public Task ParServToDSAsync(byte portNumber, byte[] dataStorageObject, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.ParServToDS(portNumber, dataStorageObject), ct);

    public Task DeviceWriteAsync(byte portNumber, ushort index, byte subindex, byte[] data,
        CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.DeviceWrite(portNumber, index, subindex, data), ct);

    public async Task<OnRequestDataResult> DeviceReadAsync(byte portNumber, ushort index, byte subindex,
        CancellationToken ct = default) =>
        SmiCodec.ParseDeviceRead(await SendAndReceiveAsync(SmiCodec.DeviceRead(portNumber, index, subindex), ct)
            .ConfigureAwait(false));

    public async Task<MasterIdentResult> MasterIdentificationAsync(CancellationToken ct = default) =>
        SmiCodec.ParseMasterIdentification(await SendAndReceiveAsync(SmiCodec.MasterIdentification(), ct)
            .ConfigureAwait(false));

    /// <summary>
    /// Batch calls return the bytes from ParseResponseContext undecoded, leaving the caller to
    /// interpret them.
    /// </summary>
    public Task<byte[]> ParamWriteBatchAsync(byte portNumber, byte[] deviceParBatchArgBlock,
        CancellationToken ct = default) => SendAndReceiveAsync(
        SmiCodec.ParamWriteBatch(portNumber, deviceParBatchArgBlock), ct);

    public Task<byte[]> ParamReadBatchAsync(byte portNumber, byte[] indexListArgBlock,
        CancellationToken ct = default) => SendAndReceiveAsync(
        SmiCodec.ParamReadBatch(portNumber, indexListArgBlock), ct);

    public Task SetPortConfigurationAsync(byte portNumber, PortConfigResult cfg,
        CancellationToken ct = default) => SendAndReceiveAsync(SmiCodec.SetPortConfiguration(portNumber, cfg), ct);

    public async Task<PortConfigResult> ReadbackPortConfigurationAsync(byte portNumber,
        CancellationToken ct = default) => SmiCodec.ParseReadbackPortConfiguration(
        await SendAndReceiveAsync(SmiCodec.ReadbackPortConfiguration(portNumber), ct).ConfigureAwait(false));

    public Task SetPortPowerAsync(byte portNumber, byte portPowerMode, ushort powerOffTimeMs,
        CancellationToken ct = default) => SendAndReceiveAsync(
        SmiCodec.SetPortPower(portNumber, portPowerMode, powerOffTimeMs), ct);

    public async Task<PortStatusResult> GetPortStatusAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseGetPortStatus(await SendAndReceiveAsync(SmiCodec.GetPortStatus(portNumber), ct)
            .ConfigureAwait(false));

    public async Task<PdInResult> GetPDInAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseGetPDIn(await SendAndReceiveAsync(SmiCodec.GetPDIn(portNumber), ct).ConfigureAwait(false));

    public Task SetPDOutAsync(byte portNumber, byte outputEnable, byte[] outputData,
        CancellationToken ct = default) => SendAndReceiveAsync(
        SmiCodec.SetPDOut(portNumber, outputEnable, outputData), ct);

    public async Task<PdInOutResult> GetPDInOutAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseGetPDInOut(await SendAndReceiveAsync(SmiCodec.GetPDInOut(portNumber), ct).ConfigureAwait(false));

    public async Task<byte> GetPDInIQAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseGetPDInIQ(await SendAndReceiveAsync(SmiCodec.GetPDInIQ(portNumber), ct).ConfigureAwait(false));

    public Task SetPDOutIQAsync(byte portNumber, byte iqOutputBit, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.SetPDOutIQ(portNumber, iqOutputBit), ct);

    public async Task<byte> PDReadbackOutIQAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParsePDReadbackOutIQ(await SendAndReceiveAsync(SmiCodec.PDReadbackOutIQ(portNumber), ct)
            .ConfigureAwait(false));

    /// <summary>
    /// Takes the gate itself rather than going through SendAndReceiveAsync, so the reply goes
    /// straight to ParseMasterEvents without ParseResponseContext, and its events seed the list
    /// that the drain extends.
    /// </summary>
    public async Task<EventEntry[]> ReadEventsAsync(byte portNumber, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        MasterEvent[] events;
        EventsReceivedEventArgs? received;
        try
        {
            byte[] response = await SendAsync(SmiCodec.ReadEvents(portNumber)).ConfigureAwait(false);
            events = SmiCodec.ParseMasterEvents(response);
            // [.. events] copies into a new list, so drained events reach EventsRead but not the
            // returned array; two events here plus three drained hand EventsRead five events and
            // the caller two.
            received = await ReadPendingEventsAsync([.. events]).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        Raise(received);
        return events.Select(e => e.Event).ToArray();
    }

    private async Task<byte[]> SendAndReceiveAsync(SmiRequest request, CancellationToken ct) =>
        SmiCodec.ParseResponseContext(await SendAndReceiveRawAsync(request, ct).ConfigureAwait(false));

    private async Task<byte[]> SendAndReceiveRawAsync(SmiRequest request, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        byte[] response;
        EventsReceivedEventArgs? received;
        try
        {
            // If the send throws, finally releases the gate and the exception propagates without
            // any drain or raised event.
            response = await SendAsync(request).ConfigureAwait(false);
            // A plain command contributes no events of its own, only those the drain reads.
            received = await ReadPendingEventsAsync([]).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        Raise(received);
        return response;
    }

    /// <summary>
    /// The caller's token is not forwarded, so once the gate is held, cancelling it no longer stops
    /// the exchange, and the gate is released normally afterwards.
    /// </summary>
    private Task<byte[]> SendAsync(SmiRequest request) => transport.SendAndReceiveAsync(clientId,
        SmiCodec.BuildRequestContext(clientId, request), CancellationToken.None);

    private async Task<EventsReceivedEventArgs?> ReadPendingEventsAsync(List<MasterEvent> events)
    {
        // Stays null unless a drain read throws; such a failure is caught instead of rethrown, so
        // the primary response still returns, and the error goes to EventsRead along with the
        // events read before it.
        Exception? error = null;
        try
        {
            int reads = 0;
            // At most four extra reads, each addressed to port 1, so a transport that keeps
            // reporting pending events cannot hold the gate without end.
            while (reads < 4 && transport.EventsPending)
            {
                events.AddRange(SmiCodec.ParseMasterEvents(await SendAsync(SmiCodec.ReadEvents(1))
                    .ConfigureAwait(false)));
                reads++;
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }

        return SmiCodec.EventsRead(events, error);
    }

    private void Raise(EventsReceivedEventArgs? received)
    {
        // Nothing is raised when there are no subscribers or when EventsRead returned null.
        if (received is not null) EventsReceived?.Invoke(this, received);
    }
}
