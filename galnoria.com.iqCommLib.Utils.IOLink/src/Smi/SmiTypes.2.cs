namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

/// <summary>Decoded result of ReadPortConfiguration.</summary>
public sealed record PortConfigResult(
    PortMode          PortMode,
    ValidationBackup  ValidationBackup,
    IqBehavior        IqBehavior,
    byte              PortCycleTime,
    ushort            VendorId,
    uint              DeviceId);

/// <summary>Diagnostic event entry: qualifier byte + event code word.</summary>
public sealed record DiagEntry(
    byte   EventQualifier,
    ushort EventCode);

/// <summary>
/// Decoded result of ReadPortStatus.
/// </summary>
public sealed record PortStatusResult(
    PortStatusInfo  PortStatusInfo,
    PortQualityInfo PortQualityInfo,
    RevisionId      RevisionId,
    TransmissionRate TransmissionRate,
    byte            MasterCycleTime,
    byte            InputDataLength,
    byte            OutputDataLength,
    ushort          VendorId,
    uint            DeviceId,
    DiagEntry[]     DiagEntries);

/// <summary>Decoded result of PDInput (PQI + variable-length PD array).</summary>
public sealed record PdInResult(
    byte   Pqi,
    byte[] InputData);

/// <summary>Decoded result of PDInputOutput (PQI + output-enable flag + variable-length PD arrays).</summary>
public sealed record PdInOutResult(
    byte   Pqi,
    byte   OutputEnable,
    byte[] InputData,
    byte[] OutputData);

/// <summary>
/// A queued IO-Link SMI request: port address, expected argument block type, and encoded argument block.
/// </summary>
public readonly record struct SmiRequest(
    byte         PortNumber,
    ArgBlockId   Expected,
    byte[]       ArgBlock);
