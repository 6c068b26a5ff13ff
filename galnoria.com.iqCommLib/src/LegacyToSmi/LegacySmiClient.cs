/*
 * Adapts a legacy protocol communicator to the SMI client interface for one accepted port. Public
 * operations check the port, then run through Invoke, which performs a one-time unlock, lets the
 * action serialize communicator access on _lock, translates foreign exceptions and finally flushes
 * buffered events. Events reported by the communicator are decoded per port; if they arrive on a
 * thread already holding _lock they are buffered and raised after the call, otherwise raised at
 * once. The last process data output is cached for readback, and data-storage, batch and IQ-bit
 * operations throw as unsupported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using galnoria.com.IQCommLib;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.LegacyToSmi;

public sealed class LegacySmiClient : ISmiClient
{
    private readonly IProtocolCommunicator _comm;
    private readonly byte _acceptedPort;
    /// <summary>
    /// Volatile so the unlocked fast path in EnsureUnlocked can be read without taking _lock
    /// (double-checked locking).
    /// </summary>
    private volatile bool _unlocked;
    /// <summary>
    /// True only when the gadget was IQLink and the tool id parameter was written.
    /// </summary>
    private bool _unlockWritten;
    /// <summary>
    /// Set by EnsureUnlocked, which Invoke runs before every action, so SetPortPower sees a read
    /// value.
    /// </summary>
    private IQGadgetID _gadget;
    /// <summary>
    /// Holds the first error seen while events are buffered; later errors are dropped until the
    /// next flush.
    /// </summary>
    private System.Exception _eventsError;

    private readonly object _lock = new object();
    /// <summary>
    /// Buffer for events decoded while this thread holds _lock; emptied by RaiseEventsRead after
    /// each Invoke.
    /// </summary>
    private readonly List<MasterEvent> _eventsRead = new();
    /// <summary>
    /// Starts empty, so GetPDInOut before any SetPDOut reports an empty output array.
    /// </summary>
    private byte[] _lastPdOut = Array.Empty<byte>();

    public LegacySmiClient(IProtocolCommunicator comm, byte acceptedPort = 1)
    {
        _comm = comm ?? throw new ArgumentNullException(nameof(comm));
        _acceptedPort = acceptedPort;
        _comm.EventsRead += OnEventsRead;
    }

    public event EventHandler<EventsReceivedEventArgs>? EventsReceived;

    private void OnEventsRead(object? sender, LegacyEventsReadEventArgs read)
    {
        var (events, error) = LegacySmiCodec.Events(_acceptedPort, read);
        // IsEntered is true only when the current thread owns _lock, i.e. the communicator raised
        // the event synchronously from a call made inside one of the lock blocks below.
        if (Monitor.IsEntered(_lock)) // Read läuft noch: später ausfeuern, sonst Selbstsperre des Aufrufers
        {
            _eventsRead.AddRange(events);
            _eventsError ??= error;
            return;
        }
        // No lock held by this thread, so the handler can be run directly on the calling thread.
        Raise(SmiCodec.EventsRead(events, error));
    }

    private void RaiseEventsRead()
    {
        EventsReceivedEventArgs e;
        // Snapshot and reset under the lock, then raise outside it so subscribers may call back
        // into this client without blocking.
        lock (_lock)
        {
            e = SmiCodec.EventsRead(_eventsRead.ToList(), _eventsError);
            _eventsRead.Clear();
            _eventsError = null;
        }
        Raise(e);
    }

    private void Raise(EventsReceivedEventArgs received)
    {
        // The codec may yield null, in which case nothing is raised.
        if (received != null) EventsReceived?.Invoke(this, received);
    }

    private void EnsurePort(byte port)
    {
        // Runs before Invoke, so a wrong port fails without unlocking, translation or an event
        // flush.
        if (port != _acceptedPort)
            throw new SmiException(SmiErrorCode.PortNumInvalid, ArgBlockId.JobError);
    }

    /// <summary>
    /// SmiException and NotSupportedException pass through unchanged; any other exception is
    /// translated by the codec. The finally block raises buffered events even when the action
    /// fails, after the action's lock has been released.
    /// </summary>
    private T Invoke<T>(Func<T> action)
    {
        try
        {
            EnsureUnlocked();
            return action();
        }
        catch (SmiException) { throw; }
        catch (NotSupportedException) { throw; }
        catch (Exception ex) { throw LegacySmiCodec.TranslateLegacyException(ex); }
        finally { RaiseEventsRead(); }
    }

    private void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

    /// <summary>Freischalt-Schritt; geschrieben wird nur auf IQLink.</summary>
    public bool Unlock()
    {
        // Unlock may be called at most usefully once; later calls only report the stored outcome.
        EnsureUnlocked();
        return _unlockWritten; // wirklich freigeschaltet, nicht nur "versucht"
    }

    private void EnsureUnlocked()
    {
        if (_unlocked) return;
        lock (_lock)
        {
            if (_unlocked) return;
            // If ReadID or the write throws, _unlocked stays false and the next call retries the
            // whole step.
            _gadget = _comm.ReadID();
            if (_gadget == IQGadgetID.IQLink)
            {
                _comm.writeIQCommPar(IQPar.IQParSWToolID, new List<byte> { 0x04 });
                _unlockWritten = true;
            }
            // Also set for non-IQLink gadgets, which are treated as unlocked without writing
            // anything.
            _unlocked = true;
        }
    }

    public OnRequestDataResult DeviceRead(byte portNumber, ushort index, byte subindex)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                var bytes = _comm.ReadOD(index, subindex);
                return new OnRequestDataResult(index, subindex, bytes.ToArray());
            }
        });
    }

    public void DeviceWrite(byte portNumber, ushort index, byte subindex, byte[] data)
    {
        EnsurePort(portNumber);
        Invoke(() =>
        {
            lock (_lock) _comm.WriteOD(index, subindex, new List<byte>(data));
        });
    }

    public EventEntry[] ReadEvents(byte portNumber)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                // Remember the buffer size so only events added by the following status read are
                // returned.
                int from = _eventsRead.Count;
                // The status read can raise EventsRead on this thread; because _lock is held,
                // OnEventsRead buffers them into _eventsRead.
                _comm.getMstStatus(new List<byte>()); // Seiteneffekt: Ereignisse fuellen
                // Example: with 2 entries already buffered and 3 added by the read, Skip(2)
                // returns just the 3 new events.
                return _eventsRead.Skip(from).Select(e => e.Event).ToArray();
            }
        });
    }

    public MasterIdentResult MasterIdentification()
    {
        return Invoke(() =>
        {
            lock (_lock) return LegacySmiCodec.MasterIdentification(_comm.ReadID());
        });
    }

    public void SetPortConfiguration(byte portNumber, PortConfigResult cfg)
    {
        EnsurePort(portNumber);
        Invoke(() =>
        {
            lock (_lock)
            {
                IQMstMode mode = LegacySmiCodec.MapPortMode(cfg.PortMode);
                _comm.setOperMode(mode, 5);
                // A cycle time of 0 leaves the master cycle time parameter unwritten.
                if (cfg.PortCycleTime != 0)
                    _comm.writeIQCommPar(IQPar.IQParMasterCycleTime, new List<byte> { cfg.PortCycleTime });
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
                var stat = new List<byte>();
                IQMstStatus mst = _comm.getMstStatus(stat);
                byte cycleTime = 0;
                // A failed read leaves 0. The master counts in 100 µs, so /10 gives ms for
                // CycleTime.FromMs.
                try { cycleTime = CycleTime.FromMs(_comm.GetMasterCycleTime() / 10.0); } catch { }
                return LegacySmiCodec.PortConfiguration(mst, cycleTime);
            }
        });
    }

    public void SetPortPower(byte portNumber, byte portPowerMode, ushort powerOffTimeMs)
    {
        EnsurePort(portNumber);
        // Evaluated outside Invoke, so an exception here propagates untranslated and without
        // unlocking.
        bool enable = LegacySmiCodec.PortPowerEnable(portPowerMode);
        Invoke(() =>
        {
            lock (_lock)
            {
                var one = new List<byte> { enable ? (byte)1 : (byte)0 };
                // The gadget type decides whether power is switched by a command or by writing a
                // parameter.
                if (LegacySmiCodec.PowersByCommand(_gadget))
                    _comm.SendRecvCommand(IQCommChannel.IOLink, IQCommand.IQCOMM_IOL_POWER, one);
                else
                    _comm.writeIQCommPar(IQPar.IQParIOLPower, one);
                // powerOffTimeMs ungenutzt
            }
        });
    }

    public PortStatusResult GetPortStatus(byte portNumber)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                var stat = new List<byte>();
                IQMstStatus mst = _comm.getMstStatus(stat);
                byte cycleTime = 0;
                // Encoded the same way as in ReadbackPortConfiguration.
                try { cycleTime = CycleTime.FromMs(_comm.GetMasterCycleTime() / 10.0); } catch { }
                byte pdInLen = 0;
                // Each length read is independent; a failure leaves 0 and a value above 255 is
                // clamped, e.g. 300 becomes 255.
                try { pdInLen = (byte)Math.Min(ProtocolCommunicator.DecodePdOutLength(_comm.readIQCommPar(IQPar.IQParPDInLength), out _), 255); } catch { }
                byte pdOutLen = 0;
                try { pdOutLen = (byte)Math.Min(_comm.GetPdOutLength(out _), 255); } catch { }
                ushort vendorId = 0; uint deviceId = 0;
                TransmissionRate rate = TransmissionRate.NotDetected; RevisionId rev = default;
                // Outside Operate, the ids stay 0, the rate NotDetected and the revision 0
                // (no device).
                if (mst.state == IQMstState.Operate)    // Identität nur im Operate lesen
                {
                    TryReadDeviceIds(out vendorId, out deviceId);
                    // Rate and revision are read separately so one failure does not discard the
                    // other.
                    try { rate = LegacySmiCodec.Rate(_comm.readIQCommPar(IQPar.IQParRealConnectionBaudrate)); } catch { }
                    try { rev = LegacySmiCodec.Revision(_comm.readIQCommPar(IQPar.IQParRealRevisionID)); } catch { }
                }
                return LegacySmiCodec.PortStatus(mst, cycleTime, pdInLen, pdOutLen, vendorId, deviceId, rate, rev);
            }
        });
    }

    /// <summary>Optional; nur im Operate. Scheitert IQParRealDeviceID, bleibt VendorID bestehen und DeviceID 0.</summary>
    private void TryReadDeviceIds(out ushort vendorId, out uint deviceId)
    {
        // Both start at 0, so a failed vendor read leaves both ids 0.
        vendorId = 0; deviceId = 0;
        try
        {
            var v = _comm.readIQCommPar(IQPar.IQParRealDeviceVendorID);
            vendorId = LegacySmiCodec.VendorId(v);
            // Read after the vendor id, so a failure here keeps the vendor id already decoded.
            var d = _comm.readIQCommPar(IQPar.IQParRealDeviceID);
            deviceId = LegacySmiCodec.DeviceId(d);
        }
        catch
        {
        }
    }

    public PdInResult GetPDIn(byte portNumber)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                var stat = new List<byte>();
                IQMstStatus mst = _comm.getMstStatus(stat);
                // The PQI is derived from the master status, and the status bytes filled by the
                // same call form the input data.
                return new PdInResult(LegacySmiCodec.BuildPqi(mst), stat.ToArray());
            }
        });
    }

    public void SetPDOut(byte portNumber, byte outputEnable, byte[] outputData)
    {
        EnsurePort(portNumber);
        Invoke(() =>
        {
            lock (_lock)
            {
                byte[] payload = LegacySmiCodec.PDOutPayload(outputEnable, outputData);
                _comm.setPDOut(new List<byte>(payload));
                // Cached only after setPDOut returned, and as a copy so the stored value is
                // independent of the payload array.
                _lastPdOut = (byte[])payload.Clone();
            }
        });
    }

    public PdInOutResult GetPDInOut(byte portNumber)
    {
        EnsurePort(portNumber);
        return Invoke(() =>
        {
            lock (_lock)
            {
                var stat = new List<byte>();
                IQMstStatus mst = _comm.getMstStatus(stat);
                // Returns a copy so callers cannot alter the cached output.
                return new PdInOutResult(LegacySmiCodec.BuildPqi(mst), 1, stat.ToArray(), (byte[])_lastPdOut.Clone());
            }
        });
    }
    
    /// <summary>
    /// These throw immediately, without checking the port, unlocking or flushing events.
    /// </summary>
    public byte[] DSToParServ(byte portNumber) => throw LegacySmiCodec.Unsupported(nameof(DSToParServ));
    public void ParServToDS(byte portNumber, byte[] dataStorageObject) => throw LegacySmiCodec.Unsupported(nameof(ParServToDS));
    public byte[] ParamWriteBatch(byte portNumber, byte[] deviceParBatchArgBlock) => throw LegacySmiCodec.Unsupported(nameof(ParamWriteBatch));
    public byte[] ParamReadBatch(byte portNumber, byte[] indexListArgBlock) => throw LegacySmiCodec.Unsupported(nameof(ParamReadBatch));
    public byte GetPDInIQ(byte portNumber) => throw LegacySmiCodec.Unsupported(nameof(GetPDInIQ));
    public void SetPDOutIQ(byte portNumber, byte iqOutputBit) => throw LegacySmiCodec.Unsupported(nameof(SetPDOutIQ));
    public byte PDReadbackOutIQ(byte portNumber) => throw LegacySmiCodec.Unsupported(nameof(PDReadbackOutIQ));
}
