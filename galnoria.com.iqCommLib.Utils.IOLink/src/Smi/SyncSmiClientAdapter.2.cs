/*
 * Exposes a synchronous ISmiClient through IAsyncSmiClient by running each blocking call on the
 * thread pool with Task.Run. Arguments pass through unchanged, and the inner result becomes the
 * task's result. Exceptions thrown by the inner client, such as SmiException, surface when the
 * task is awaited. The token goes only to Task.Run, so it can stop a call that has not started. It
 * does not interrupt one already running inside Inner.
 */
namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// wraps sync ISmiClient as IAsyncSmiClient
/// </summary>
public sealed class SyncSmiClientAdapter : IAsyncSmiClient
{
    /// <summary>
    /// Public, so the wrapped client stays reachable; calls made directly and through the adapter
    /// reach the same instance.
    /// </summary>
    public ISmiClient Inner { get; }
    public SyncSmiClientAdapter(ISmiClient inner) => Inner = inner;

    /// <summary>
    /// If ct is already cancelled, the returned task ends cancelled and DSToParServ is never
    /// called.
    /// </summary>
    public Task<byte[]> DSToParServAsync(byte portNumber, CancellationToken ct = default)
        => Task.Run(() => Inner.DSToParServ(portNumber), ct);

    public Task ParServToDSAsync(byte portNumber, byte[] dataStorageObject, CancellationToken ct = default)
        => Task.Run(() => Inner.ParServToDS(portNumber, dataStorageObject), ct);

    public Task DeviceWriteAsync(byte portNumber, ushort index, byte subindex, byte[] data, CancellationToken ct = default)
        => Task.Run(() => Inner.DeviceWrite(portNumber, index, subindex, data), ct);

    public Task<OnRequestDataResult> DeviceReadAsync(byte portNumber, ushort index, byte subindex, CancellationToken ct = default)
        => Task.Run(() => Inner.DeviceRead(portNumber, index, subindex), ct);

    /// <summary>
    /// The method group picks the Task.Run overload for a value-returning function, so the task
    /// carries the MasterIdentResult.
    /// </summary>
    public Task<MasterIdentResult> MasterIdentificationAsync(CancellationToken ct = default)
        => Task.Run(Inner.MasterIdentification, ct);

    public Task<byte[]> ParamWriteBatchAsync(byte portNumber, byte[] deviceParBatchArgBlock, CancellationToken ct = default)
        => Task.Run(() => Inner.ParamWriteBatch(portNumber, deviceParBatchArgBlock), ct);

    public Task<byte[]> ParamReadBatchAsync(byte portNumber, byte[] indexListArgBlock, CancellationToken ct = default)
        => Task.Run(() => Inner.ParamReadBatch(portNumber, indexListArgBlock), ct);

    public Task SetPortConfigurationAsync(byte portNumber, PortConfigResult cfg, CancellationToken ct = default)
        => Task.Run(() => Inner.SetPortConfiguration(portNumber, cfg), ct);

    public Task<PortConfigResult> ReadbackPortConfigurationAsync(byte portNumber, CancellationToken ct = default)
        => Task.Run(() => Inner.ReadbackPortConfiguration(portNumber), ct);

    public Task SetPortPowerAsync(byte portNumber, byte portPowerMode, ushort powerOffTimeMs, CancellationToken ct = default)
        => Task.Run(() => Inner.SetPortPower(portNumber, portPowerMode, powerOffTimeMs), ct);

    public Task<PortStatusResult> GetPortStatusAsync(byte portNumber, CancellationToken ct = default)
        => Task.Run(() => Inner.GetPortStatus(portNumber), ct);

    public Task<PdInResult> GetPDInAsync(byte portNumber, CancellationToken ct = default)
        => Task.Run(() => Inner.GetPDIn(portNumber), ct);

    /// <summary>
    /// The closure captures the outputData reference, not a copy. Changes to the array before the
    /// work item runs therefore reach SetPDOut.
    /// </summary>
    public Task SetPDOutAsync(byte portNumber, byte outputEnable, byte[] outputData, CancellationToken ct = default)
        => Task.Run(() => Inner.SetPDOut(portNumber, outputEnable, outputData), ct);

    public Task<PdInOutResult> GetPDInOutAsync(byte portNumber, CancellationToken ct = default)
        => Task.Run(() => Inner.GetPDInOut(portNumber), ct);

    public Task<byte> GetPDInIQAsync(byte portNumber, CancellationToken ct = default)
        => Task.Run(() => Inner.GetPDInIQ(portNumber), ct);

    public Task SetPDOutIQAsync(byte portNumber, byte iqOutputBit, CancellationToken ct = default)
        => Task.Run(() => Inner.SetPDOutIQ(portNumber, iqOutputBit), ct);

    public Task<byte> PDReadbackOutIQAsync(byte portNumber, CancellationToken ct = default)
        => Task.Run(() => Inner.PDReadbackOutIQ(portNumber), ct);
}
