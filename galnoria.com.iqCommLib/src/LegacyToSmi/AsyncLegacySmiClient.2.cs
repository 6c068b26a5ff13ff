/*
 * Exposes the SMI operations asynchronously over an AsyncProtocolCommunicator for a single
 * accepted port. Each supported call checks the port number first, then runs through InvokeAsync.
 * InvokeAsync takes the one-slot gate, runs the one-time unlock check and then the device calls.
 * It converts any failure other than SmiException or NotSupportedException through
 * LegacySmiCodec.TranslateLegacyException. Results are decoded by LegacySmiCodec, and the last
 * process output payload is kept in _lastPdOut so GetPDInOutAsync can report it. The batch, data
 * storage and IQ operations return faulted tasks without touching the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using galnoria.com.IQCommLib;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.LegacyToSmi;

/// <summary>
/// Async mirror of <see cref="LegacySmiClient"/>: every <c>SmiXxxAsync</c> translates to the
/// matching async <c>_comm</c> call + the same <see cref="LegacySmiCodec"/> decoder. Calls are
/// serialized through a <see cref="SemaphoreSlim"/>; the SW-Tool unlock check runs once per client.
/// </summary>
public sealed class AsyncLegacySmiClient : IAsyncSmiClient
{
    private readonly AsyncProtocolCommunicator _comm;
    private readonly byte _acceptedPort;
    /// <summary>
    /// Single-slot gate that serialises all device access. SemaphoreSlim is not reentrant, so code
    /// running while it is held, such as EnsureUnlockedAsync and the action bodies, must not wait
    /// on it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after the unlock check completes. If ReadIDAsync or the unlock write throws, it
    /// stays false and the check is repeated on the next call.
    /// </summary>
    private bool _unlocked;
    /// <summary>
    /// True only when the master reported IQLink and the unlock write succeeded.
    /// </summary>
    private bool _unlockWritten;
    /// <summary>
    /// Copy of the last payload written by SetPDOutAsync. It is empty until the first successful
    /// write, so GetPDInOutAsync reports an empty PdOut before then.
    /// </summary>
    private byte[] _lastPdOut = Array.Empty<byte>();

    public AsyncLegacySmiClient(AsyncProtocolCommunicator comm, byte acceptedPort = 1)
    {
        _comm = comm ?? throw new ArgumentNullException(nameof(comm));
        _acceptedPort = acceptedPort;
    }

    private void EnsurePort(byte port)
    {
        // A mismatch is rejected before the gate is taken, so a wrong port number causes no device
        // traffic and no unlock check.
        if (port != _acceptedPort)
            throw new SmiException(SmiErrorCode.ErrorCode, ArgBlockId.PortNumber);
    }

    private async Task<T> InvokeAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        // The token only cancels waiting for the gate, and the device calls themselves never
        // receive it. Because this wait sits outside the try, a cancellation here is not
        // translated and skips the Release, which matches the gate never having been acquired.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Runs under the gate on every call, but returns at once once the unlock check has
            // succeeded.
            await EnsureUnlockedAsync().ConfigureAwait(false);
            return await action().ConfigureAwait(false);
        }
        catch (SmiException) { throw; }
        catch (NotSupportedException) { throw; }
        catch (Exception ex) { throw LegacySmiCodec.TranslateLegacyException(ex); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Adapts a void action to the generic overload by returning null, so both share the same gate
    /// and exception translation.
    /// </summary>
    private Task InvokeAsync(Func<Task> action, CancellationToken ct) =>
        InvokeAsync(async () => { await action().ConfigureAwait(false); return (object?)null; }, ct);

    public async Task<bool> UnlockAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // Unlike InvokeAsync, this has no catch clauses, so exceptions from the unlock check
        // propagate untranslated.
        try
        {
            await EnsureUnlockedAsync().ConfigureAwait(false);
            // False both for a master that is not IQLink and before any successful unlock write.
            return _unlockWritten;
        }
        finally { _gate.Release(); }
    }

    private async Task EnsureUnlockedAsync()
    {
        if (_unlocked)
            return;
        // Same as the sync twin: only an IQLink master gets the SW-Tool unlock; the check
        // runs once per client either way.
        if (await _comm.ReadIDAsync().ConfigureAwait(false) == IQGadgetID.IQLink)
        {
            // The write happens before either flag is set, so a failed write leaves both false.
            await _comm.WriteIQCommParAsync(IQPar.IQParSWToolID, new List<byte> { 4 }).ConfigureAwait(false);
            _unlockWritten = true;
        }
        _unlocked = true;
    }

    /// <summary>
    /// Takes no port number. Product info and the gadget ID are read in two device calls under a
    /// single hold of the gate, so no other call can interleave between them.
    /// </summary>
    public Task<MasterIdentResult> MasterIdentificationAsync(CancellationToken ct = default) => InvokeAsync(async () =>
    {
        List<byte> productInfo = await _comm.ReadIQCommParAsync(IQPar.IQParProductInfo).ConfigureAwait(false);
        var info = new GadgetInfo(productInfo);
        IQGadgetID id = await _comm.ReadIDAsync().ConfigureAwait(false);
        return LegacySmiCodec.MasterIdentification(info, id);
    }, ct);

    public async Task SetPortConfigurationAsync(byte portNumber, PortConfigResult cfg, CancellationToken ct = default)
    {
        // The check runs inside the async method, so a wrong port yields a faulted task rather
        // than a synchronous throw.
        EnsurePort(portNumber);
        await InvokeAsync(async () =>
        {
            IQMstMode mode = LegacySmiCodec.MapPortMode(cfg.PortMode);
            await _comm.SetOperModeAsync(mode, 5).ConfigureAwait(false);
            // A zero cycle time skips the write, so only the operating mode changes.
            if (cfg.PortCycleTime != 0)
                await _comm.WriteIQCommParAsync(IQPar.IQParMasterCycleTime, new List<byte> { cfg.PortCycleTime }).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    public async Task<PortConfigResult> ReadbackPortConfigurationAsync(byte portNumber, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            var info = new List<byte>();
            // Only the returned status is used here; the list passed to the call is discarded.
            IQMstStatus st = await _comm.GetMstStatusAsync(info).ConfigureAwait(false);
            byte cycleTime = 0;
            // A failed cycle time read is swallowed and reported as 0, rather than failing the
            // whole readback.
            try { uint ms = await _comm.GetMasterCycleTimeAsync().ConfigureAwait(false); cycleTime = CycleTime.FromMs(ms); }
            catch { }
            return LegacySmiCodec.PortConfiguration(st, cycleTime);
        }, ct).ConfigureAwait(false);
    }

    public async Task<PortStatusResult> GetPortStatusAsync(byte portNumber, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            var info = new List<byte>();
            IQMstStatus st = await _comm.GetMstStatusAsync(info).ConfigureAwait(false);
            // Each optional value falls back to 0 on its own failure; lengths above 255 are clamped
            // to 0xFF so the byte cast cannot wrap, e.g. 300 becomes 255; the cycle time is encoded
            // as in the readback.
            byte masterCycleTime = 0; try { uint cyc = await _comm.GetMasterCycleTimeAsync().ConfigureAwait(false); masterCycleTime = CycleTime.FromMs(cyc); } catch { }
            byte inputLen = 0; try { uint l = await _comm.GetODLengthOperateAsync().ConfigureAwait(false); inputLen = (byte)Math.Min(l, 0xFF); } catch { }
            byte outputLen = 0; try { (uint outLen, _) = await _comm.GetPdOutLengthAsync().ConfigureAwait(false); outputLen = (byte)Math.Min(outLen, 0xFF); } catch { }
            ushort vendorId = 0; uint deviceId = 0;
            // If the vendor read succeeds and the device read then throws, the decoded vendor ID
            // is kept and the device ID stays 0.
            if (st.state == IQMstState.Operate)
            {
                try { List<byte> vp = await _comm.ReadIQCommParAsync(IQPar.IQParRealDeviceVendorID).ConfigureAwait(false); vendorId = LegacySmiCodec.VendorId(vp); List<byte> dp = await _comm.ReadIQCommParAsync(IQPar.IQParRealDeviceID).ConfigureAwait(false); deviceId = LegacySmiCodec.DeviceId(dp); }
                catch { }
            }
            return LegacySmiCodec.PortStatus(st, masterCycleTime, inputLen, outputLen, vendorId, deviceId);
        }, ct).ConfigureAwait(false);
    }

    public async Task<PdInResult> GetPDInAsync(byte portNumber, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            var pdIn = new List<byte>();
            // Whatever GetMstStatusAsync leaves in the list becomes the process input data of the
            // result.
            IQMstStatus st = await _comm.GetMstStatusAsync(pdIn).ConfigureAwait(false);
            return new PdInResult(LegacySmiCodec.BuildPqi(st), pdIn.ToArray());
        }, ct).ConfigureAwait(false);
    }

    public async Task SetPDOutAsync(byte portNumber, byte outputEnable, byte[] outputData, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        await InvokeAsync(async () =>
        {
            byte[] payload = LegacySmiCodec.PDOutPayload(outputEnable, outputData);
            await _comm.SetPDOutAsync(new List<byte>(payload)).ConfigureAwait(false);
            // Stored only after the device write returns, so a failed write keeps the previous
            // payload. The clone keeps the stored copy separate from the array the codec returned.
            _lastPdOut = (byte[])payload.Clone();
        }, ct).ConfigureAwait(false);
    }

    public async Task<PdInOutResult> GetPDInOutAsync(byte portNumber, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            var pdIn = new List<byte>();
            IQMstStatus st = await _comm.GetMstStatusAsync(pdIn).ConfigureAwait(false);
            // ProcessState is always reported as 1. The stored output is cloned so callers cannot
            // change _lastPdOut.
            return new PdInOutResult(LegacySmiCodec.BuildPqi(st), ProcessState: 1, PdIn: pdIn.ToArray(), PdOut: (byte[])_lastPdOut.Clone());
        }, ct).ConfigureAwait(false);
    }

    public async Task<OnRequestDataResult> DeviceReadAsync(byte portNumber, ushort index, byte subindex, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        return await InvokeAsync(async () =>
        {
            List<byte> od = await _comm.ReadODAsync(index, subindex).ConfigureAwait(false);
            return new OnRequestDataResult(index, subindex, od.ToArray());
        }, ct).ConfigureAwait(false);
    }

    public async Task DeviceWriteAsync(byte portNumber, ushort index, byte subindex, byte[] data, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        await InvokeAsync(() => _comm.WriteODAsync(index, subindex, new List<byte>(data)), ct).ConfigureAwait(false);
    }

    public async Task SetPortPowerAsync(byte portNumber, byte portPowerMode, ushort powerOffTimeMs, CancellationToken ct = default)
    {
        EnsurePort(portNumber);
        // The power mode is mapped before the gate is taken, so an exception from PortPowerEnable
        // is not translated.
        bool enable = LegacySmiCodec.PortPowerEnable(portPowerMode);
        await InvokeAsync(() => _comm.WriteIQCommParAsync(IQPar.IQParIOLPower, new List<byte> { enable ? (byte)1 : (byte)0 }), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unsupported operations return a faulted task instead of throwing synchronously. They skip
    /// the port check and the gate, and never contact the device.
    /// </summary>
    public Task<byte[]> DSToParServAsync(byte portNumber, CancellationToken ct = default) =>
        Task.FromException<byte[]>(LegacySmiCodec.Unsupported("DSToParServ"));

    public Task ParServToDSAsync(byte portNumber, byte[] dataStorageObject, CancellationToken ct = default) =>
        Task.FromException(LegacySmiCodec.Unsupported("ParServToDS"));

    public Task<byte[]> ParamWriteBatchAsync(byte portNumber, byte[] deviceParBatchArgBlock, CancellationToken ct = default) =>
        Task.FromException<byte[]>(LegacySmiCodec.Unsupported("ParamWriteBatch"));

    public Task<byte[]> ParamReadBatchAsync(byte portNumber, byte[] indexListArgBlock, CancellationToken ct = default) =>
        Task.FromException<byte[]>(LegacySmiCodec.Unsupported("ParamReadBatch"));

    public Task<byte> GetPDInIQAsync(byte portNumber, CancellationToken ct = default) =>
        Task.FromException<byte>(LegacySmiCodec.Unsupported("GetPDInIQ"));

    public Task SetPDOutIQAsync(byte portNumber, byte iqOutputBit, CancellationToken ct = default) =>
        Task.FromException(LegacySmiCodec.Unsupported("SetPDOutIQ"));

    public Task<byte> PDReadbackOutIQAsync(byte portNumber, CancellationToken ct = default) =>
        Task.FromException<byte>(LegacySmiCodec.Unsupported("PDReadbackOutIQ"));
}
