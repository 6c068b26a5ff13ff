/*
 * Declares the task-based form of ISmiClient. Each method takes the same arguments as its
 * synchronous namesake, plus an optional CancellationToken. It completes with the same result
 * type, or with no value where the synchronous one returns void. SyncSmiClientAdapter implements
 * it by wrapping an ISmiClient.
 */
namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Async counterpart to <see cref="ISmiClient"/>.
/// </summary>
public interface IAsyncSmiClient
{
    Task<byte[]> DSToParServAsync(byte portNumber, CancellationToken ct = default);
    Task ParServToDSAsync(byte portNumber, byte[] dataStorageObject, CancellationToken ct = default);

    Task DeviceWriteAsync(byte portNumber, ushort index, byte subindex, byte[] data, CancellationToken ct = default);
    Task<OnRequestDataResult> DeviceReadAsync(byte portNumber, ushort index, byte subindex, CancellationToken ct = default);

    Task<MasterIdentResult> MasterIdentificationAsync(CancellationToken ct = default);

    Task<byte[]> ParamWriteBatchAsync(byte portNumber, byte[] deviceParBatchArgBlock, CancellationToken ct = default);
    Task<byte[]> ParamReadBatchAsync(byte portNumber, byte[] indexListArgBlock, CancellationToken ct = default);

    /// <summary>
    /// ReadbackPortConfigurationAsync returns the same PortConfigResult type that
    /// SetPortConfigurationAsync takes, so a read-back value can be written back unchanged.
    /// </summary>
    Task SetPortConfigurationAsync(byte portNumber, PortConfigResult cfg, CancellationToken ct = default);
    Task<PortConfigResult> ReadbackPortConfigurationAsync(byte portNumber, CancellationToken ct = default);
    Task SetPortPowerAsync(byte portNumber, byte portPowerMode, ushort powerOffTimeMs, CancellationToken ct = default);

    Task<PortStatusResult> GetPortStatusAsync(byte portNumber, CancellationToken ct = default);

    Task<PdInResult> GetPDInAsync(byte portNumber, CancellationToken ct = default);
    Task SetPDOutAsync(byte portNumber, byte outputEnable, byte[] outputData, CancellationToken ct = default);
    Task<PdInOutResult> GetPDInOutAsync(byte portNumber, CancellationToken ct = default);

    /// <summary>
    /// The IQ methods move a single byte each way instead of a result record.
    /// </summary>
    Task<byte> GetPDInIQAsync(byte portNumber, CancellationToken ct = default);
    Task SetPDOutIQAsync(byte portNumber, byte iqOutputBit, CancellationToken ct = default);
    Task<byte> PDReadbackOutIQAsync(byte portNumber, CancellationToken ct = default);
}
