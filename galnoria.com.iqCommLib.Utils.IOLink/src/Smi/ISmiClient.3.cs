using galnoria.com.iqCommLib.Utils.IOLink.Smi;
namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

/// <summary>
/// Framing-free API surface for the ISDU/SMI layer (SMI Protocol Specification §12.2).
/// Method names match the spec's function identifiers; each takes (and returns) the
/// content of the SMIRequest / SMIResponse <b>argument blocks</b> only. The outer
/// 6-byte SMIContextHeader is assembled/stripped by the implementation.
/// </summary>
public interface ISmiClient
{
    // §12.2.11 Type 2 — DataStorageData
    byte[] DSToParServ(byte portNumber);
    /// <summary>
    /// A rejected command surfaces as SmiException with the code the master returned.
    /// </summary>
    void ParServToDS(byte portNumber, byte[] dataStorageObject);

    // §12.2.14/16 Types 11/15 — OnRequestData
    void DeviceWrite(byte portNumber, ushort index, byte subindex, byte[] data);
    OnRequestDataResult DeviceRead(byte portNumber, ushort index, byte subindex);

    // §12.2.18 Type 1 — MasterIdentification
    MasterIdentResult MasterIdentification();

    // §12.2.21/22 Types 14/15 — ParamWriteBatch / ParamReadBatch
    // argBlock: already-packed DeviceParBatch (request for write, IndexList for read).
    // Returns response ArgBlock (DeviceParBatch for read, empty for write).
    byte[] ParamWriteBatch(byte portNumber, byte[] deviceParBatchArgBlock);
    /// <summary>
    /// The returned bytes are the raw response ArgBlock, still including its two-byte id.
    /// </summary>
    byte[] ParamReadBatch(byte portNumber, byte[] indexListArgBlock);

    // §12.2.24/28 Types 8/9 — SetPortConfiguration / ReadbackPortConfiguration
    void SetPortConfiguration(byte portNumber, PortConfigResult cfg);
    PortConfigResult ReadbackPortConfiguration(byte portNumber);

    // §12.2.23 Type 32 — SetPortPower
    void SetPortPower(byte portNumber, byte portPowerMode, ushort powerOffTimeMs);

    // §12.2.19 Type 20 — GetPortStatus
    PortStatusResult GetPortStatus(byte portNumber);

    // §12.2.29/30 Types 51/53 — PD-In / PD-Out
    PdInResult GetPDIn(byte portNumber);
    void SetPDOut(byte portNumber, byte outputEnable, byte[] outputData);

    // §12.2.30/31/40 Types 99/100 — PDIn/Out
    PdInOutResult GetPDInOut(byte portNumber);
    // §12.2.36/33/41 Types 116/117 — PDIn/Out IQ-bit (byte)
    byte GetPDInIQ(byte portNumber);
    void SetPDOutIQ(byte portNumber, byte iqOutputBit);
    byte PDReadbackOutIQ(byte portNumber);
}
