/*
 * Declares the blocking SMI services, one method per request kind, each taking a port number
 * except MasterIdentification. Results come back as raw bytes for the data storage and batch
 * services, a single byte for the IQ services, or typed records; SyncSmiClientAdapter wraps any
 * implementation to satisfy IAsyncSmiClient.
 */
using System;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>
    /// Interface for classes which implement the SMI client functions.
    /// </summary>
    public interface ISmiClient
    {
        public byte[] DSToParServ(byte portNumber);
        public void ParServToDS(byte portNumber, byte[] dataStorageObject);

        public void DeviceWrite(
            byte portNumber,
            ushort index,
            byte subindex,
            byte[] data);

        public OnRequestDataResult DeviceRead(
            byte portNumber,
            ushort index,
            byte subindex);

        public PortConfigResult ReadbackPortConfiguration(byte portNumber);

        public EventEntry[] ReadEvents(byte portNumber);

        event EventHandler<EventsReceivedEventArgs>? EventsReceived;

        public MasterIdentResult MasterIdentification();

        /// <summary>
        /// The batch methods take a complete ArgBlock including its two-byte ArgBlockID, since
        /// SmiCodec checks only that those two bytes are present, and return raw bytes for the
        /// caller to interpret.
        /// </summary>
        public byte[] ParamWriteBatch(byte portNumber, byte[] deviceParBatchArgBlock);
        public byte[] ParamReadBatch(byte portNumber, byte[] indexListArgBlock);
        public void SetPortConfiguration(byte portNumber, PortConfigResult cfg);
        public void SetPortPower(byte portNumber, byte portPowerMode, ushort powerOffTimeMs);
        public PortStatusResult GetPortStatus(byte portNumber);
        public PdInResult GetPDIn(byte portNumber);
        public void SetPDOut(byte portNumber, byte outputEnable, byte[] outputData);
        public PdInOutResult GetPDInOut(byte portNumber);
        public byte GetPDInIQ(byte portNumber);
        public void SetPDOutIQ(byte portNumber, byte iqOutputBit);
        public byte PDReadbackOutIQ(byte portNumber);
    }
}
