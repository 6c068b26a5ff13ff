/*
 * Serves each SMI service as an async method that builds a request with SmiCodec, sends it through
 * the shared transport and, where a result exists, parses the reply. All calls pass through one
 * private helper that holds a one-slot semaphore. Only one request/response exchange is in flight
 * per client at a time. Concurrent callers queue on that gate rather than interleaving frames on
 * the transport.
 */
using System.Threading.Tasks;
using System.Threading;
using System;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

// Async SMI client. One method per SMI service; calls are serialized through a
// gate, each call resolving to a single request/response exchange.
public sealed class AsyncSmiClient : IAsyncSmiClient
{
    /// <summary>
    /// Shared by every call, and only touched while _gate is held.
    /// </summary>
    private readonly IAsyncSmiTransport _transport;
    /// <summary>
    /// Sent twice per call: once inside the encoded request context, and once as a separate
    /// argument to the transport.
    /// </summary>
    private readonly byte _clientId;
    /// <summary>
    /// Initial and maximum count of one makes this a mutex that works with await, which lock
    /// cannot.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AsyncSmiClient(IAsyncSmiTransport transport, byte clientId = 1)
    {
        _transport = transport;
        _clientId = clientId;
    }

    private async Task<byte[]> SendAndReceiveAsync(SmiRequest request, CancellationToken ct)
    {
        // The caller's token is observed only here, while queued for the gate.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[] requestContext = SmiCodec.BuildRequestContext(_clientId, request);
            // CancellationToken.None is passed on purpose: once a request is on the wire, the
            // exchange runs to completion, so its reply is never left unread for the next caller
            // to pick up.
            byte[] responseContext = await _transport
                .SendAndReceiveAsync(_clientId, requestContext, CancellationToken.None)
                .ConfigureAwait(false);
            // The parsed payload is returned as a byte array, which each service method then
            // decodes itself or discards.
            return SmiCodec.ParseResponseContext(responseContext);
        }
        finally
        {
            // Releasing in finally frees the gate even when encoding, transport or parsing throws,
            // so later callers are not blocked forever.
            _gate.Release();
        }
    }

    public async Task<byte[]> DSToParServAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseDSToParServ(await SendAndReceiveAsync(SmiCodec.DSToParServ(portNumber), ct).ConfigureAwait(false));

    /// <summary>
    /// Returned as a plain Task, so the response payload from the helper is dropped and the caller
    /// only sees completion or an exception.
    /// </summary>
    public Task ParServToDSAsync(byte portNumber, byte[] dataStorageObject, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.ParServToDS(portNumber, dataStorageObject), ct);

    public Task DeviceWriteAsync(byte portNumber, ushort index, byte subindex, byte[] data, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.DeviceWrite(portNumber, index, subindex, data), ct);

    public async Task<OnRequestDataResult> DeviceReadAsync(byte portNumber, ushort index, byte subindex, CancellationToken ct = default) =>
        SmiCodec.ParseDeviceRead(await SendAndReceiveAsync(SmiCodec.DeviceRead(portNumber, index, subindex), ct).ConfigureAwait(false));

    public async Task<MasterIdentResult> MasterIdentificationAsync(CancellationToken ct = default) =>
        SmiCodec.ParseMasterIdentification(await SendAndReceiveAsync(SmiCodec.MasterIdentification(), ct).ConfigureAwait(false));

    /// <summary>
    /// Unlike the other services, both batch calls hand back the raw response payload undecoded,
    /// leaving the caller to interpret the argument block.
    /// </summary>
    public Task<byte[]> ParamWriteBatchAsync(byte portNumber, byte[] deviceParBatchArgBlock, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.ParamWriteBatch(portNumber, deviceParBatchArgBlock), ct);

    public Task<byte[]> ParamReadBatchAsync(byte portNumber, byte[] indexListArgBlock, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.ParamReadBatch(portNumber, indexListArgBlock), ct);

    // Port Configuration (IO-Link defined profile mode).
    public Task SetPortConfigurationAsync(byte portNumber, PortConfigResult cfg, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.SetPortConfiguration(portNumber, cfg), ct);

    public async Task<PortConfigResult> ReadbackPortConfigurationAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseReadbackPortConfiguration(await SendAndReceiveAsync(SmiCodec.ReadbackPortConfiguration(portNumber), ct).ConfigureAwait(false));

    // Port power supply.
    public Task SetPortPowerAsync(byte portNumber, byte portPowerMode, ushort powerOffTimeMs, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.SetPortPower(portNumber, portPowerMode, powerOffTimeMs), ct);

    public async Task<PortStatusResult> GetPortStatusAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseGetPortStatus(await SendAndReceiveAsync(SmiCodec.GetPortStatus(portNumber), ct).ConfigureAwait(false));

    // Process data exchange.
    public async Task<PdInResult> GetPDInAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseGetPDIn(await SendAndReceiveAsync(SmiCodec.GetPDIn(portNumber), ct).ConfigureAwait(false));

    public Task SetPDOutAsync(byte portNumber, byte outputEnable, byte[] outputData, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.SetPDOut(portNumber, outputEnable, outputData), ct);

    public async Task<PdInOutResult> GetPDInOutAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseGetPDInOut(await SendAndReceiveAsync(SmiCodec.GetPDInOut(portNumber), ct).ConfigureAwait(false));

    // IQ process data
    public async Task<byte> GetPDInIQAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParseGetPDInIQ(await SendAndReceiveAsync(SmiCodec.GetPDInIQ(portNumber), ct).ConfigureAwait(false));

    public Task SetPDOutIQAsync(byte portNumber, byte iqOutputBit, CancellationToken ct = default) =>
        SendAndReceiveAsync(SmiCodec.SetPDOutIQ(portNumber, iqOutputBit), ct);

    public async Task<byte> PDReadbackOutIQAsync(byte portNumber, CancellationToken ct = default) =>
        SmiCodec.ParsePDReadbackOutIQ(await SendAndReceiveAsync(SmiCodec.PDReadbackOutIQ(portNumber), ct).ConfigureAwait(false));
}
