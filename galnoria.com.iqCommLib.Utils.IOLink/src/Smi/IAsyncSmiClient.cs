/*
 * Declares the awaitable form of the SMI services: each method takes a port number (except
 * MasterIdentificationAsync) and an optional CancellationToken, and returns nothing, raw bytes, a
 * single byte or a typed result record. The method set mirrors ISmiClient one to one with an Async
 * suffix, which lets SyncSmiClientAdapter implement it by dispatching each call to a synchronous
 * client. Events can reach callers through EventsReceived as well as through ReadEventsAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>
    /// Interface for classes which implement the SMI client functions asynchronously.
    /// </summary>
    public interface IAsyncSmiClient
    {
        public Task<byte[]> DSToParServAsync(byte portNumber, CancellationToken ct = default);
        public Task ParServToDSAsync(byte portNumber, byte[] dataStorageObject, CancellationToken ct = default);

        public Task DeviceWriteAsync(
            byte portNumber,
            ushort index,
            byte subindex,
            byte[] data,
            CancellationToken ct = default);

        public Task<OnRequestDataResult> DeviceReadAsync(
            byte portNumber,
            ushort index,
            byte subindex,
            CancellationToken ct = default);

        public Task<MasterIdentResult> MasterIdentificationAsync(CancellationToken ct = default);
        public Task<byte[]> ParamWriteBatchAsync(byte portNumber, byte[] deviceParBatchArgBlock, CancellationToken ct = default);
        public Task<byte[]> ParamReadBatchAsync(byte portNumber, byte[] indexListArgBlock, CancellationToken ct = default);
        /// <summary>
        /// The same PortConfigResult record is the input here and the output of
        /// ReadbackPortConfigurationAsync, so a read-back value can be changed and written back.
        /// </summary>
        public Task SetPortConfigurationAsync(byte portNumber, PortConfigResult cfg, CancellationToken ct = default);
        public Task<PortConfigResult> ReadbackPortConfigurationAsync(byte portNumber, CancellationToken ct = default);
        public Task SetPortPowerAsync(byte portNumber, byte portPowerMode, ushort powerOffTimeMs, CancellationToken ct = default);
        public Task<PortStatusResult> GetPortStatusAsync(byte portNumber, CancellationToken ct = default);
        public Task<PdInResult> GetPDInAsync(byte portNumber, CancellationToken ct = default);
        public Task SetPDOutAsync(byte portNumber, byte outputEnable, byte[] outputData, CancellationToken ct = default);
        public Task<PdInOutResult> GetPDInOutAsync(byte portNumber, CancellationToken ct = default);
        public Task<byte> GetPDInIQAsync(byte portNumber, CancellationToken ct = default);
        public Task SetPDOutIQAsync(byte portNumber, byte iqOutputBit, CancellationToken ct = default);
        public Task<byte> PDReadbackOutIQAsync(byte portNumber, CancellationToken ct = default);
        public Task<EventEntry[]> ReadEventsAsync(byte portNumber, CancellationToken ct = default);

        /// <summary>
        /// Subscribers get event batches without calling ReadEventsAsync; SyncSmiClientAdapter
        /// forwards this event to its inner client's event.
        /// </summary>
        event EventHandler<EventsReceivedEventArgs>? EventsReceived;
    }
}
