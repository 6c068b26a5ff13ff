/*
 * Implements the SMI operations synchronously over an IProtocolCommunicator for one accepted port.
 * Each supported call validates the port and then runs through Invoke. Invoke performs the
 * one-time unlock check and the action, and maps failures other than SmiException or
 * NotSupportedException through LegacySmiCodec.TranslateLegacyException. Every action body takes
 * _lock itself, so the lock is held around each group of device calls but not across the unlock
 * check and the action together. Results are decoded by LegacySmiCodec, and the last output
 * payload is kept for GetPDInOut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnoria.com.IQCommLib;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.LegacyToSmi;

/// <summary>
/// Implements <see cref="ISmiClient"/> over the SYNC master-side <see cref="IProtocolCommunicator"/>.
///
/// Threading / re-entrancy: every <c>SmiXxx</c> translates to synchronous <c>_comm</c> calls.
/// <c>_comm</c> is NOT re-entrant, so every public method takes <c>_lock</c>; the one-time
/// SW-Tool unlock check uses a <c>volatile</c> fast path with a double check under the lock.
///
/// Port: only the configured <c>acceptedPort</c> (default 1) is accepted; other port numbers
/// are rejected with an <see cref="SmiException"/>.
/// </summary>
public sealed class LegacySmiClient : ISmiClient
{
    private readonly IProtocolCommunicator _comm;
    private readonly byte _acceptedPort;
    /// <summary>
    /// Serialises the unlock check and every action's device calls, so calls from different threads
    /// never overlap on _comm.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Volatile so the fast-path read outside the lock sees the value written under it. It is set
    /// last, so a throwing ReadID or unlock write leaves it false and the check repeats on the next
    /// call.
    /// </summary>
    private volatile bool _unlocked;
    /// <summary>
    /// True only after an IQLink master accepted the unlock write. Unlock reads it without taking
    /// the lock.
    /// </summary>
    private bool _unlockWritten;
    /// <summary>
    /// Copy of the last payload written by SetPDOut. It is empty until the first successful write,
    /// so GetPDInOut reports an empty PdOut before then.
    /// </summary>
    private byte[] _lastPdOut = Array.Empty<byte>();

    public LegacySmiClient(IProtocolCommunicator comm, byte acceptedPort = 1)
    {
        _comm = comm ?? throw new ArgumentNullException(nameof(comm));
        _acceptedPort = acceptedPort;
    }

    // ------------------------------------------------------------------
    // Internal helpers
    // ------------------------------------------------------------------

    private void EnsurePort(byte port)
    {
        // Checked before Invoke, so a wrong port fails before any unlock check or device access.
        if (port != _acceptedPort)
            throw new SmiException(SmiErrorCode.ErrorCode, ArgBlockId.PortNumber);
    }

    /// <summary>
    /// Takes no lock itself; each action locks on its own, which keeps the device calls of one
    /// action together relative to other callers.
    /// </summary>
    private T Invoke<T>(Func<T> action)
    {
        try
        {
            EnsureUnlocked();
            return action();
        }
        catch (SmiException) { throw; }   // never re-wrap an SMI failure
        catch (NotSupportedException) { throw; }
        catch (Exception ex) { throw LegacySmiCodec.TranslateLegacyException(ex); }
    }

    private void Invoke(Action action)
    {
        // Adapts a void action to the generic overload by returning null, so both share the same
        // exception translation.
        Invoke<object?>(() => { action(); return null; });
    }

    /// <summary>
    /// Runs the one-time SW-Tool unlock check and reports whether the unlock was written.
    /// </summary>
    public bool Unlock()
    {
        // Runs outside Invoke, so exceptions from the unlock check propagate untranslated.
        EnsureUnlocked();
        return _unlockWritten;
    }

    private void EnsureUnlocked()
    {
        // Only an IQLink master gets the SW-Tool unlock; the check runs once per client
        // either way.
        if (_unlocked) return;
        lock (_lock)
        {
            // Second check under the lock: a thread that waited while another finished the unlock
            // returns here instead of repeating it.
            if (_unlocked) return;
            if (_comm.ReadID() == IQGadgetID.IQLink)
            {
                // Written before either flag is set, so a failed write leaves both unchanged.
                _comm.writeIQCommPar(IQPar.IQParSWToolID, new List<byte> { 0x04 });
                _unlockWritten = true;
            }
            _unlocked = true;
        }
    }

    // ==================================================================
    // SmiReadParameter / SmiWriteParameter
    // ==================================================================

    public OnRequestDataResult DeviceRead(byte portNumber, ushort index, byte subindex)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                List<byte> od = _comm.ReadOD(index, subindex);
                return new OnRequestDataResult(index, subindex, od.ToArray());
            }
        });
    }

    public void DeviceWrite(byte portNumber, ushort index, byte subindex, byte[] data)
    {
        EnsurePort(portNumber);
        Invoke(() =>
        {
            lock (_lock)
            {
                // The data array is copied into a new list. A null array makes that constructor
                // throw, and Invoke then translates the exception.
                _comm.WriteOD(index, subindex, new List<byte>(data));
            }
        });
    }

    // ==================================================================
    // SmiMasterIdentification
    // ==================================================================

    public MasterIdentResult MasterIdentification()
    {
        return Invoke(() =>
        {
            lock (_lock)
            {
                // Product info and the gadget ID are read under one lock hold, so no other call
                // can interleave between them.
                List<byte> productInfo = _comm.readIQCommPar(IQPar.IQParProductInfo);
                var info = new GadgetInfo(productInfo);
                IQGadgetID id = _comm.ReadID();
                return LegacySmiCodec.MasterIdentification(info, id);
            }
        });
    }

    // ==================================================================
    // SmiPortConfiguration
    // ==================================================================

    public void SetPortConfiguration(byte portNumber, PortConfigResult cfg)
    {
        EnsurePort(portNumber);
        Invoke(() =>
        {
            lock (_lock)
            {
                IQMstMode mode = LegacySmiCodec.MapPortMode(cfg.PortMode);
                _comm.setOperMode(mode, 5);

                // Zero means the cycle time is not written, so only the operating mode changes.
                if (cfg.PortCycleTime != 0)
                {
                    _comm.writeIQCommPar(IQPar.IQParMasterCycleTime, new List<byte> { cfg.PortCycleTime });
                }
            }
        });
    }

    public PortConfigResult ReadbackPortConfiguration(byte portNumber)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                List<byte> pdIn = new();
                // Only the status is used; the list passed to the call is discarded.
                IQMstStatus st = _comm.getMstStatus(pdIn);
                byte cycleTime = 0;
                // A failing cycle time read leaves 0 rather than failing the whole readback.
                try { cycleTime = CycleTime.FromMs(_comm.GetMasterCycleTime()); } catch { }
                return LegacySmiCodec.PortConfiguration(st, cycleTime);
            }
        });
    }

    // ==================================================================
    // SmiPortPower
    // ==================================================================

    public void SetPortPower(byte portNumber, byte portPowerMode, ushort powerOffTimeMs)
    {
        EnsurePort(portNumber);
        // Mapped before Invoke, so an exception from PortPowerEnable is not translated.
        bool enable = LegacySmiCodec.PortPowerEnable(portPowerMode);
        Invoke(() =>
        {
            lock (_lock)
            {
                _comm.writeIQCommPar(IQPar.IQParIOLPower, new List<byte> { enable ? (byte)1 : (byte)0 });
            }
        });
    }

    // ==================================================================
    // SmiPortStatus
    // ==================================================================

    public PortStatusResult GetPortStatus(byte portNumber)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                List<byte> info = new();
                IQMstStatus st = _comm.getMstStatus(info);

                byte masterCycleTime = 0;
                // Encoded the same way as in ReadbackPortConfiguration.
                try { masterCycleTime = CycleTime.FromMs(_comm.GetMasterCycleTime()); } catch { }

                byte inputLen = 0;
                // Clamped before the byte cast. For example, 1000 becomes 255 instead of wrapping
                // to 232. A failure leaves 0.
                try { inputLen = (byte)Math.Min(_comm.GetODLengthOperate(), 0xFF); } catch { }

                byte outputLen = 0;
                // Only the returned length is used; the out value is discarded.
                try { outputLen = (byte)Math.Min(_comm.GetPdOutLength(out _), 0xFF); } catch { }

                // Device identity only when operational; other states report zeros.
                ushort vendorId = 0;
                uint deviceId = 0;
                if (st.state == IQMstState.Operate)
                {
                    TryReadDeviceIds(out vendorId, out deviceId);
                }

                return LegacySmiCodec.PortStatus(st, masterCycleTime, inputLen, outputLen, vendorId, deviceId);
            }
        });
    }

    private void TryReadDeviceIds(out ushort vendorId, out uint deviceId)
    {
        // Takes no lock itself and relies on the caller holding _lock, as GetPortStatus does. Both
        // outputs start at 0. If the vendor read succeeds and the device read throws, the vendor
        // ID is kept and the device ID stays 0.
        vendorId = 0; deviceId = 0;
        try
        {
            List<byte> vp = _comm.readIQCommPar(IQPar.IQParRealDeviceVendorID);
            vendorId = LegacySmiCodec.VendorId(vp);
            List<byte> dp = _comm.readIQCommPar(IQPar.IQParRealDeviceID);
            deviceId = LegacySmiCodec.DeviceId(dp);
        }
        catch { }
    }

    // ==================================================================
    // SmiPDIn / SmiPDOut
    // ==================================================================

    public PdInResult GetPDIn(byte portNumber)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                List<byte> info = new();
                IQMstStatus st = _comm.getMstStatus(info);
                // Whatever getMstStatus leaves in the list becomes the process input data of the
                // result.
                return new PdInResult(LegacySmiCodec.BuildPqi(st), info.ToArray());
            }
        });
    }

    public void SetPDOut(byte portNumber, byte outputEnable, byte[] outputData)
    {
        // The payload built by the codec is written as one block and remembered for GetPDInOut.
        EnsurePort(portNumber);
        // _lastPdOut is replaced only after setPDOut returns, so a failed write keeps the previous
        // payload.
        Invoke(() => { lock (_lock) { byte[] payload = LegacySmiCodec.PDOutPayload(outputEnable, outputData);  _comm.setPDOut(new List<byte>(payload));  _lastPdOut = (byte[])payload.Clone(); } });
    }

    public PdInOutResult GetPDInOut(byte portNumber)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                List<byte> pdIn = new();
                IQMstStatus st = _comm.getMstStatus(pdIn);
                // ProcessState is fixed at 0x01, and the stored output is cloned so callers cannot
                // change _lastPdOut.
                return new PdInOutResult(
                    LegacySmiCodec.BuildPqi(st),
                    ProcessState: 0x01,
                    PdIn: pdIn.ToArray(),
                    PdOut: (byte[])_lastPdOut.Clone());
            }
        });
    }

    // ==================================================================
    // SmiDSToParServ / SmiParServToDS  -- unsupported
    // ==================================================================

    public byte[] DSToParServ(byte portNumber)
        => throw LegacySmiCodec.Unsupported(nameof(DSToParServ));

    /// <summary>
    /// These unsupported operations throw directly, before any port check, unlock check or device
    /// access.
    /// </summary>
    public void ParServToDS(byte portNumber, byte[] dataStorageObject)
        => throw LegacySmiCodec.Unsupported(nameof(ParServToDS));

    // ==================================================================
    // SmiParamWriteBatch / SmiParamReadBatch / legacy IQ  -- unsupported
    // ==================================================================

    public byte[] ParamWriteBatch(byte portNumber, byte[] deviceParBatchArgBlock)
        => throw LegacySmiCodec.Unsupported(nameof(ParamWriteBatch));

    public byte[] ParamReadBatch(byte portNumber, byte[] indexListArgBlock)
        => throw LegacySmiCodec.Unsupported(nameof(ParamReadBatch));

    public byte GetPDInIQ(byte portNumber)
        => throw LegacySmiCodec.Unsupported(nameof(GetPDInIQ));

    public void SetPDOutIQ(byte portNumber, byte iqOutputBit)
        => throw LegacySmiCodec.Unsupported(nameof(SetPDOutIQ));

    public byte PDReadbackOutIQ(byte portNumber)
        => throw LegacySmiCodec.Unsupported(nameof(PDReadbackOutIQ));
}
