using System;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>
    /// Synchronous SMI master API as seen by application code.
    /// Method names mirror the SMI service names.
    /// </summary>
    public interface ISmiClient
    {
        // Data Storage
        byte[] DSToParServ(byte portNumber);
        /// <summary>
        /// Each member pairs one-to-one with an IAsyncSmiClient method of the same name plus Async;
        /// changing one signature means changing both.
        /// </summary>
        void ParServToDS(byte portNumber, byte[] dataStorageObject);

        // Device Parameter Access
        void DeviceWrite(byte portNumber, ushort index, byte subindex, byte[] data);
        OnRequestDataResult DeviceRead(byte portNumber, ushort index, byte subindex);

        // Master Identification
        MasterIdentResult MasterIdentification();

        // Device parameter batch (spec V1.1 sections 5.3.8.4 / 5.3.8.5)
        byte[] ParamWriteBatch(byte portNumber, byte[] deviceParBatchArgBlock);
        byte[] ParamReadBatch(byte portNumber, byte[] indexListArgBlock);

        // Port Configuration / Diagnosis
        void SetPortConfiguration(byte portNumber, PortConfigResult cfg);
        PortConfigResult ReadbackPortConfiguration(byte portNumber);
        /// <summary>
        /// powerOffTimeMs is a ushort, so the longest off time is 65535 ms.
        /// </summary>
        void SetPortPower(byte portNumber, byte portPowerMode, ushort powerOffTimeMs);
        PortStatusResult GetPortStatus(byte portNumber);

        // PD cyclic
        PdInResult GetPDIn(byte portNumber);
        void SetPDOut(byte portNumber, byte outputEnable, byte[] outputData);

        // Combo (single round-trip helpers)
        PdInOutResult GetPDInOut(byte portNumber);

        // IO-Link Mode cyclic C/Q signals (spec V1.1 sections 5.2.4 ... 5.2.6).
        byte GetPDInIQ(byte portNumber);
        void SetPDOutIQ(byte portNumber, byte iqOutputBit);
        byte PDReadbackOutIQ(byte portNumber);

        EventEntry[] ReadEvents(byte portNumber);
        /// <summary>
        /// Declared on both interfaces; a class that implements both can serve them with one public
        /// event.
        /// </summary>
        event EventHandler<EventsReceivedEventArgs>? EventsReceived;
    }
}
