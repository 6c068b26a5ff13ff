/*
 * Makes any blocking ISmiClient usable where an IAsyncSmiClient is required. Every service method
 * queues the matching synchronous call with Task.Run and returns that task, so results and
 * exceptions of the inner call surface when the task is awaited. The token only reaches Task.Run:
 * cancellation before the work starts yields a canceled task, but a call already running on a pool
 * thread runs to completion. The event is not re-raised by the adapter; handlers are attached to
 * the inner client directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>
    /// Wraps a synchronous <see cref="ISmiClient"/> as an <see cref="IAsyncSmiClient"/>
    /// by dispatching calls onto the thread pool. Event subscriptions and unsubscriptions
    /// are forwarded straight through, so <see cref="EventsReceived"/> works exactly like
    /// calling the inner client directly.
    /// </summary>
    public sealed class SyncSmiClientAdapter : IAsyncSmiClient
    {
        /// <summary>
        /// The inner client is fixed at construction and exposed through Inner, so code holding it
        /// can still call it directly alongside the adapter.
        /// </summary>
        public SyncSmiClientAdapter(ISmiClient inner) => Inner = inner;

        public ISmiClient Inner { get; }

        /// <summary>
        /// Arguments are captured by the lambda, so byte arrays passed to methods such as
        /// ParServToDSAsync are read by the inner client when the pooled work runs, not when the
        /// method is called.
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
        /// The method group converts to a Func, so this Task.Run overload returns
        /// Task&lt;MasterIdentResult&gt; just like the lambdas elsewhere.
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

        public Task<EventEntry[]> ReadEventsAsync(byte portNumber, CancellationToken ct = default)
            => Task.Run(() => Inner.ReadEvents(portNumber), ct);

        public event EventHandler<EventsReceivedEventArgs>? EventsReceived
        {
            // Because add and remove go straight to Inner, removing a handler through either the
            // adapter or the inner client detaches the same subscription.
            add => Inner.EventsReceived += value;
            remove => Inner.EventsReceived -= value;
        }
    }
}
