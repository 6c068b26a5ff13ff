using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.LegacyToSmi;

/// <summary>
/// The SMI master bound to one legacy
/// <see cref="global::galnoria.com.IQCommLib.AsyncProtocolCommunicator"/>: each
/// SMI operation maps onto the communicator's commands for the present gadget,
/// every operation serialised over the communicator's single connection.
/// </summary>
/// <remarks>
/// Only one port number is accepted; any other is rejected with an
/// <see cref="SmiException"/>. The data-storage, batch and IQ-bit entry
/// points are not supported by the legacy master and fault with the error
/// <see cref="LegacySmiCodec.Unsupported"/> builds.
/// </remarks>
public sealed class AsyncLegacySmiClient : IAsyncSmiClient
{
    private readonly global::galnoria.com.IQCommLib.AsyncProtocolCommunicator _comm;
    private readonly byte _acceptedPort;
    /// <summary>
    /// The gate admits one operation at a time on the single connection. It also keeps the unlock
    /// flags, the event cache and _inOperation from being changed by two operations at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // The master unlock: on an iqLink the SW-Tool-ID write unlocks the
    // master; it runs once per client, lazily, from the first SMI operation.
    private bool _unlocked;
    /// <summary>
    /// True only when the gadget read during unlock was an iqLink and the SW-Tool-ID write
    /// completed.
    /// </summary>
    private bool _unlockWritten;
    /// <summary>
    /// Holds its default until the first unlock reads the identity. SetPortPowerAsync reads it only
    /// inside an operation, after that unlock has run.
    /// </summary>
    private IQGadgetID _gadget;

    // The last SetPDOut payload; GetPDInOut hands it back.
    private byte[] _lastPdOut = Array.Empty<byte>();

    // Notification events the communicator forwarded; while one of our
    // operations is in flight they are parked and drained before release.
    private readonly List<MasterEvent> _eventsRead = new();
    /// <summary>
    /// Cleared on every drain.
    /// </summary>
    private Exception? _eventsError;
    private bool _inOperation;

    /// <summary>Binds the adapter to one accepted port of a communicator the caller already connected.</summary>
    /// <param name="comm">The connected communicator, left connected on dispose (the caller owns it).</param>
    /// <param name="acceptedPort">The one port number accepted; any other is rejected.</param>
    public AsyncLegacySmiClient(global::galnoria.com.IQCommLib.AsyncProtocolCommunicator comm, byte acceptedPort = 1)
    {
        _comm = comm ?? throw new ArgumentNullException(nameof(comm));
        _acceptedPort = acceptedPort;
        _comm.EventsRead += OnEventsRead;
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Events arriving during an operation are raised after that operation's
    /// connection is released.
    /// </remarks>
    public event EventHandler<EventsReceivedEventArgs>? EventsReceived;

    // -- shared plumbing ------------------------------------------------------

    private void OnEventsRead(object? sender, global::galnoria.com.IQCommLib.LegacyEventsReadEventArgs read)
    {
        var (events, fault) = LegacySmiCodec.Events(_acceptedPort, read);
        // Parking keeps subscribers from running while the gate is held. A handler that starts
        // another operation on this client therefore cannot block on it.
        if (_inOperation)
        {
            _eventsRead.AddRange(events);
            // The ??= keeps the first fault of the operation; later faults are dropped until the
            // drain.
            _eventsError ??= fault;
        }
        else
        {
            Raise(SmiCodec.EventsRead(events, fault));
        }
    }

    private EventsReceivedEventArgs TakeEventsRead()
    {
        // The copy lets the cache be cleared without changing what the handlers receive.
        var read = SmiCodec.EventsRead(_eventsRead.ToList(), _eventsError);
        _eventsRead.Clear();
        _eventsError = null;
        return read;
    }

    /// <summary>
    /// A null argument means there is nothing to raise.
    /// </summary>
    private void Raise(EventsReceivedEventArgs? received)
    {
        if (received is not null)
        {
            EventsReceived?.Invoke(this, received);
        }
    }

    /// <summary>
    /// Every port operation calls this before taking the gate, so a wrong port fails without
    /// touching the connection or running the unlock.
    /// </summary>
    private void EnsurePort(byte port)
    {
        if (port != _acceptedPort)
        {
            throw new SmiException(SmiErrorCode.PortNumInvalid, ArgBlockId.JobError);
        }
    }

    /// <summary>
    /// The single-operation wrapper: the connection gate, the lazy unlock,
    /// exception translation, and the event drain — shared by every port
    /// operation.
    /// </summary>
    private async Task<T> InvokeAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        // The token covers only the wait for the gate. A cancellation here throws before the try,
        // so no release is owed. The action itself receives no token.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        EventsReceivedEventArgs? pending = null;
        try
        {
            _inOperation = true;
            await EnsureUnlockedAsync().ConfigureAwait(false);
            return await action().ConfigureAwait(false);
        }
        catch (SmiException)
        {
            // SMI and not-supported errors pass through unchanged. Every other exception from the
            // unlock or the action, including codec errors raised inside it, is translated.
            throw;
        }
        catch (NotSupportedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw LegacySmiCodec.TranslateLegacyException(ex);
        }
        finally
        {
            // Cleared before the drain, so events that arrive from here on are raised directly
            // instead of being parked.
            _inOperation = false;

            // Drain the parked notifications, raising them after the
            // connection is released.
            pending = TakeEventsRead();
            // Released before raising because SemaphoreSlim is not reentrant. A handler that calls
            // back into this client would otherwise wait forever.
            _gate.Release();
            Raise(pending);
        }
    }

    private Task InvokeAsync(Func<Task> action, CancellationToken ct) =>
        InvokeAsync<object?>(async () => { await action().ConfigureAwait(false); return null; }, ct);

    /// <summary>
    /// Runs the lazy unlock once and answers whether the SW-Tool-ID write
    /// was issued in this client's lifetime.
    /// </summary>
    public async Task<bool> UnlockAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await EnsureUnlockedAsync().ConfigureAwait(false);
            // False on any other gadget, even though the unlock itself completed.
            return _unlockWritten;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers must hold the gate. If the read or the write fails, _unlocked stays false and the
    /// next operation retries the whole sequence, although _gadget may already be updated.
    /// </summary>
    private async Task EnsureUnlockedAsync()
    {
        if (_unlocked)
        {
            return;
        }

        IQGadgetID gadget = await _comm.ReadIDAsync().ConfigureAwait(false);
        _gadget = gadget;
        if (gadget == IQGadgetID.IQLink)
        {
            await _comm.WriteIQCommParAsync(
                global::galnoria.com.IQCommLib.IQPar.IQParSWToolID, new List<byte> { 4 }).ConfigureAwait(false);
            _unlockWritten = true;
        }

        _unlocked = true;
    }

    // -- master identification ------------------------------------------------

    /// <inheritdoc/>
    public Task<MasterIdentResult> MasterIdentificationAsync(CancellationToken ct = default) =>
        InvokeAsync(async () =>
            LegacySmiCodec.MasterIdentification(await _comm.ReadIDAsync().ConfigureAwait(false)), ct);

    // -- port configuration ---------------------------------------------------

    /// <inheritdoc/>
    public async Task SetPortConfigurationAsync(
        byte portNumber,
        PortConfigResult cfg,
        CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        await InvokeAsync(async () =>
        {
            // Mapped inside the action, so a mapping error other than SmiException or
            // NotSupportedException reaches the caller translated.
            var mode = LegacySmiCodec.MapPortMode(cfg.PortMode);

            // Mode first, then the cycle time.
            await _comm.SetOperModeAsync(mode, 5).ConfigureAwait(false);

            // A zero argument programs nothing, and a cycle-time fault
            // surfaces after a successful mode transition — no rollback.
            if (cfg.PortCycleTime != 0)
            {
                await _comm.WriteIQCommParAsync(
                    global::galnoria.com.IQCommLib.IQPar.IQParMasterCycleTime,
                    new List<byte> { cfg.PortCycleTime }).ConfigureAwait(false);
            }
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<PortConfigResult> ReadbackPortConfigurationAsync(
        byte portNumber,
        CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            var buffer = new List<byte>();
            global::galnoria.com.IQCommLib.IQMstStatus st = await _comm.GetMstStatusAsync(buffer).ConfigureAwait(false);
            byte cycleTime = 0;
            try
            {
                // The conversion sits inside the try as well, so a failed read or conversion
                // leaves 0. The master counts in 100 µs, so /10 gives ms.
                cycleTime = CycleTime.FromMs(await _comm.GetMasterCycleTimeAsync().ConfigureAwait(false) / 10.0);
            }
            catch
            {
                // Best effort: defaults stand.
            }

            return LegacySmiCodec.PortConfiguration(st, cycleTime);
        }, ct).ConfigureAwait(false);
    }

    // -- port status ----------------------------------------------------------

    /// <inheritdoc/>
    public async Task<PortStatusResult> GetPortStatusAsync(
        byte portNumber,
        CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            var buffer = new List<byte>();
            // Only the status is used; whatever the call writes into the buffer is discarded.
            global::galnoria.com.IQCommLib.IQMstStatus st = await _comm.GetMstStatusAsync(buffer).ConfigureAwait(false);

            // MasterCycleTime: encoded as a cycle-time byte.
            byte masterCycleTime = 0;
            try
            {
                uint cyc = await _comm.GetMasterCycleTimeAsync().ConfigureAwait(false);
                // Encoded the same way as in the readback.
                masterCycleTime = CycleTime.FromMs(cyc / 10.0);
            }
            catch
            {
                // Best effort: a default 0 stands.
            }

            byte inputLen = 0;
            try
            {
                uint len = await _comm.GetODLengthOperateAsync().ConfigureAwait(false);
                inputLen = (byte)Math.Min(len, 255u);
            }
            catch
            {
                // Best effort: a default 0 stands.
            }

            byte outputLen = 0;
            try
            {
                // Only the length is taken; the flag is ignored.
                (uint length, _) = await _comm.GetPdOutLengthAsync().ConfigureAwait(false);
                outputLen = (byte)Math.Min(length, 255u);
            }
            catch
            {
                // Best effort: a default 0 stands.
            }

            // IDs, rate and revision are read only while the master is in
            // Operate, every part best-effort.
            ushort vendorId = 0;
            uint deviceId = 0;
            var rate = TransmissionRate.NotDetected;

            // Revision defaults to 0x11 (V1.1) and is overwritten only by the
            // Operate-only read below.
            var revision = RevisionId.V11;

            // Outside Operate the IDs stay 0, the rate stays NotDetected and the revision stays
            // V1.1.
            if (st.state == global::galnoria.com.IQCommLib.IQMstState.Operate)
            {
                // Vendor and device share one try. If the device read fails after the vendor read
                // succeeded, the vendor ID is kept and the device ID stays 0.
                try
                {
                    var ven = await _comm.ReadIQCommParAsync(
                        global::galnoria.com.IQCommLib.IQPar.IQParRealDeviceVendorID).ConfigureAwait(false);
                    vendorId = LegacySmiCodec.VendorId(ven);
                    var dev = await _comm.ReadIQCommParAsync(
                        global::galnoria.com.IQCommLib.IQPar.IQParRealDeviceID).ConfigureAwait(false);
                    deviceId = LegacySmiCodec.DeviceId(dev);
                }
                catch
                {
                    // Best effort: zero IDs stand.
                }

                try
                {
                    var comrate = await _comm.ReadIQCommParAsync(
                        global::galnoria.com.IQCommLib.IQPar.IQParRealConnectionBaudrate).ConfigureAwait(false);
                    rate = LegacySmiCodec.Rate(comrate);
                }
                catch
                {
                    // Best effort: not-detected stands.
                }

                try
                {
                    var rev = await _comm.ReadIQCommParAsync(
                        global::galnoria.com.IQCommLib.IQPar.IQParRealRevisionID).ConfigureAwait(false);
                    revision = LegacySmiCodec.Revision(rev);
                }
                catch
                {
                    // Best effort: the 0x11 default stands.
                }
            }

            return LegacySmiCodec.PortStatus(
                st, masterCycleTime, inputLen, outputLen, vendorId, deviceId, rate, revision);
        }, ct).ConfigureAwait(false);
    }

    // -- process data ---------------------------------------------------------

    /// <inheritdoc/>
    public async Task<PdInResult> GetPDInAsync(byte portNumber, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            var pdIn = new List<byte>();
            global::galnoria.com.IQCommLib.IQMstStatus st = await _comm.GetMstStatusAsync(pdIn).ConfigureAwait(false);
            // The input data is whatever the status read appended to the list.
            return new PdInResult(LegacySmiCodec.BuildPqi(st), pdIn.ToArray());
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task SetPDOutAsync(
        byte portNumber,
        byte outputEnable,
        byte[] outputData,
        CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        await InvokeAsync(async () =>
        {
            // Built inside the action, so an encoding failure also leaves _lastPdOut unchanged.
            var payload = LegacySmiCodec.PDOutPayload(outputEnable, outputData);
            await _comm.SetPDOutAsync(new List<byte>(payload)).ConfigureAwait(false);

            // A clean call records the payload; a faulted one leaves the
            // book-keeping untouched.
            _lastPdOut = (byte[])payload.Clone();
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<PdInOutResult> GetPDInOutAsync(byte portNumber, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            var pdIn = new List<byte>();
            global::galnoria.com.IQCommLib.IQMstStatus st = await _comm.GetMstStatusAsync(pdIn).ConfigureAwait(false);
            // The output data is the last payload this client wrote successfully, not a value read
            // from the master. It is empty before the first SetPDOut. The clone keeps callers from
            // altering the stored copy.
            return new PdInOutResult(
                LegacySmiCodec.BuildPqi(st), 1, pdIn.ToArray(), (byte[])_lastPdOut.Clone());
        }, ct).ConfigureAwait(false);
    }

    // -- device access --------------------------------------------------------

    /// <inheritdoc/>
    public async Task<OnRequestDataResult> DeviceReadAsync(
        byte portNumber,
        ushort index,
        byte subindex,
        CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            var data = await _comm.ReadODAsync(index, subindex).ConfigureAwait(false);
            return new OnRequestDataResult(index, subindex, data.ToArray());
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task DeviceWriteAsync(
        byte portNumber,
        ushort index,
        byte subindex,
        byte[] data,
        CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        // A null data array fails inside the action when the list is built, so it is reported
        // translated.
        await InvokeAsync(
            () => _comm.WriteODAsync(index, subindex, new List<byte>(data)), ct).ConfigureAwait(false);
    }

    // -- port power -----------------------------------------------------------

    /// <inheritdoc/>
    public async Task SetPortPowerAsync(
        byte portNumber,
        byte portPowerMode,
        ushort powerOffTimeMs,
        CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        // Decoded before the gate, so an invalid mode fails untranslated and without running the
        // unlock.
        bool enable = LegacySmiCodec.PortPowerEnable(portPowerMode);
        await InvokeAsync(() =>
        {
            var payload = new List<byte> { (byte)(enable ? 1 : 0) };

            // The same payload for every gadget; whether it goes through the
            // named parameter or the IOL-power command depends on the gadget.
            // powerOffTimeMs has no room in this payload and is disregarded.
            return LegacySmiCodec.PowersByCommand(_gadget)
                ? _comm.SendRecvCommandAsync(
                    global::galnoria.com.IQCommLib.IQCommChannel.IOLink,
                    global::galnoria.com.IQCommLib.IQCommand.IQCOMM_IOL_POWER,
                    payload)
                : _comm.WriteIQCommParAsync(global::galnoria.com.IQCommLib.IQPar.IQParIOLPower, payload);
        }, ct).ConfigureAwait(false);
    }

    // -- unsupported operations -----------------------------------------------

    /// <summary>
    /// Not supported by the legacy master: the returned task faults with the
    /// exception <see cref="LegacySmiCodec.Unsupported"/> builds.
    /// </summary>
    public Task<byte[]> DSToParServAsync(byte portNumber, CancellationToken ct = default) =>
        Task.FromException<byte[]>(LegacySmiCodec.Unsupported("DSToParServ"));

    /// <inheritdoc cref="DSToParServAsync"/>
    public Task ParServToDSAsync(byte portNumber, byte[] dataStorageObject, CancellationToken ct = default) =>
        Task.FromException(LegacySmiCodec.Unsupported("ParServToDS"));

    /// <inheritdoc cref="DSToParServAsync"/>
    public Task<byte[]> ParamWriteBatchAsync(byte portNumber, byte[] deviceParBatchArgBlock, CancellationToken ct = default) =>
        Task.FromException<byte[]>(LegacySmiCodec.Unsupported("ParamWriteBatch"));

    /// <inheritdoc cref="DSToParServAsync"/>
    public Task<byte[]> ParamReadBatchAsync(byte portNumber, byte[] indexListArgBlock, CancellationToken ct = default) =>
        Task.FromException<byte[]>(LegacySmiCodec.Unsupported("ParamReadBatch"));

    /// <inheritdoc cref="DSToParServAsync"/>
    public Task<byte> GetPDInIQAsync(byte portNumber, CancellationToken ct = default) =>
        Task.FromException<byte>(LegacySmiCodec.Unsupported("GetPDInIQ"));

    /// <inheritdoc cref="DSToParServAsync"/>
    public Task SetPDOutIQAsync(byte portNumber, byte iqOutputBit, CancellationToken ct = default) =>
        Task.FromException(LegacySmiCodec.Unsupported("SetPDOutIQ"));

    /// <inheritdoc cref="DSToParServAsync"/>
    public Task<byte> PDReadbackOutIQAsync(byte portNumber, CancellationToken ct = default) =>
        Task.FromException<byte>(LegacySmiCodec.Unsupported("PDReadbackOutIQ"));

    // -- event readout --------------------------------------------------------

    /// <inheritdoc/>
    /// <remarks>Returns the notifications parked during the status read this
    /// call drives.</remarks>
    public async Task<EventEntry[]> ReadEventsAsync(byte portNumber, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            // Events already parked earlier in this same operation, such as during the unlock on a
            // first call, are excluded by counting them first.
            int before = _eventsRead.Count;

            // One status exchange lets pending event batches arrive; they are
            // parked in the event cache during the operation.
            await _comm.GetMstStatusAsync(new List<byte>()).ConfigureAwait(false);
            // The returned entries stay in the cache, so EventsReceived also raises them once the
            // gate is released.
            return _eventsRead.Skip(before).Select(e => e.Event).ToArray();
        }, ct).ConfigureAwait(false);
    }
}
