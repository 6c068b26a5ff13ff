/*
 * Declares the task-returning form of the synchronous SMI client. Each operation returns a Task,
 * and every method takes an optional CancellationToken that defaults to none. Each per-port
 * operation is addressed by a byte port number; MasterIdentificationAsync takes none. Results come
 * back either as typed result objects or as raw byte arrays. Device events can be polled through
 * ReadEventsAsync or received through the EventsReceived event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>
    /// Async counterpart to <see cref="ISmiClient"/>.
    /// </summary>
    public interface IAsyncSmiClient
    {
        // DS
        Task<byte[]> DSToParServAsync(byte portNumber, CancellationToken ct = default);
        /// <summary>
        /// Takes a byte array of the same type that DSToParServAsync returns.
        /// </summary>
        Task ParServToDSAsync(byte portNumber, byte[] dataStorageObject, CancellationToken ct = default);

        // Param (Device Parameter Access)
        Task DeviceWriteAsync(byte portNumber, ushort index, byte subindex, byte[] data, CancellationToken ct = default);
        /// <summary>
        /// Reads return an OnRequestDataResult, while writes complete with no value; both address
        /// data by a 16-bit index and an 8-bit subindex.
        /// </summary>
        Task<OnRequestDataResult> DeviceReadAsync(byte portNumber, ushort index, byte subindex, CancellationToken ct = default);

        // Master Identification (spec V1.1 section 5.2.7).
        Task<MasterIdentResult> MasterIdentificationAsync(CancellationToken ct = default);

        // Device parameter batch (spec V1.1 sections 5.3.8.4 / 5.3.8.5).
        Task<byte[]> ParamWriteBatchAsync(byte portNumber, byte[] deviceParBatchArgBlock, CancellationToken ct = default);
        /// <summary>
        /// Both batch calls take argument blocks the caller has already encoded and return the raw
        /// reply bytes, so callers build and decode them.
        /// </summary>
        Task<byte[]> ParamReadBatchAsync(byte portNumber, byte[] indexListArgBlock, CancellationToken ct = default);

        // PortConfiguration
        Task SetPortConfigurationAsync(byte portNumber, PortConfigResult cfg, CancellationToken ct = default);
        /// <summary>
        /// Readback returns the same PortConfigResult type that SetPortConfigurationAsync accepts.
        /// </summary>
        Task<PortConfigResult> ReadbackPortConfigurationAsync(byte portNumber, CancellationToken ct = default);

        // Port power (spec V1.1 sections 5.2.2 / 5.4.3)
        Task SetPortPowerAsync(byte portNumber, byte portPowerMode, ushort powerOffTimeMs, CancellationToken ct = default);

        // PortStatus
        Task<PortStatusResult> GetPortStatusAsync(byte portNumber, CancellationToken ct = default);

        // PD cyclic
        Task<PdInResult> GetPDInAsync(byte portNumber, CancellationToken ct = default);
        /// <summary>
        /// The output enable is passed as its own byte, separate from the output data array.
        /// </summary>
        Task SetPDOutAsync(byte portNumber, byte outputEnable, byte[] outputData, CancellationToken ct = default);

        // Combo helpers
        Task<PdInOutResult> GetPDInOutAsync(byte portNumber, CancellationToken ct = default);

        // IO-Link Mode cyclic C/Q signals (spec V1.1 sections 5.2.4 ... 5.2.6)
        Task<byte> GetPDInIQAsync(byte portNumber, CancellationToken ct = default);
        /// <summary>
        /// The output bit is passed as a whole byte, and the readback also returns a byte.
        /// </summary>
        Task SetPDOutIQAsync(byte portNumber, byte iqOutputBit, CancellationToken ct = default);
        Task<byte> PDReadbackOutIQAsync(byte portNumber, CancellationToken ct = default);

        // Device events
        Task<EventEntry[]> ReadEventsAsync(byte portNumber, CancellationToken ct = default);
        /// <summary>
        /// The handler type is nullable, so it is null when nothing is subscribed.
        /// </summary>
        event EventHandler<EventsReceivedEventArgs>? EventsReceived;
    }
}
