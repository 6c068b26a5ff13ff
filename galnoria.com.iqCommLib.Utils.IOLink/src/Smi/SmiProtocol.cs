namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

/// <summary>
/// Enums from SMI Protocol Specification (Version 1.0, 2020‑03‑20) Appendix D +
/// argument‑block type codes from Appendix B.
/// Names follow the spec verbatim.
/// </summary>
public enum ArgBlockId : ushort
{
    /// <summary>
    /// The values are written big-endian as the first two bytes of every ArgBlock, so they must
    /// match the wire codes exactly.
    /// </summary>
    MasterIdent = 0x0001,
    PDIn = 0x1001,
    PDOut = 0x1002,
    PDInOut = 0x1003,
    PDInIQ = 0x1FFE,
    PDOutIQ = 0x1FFF,
    OnRequestData = 0x3000,
    OnRequestDataIndex = 0x3001,
    DsData = 0x7000,
    DeviceParBatch = 0x7001,
    IndexList = 0x7002,
    PortPowerOffOn = 0x7003,
    PortConfigList = 0x8000,
    PortStatusList = 0x9000,
    DeviceEvent = 0xA000,
    PortEvent = 0xA001,
    /// <summary>
    /// Expected on replies to commands that return no data.
    /// </summary>
    VoidBlock = 0xFFF0,
    /// <summary>
    /// A reply ArgBlock starting with this id is turned into SmiException instead of being
    /// returned.
    /// </summary>
    JobError = 0xFFFF,
}


/// <summary>
/// Physical mode of an IO‑Link port (Appendix D.1.10).
/// </summary>
public enum PortMode : byte
{
    Deactivated = 0,
    IolManual = 1,
    IolAutostart = 2,
    DiCq = 3,
    DoCq = 4,
}
/// <summary>
/// Compatibility and validation mode of an IO‑Link port (Appendix D.1.11).
/// </summary>
public enum ValidationBackup : byte
{
    NoDeviceCheck = 0x00,
    TypeCompatibleV10 = 0x01,
    TypeCompatibleV11 = 0x02,
    CompatibleDeviceBackup = 0x03,
    CompatibleDeviceRestore = 0x04,
}
public enum IqBehavior : byte
{
    NoSupport = 0,
    DigitalInput = 1,
    DigitalOutput = 2,
}

/// <summary>
/// Port status information (Appendix D.1.18).
/// </summary>
public enum PortStatusInfo : byte
{
    NoDevice = 0,
    Deactivated = 1,
    PortDiag = 2,
    Reserved_3 = 3,
    Operate = 4,
    DiCq = 5,
    DoCq = 6,
}
/// <summary>
/// Each value is a distinct bit, so both flags can be tested independently.
/// </summary>
[System.Flags]
public enum PortQualityInfo : byte
{
    PDOutInvalid = 2,
    PDInInvalid = 1,
}
public enum RevisionId : byte
{
    V10 = 0x10,
    V11 = 0x11,
}

public enum TransmissionRate : byte
{
    NotDetected = 0,
    Com1 = 1,
    Com2 = 2,
    Com3 = 3,
}

/// <summary>
/// Values are the high byte and low byte that follow the expected id in a JobError block.
/// </summary>
public enum SmiErrorCode : ushort
{
    // 4.5.2.1 General Errors
    /// <summary>ArgBlock id is unknown or is not supported by the service.</summary>
    ArgBlockNotSupported = 0x4001,
    /// <summary>Argument Block is inconsistent.</summary>
    ArgBlockInconsistent = 0x4002,
    /// <summary>Port is not in mode "IOL-MANUAL" or "IOL-AUTOSTART".</summary>
    DeviceNotAccessible = 0x4003,
    /// <summary>The service is not supported by the IO-Link master.</summary>
    ServiceNotSupported = 0x4004,
    /// <summary>IO-Link device is not in STARTUP/PREOPERATE/OPERATE.</summary>
    DeviceNotInOperate = 0x4005,
    /// <summary>Lack of memory.</summary>
    MemoryOverrun = 0x4006,
    /// <summary>Port Number is invalid.</summary>
    PortNumInvalid = 0x4011,
    /// <summary>Argument value is out of range.</summary>
    ArgBlockValOutOfRange = 0x4030,
    /// <summary>Argument block length is not plausible.</summary>
    ArgBlockLengthInvalid = 0x4034,
    /// <summary>Service execution temporarily not available.</summary>
    ServiceTempUnavailable = 0x4036,
    /// <summary>DS Data are inconsistent.</summary>
    InconsistentDsData = 0x4039,

    // 4.5.2.2 Error codes for sub-field COMERR of Result (-)
    ComErr = 0x1000,
    /// <summary>Request cannot be processed.(CONF_NEG).</summary>
    IServiceTimeout = 0x1100,
    /// <summary>invalid Checksum, Mastersoftware corrupt</summary>
    MIsdUChecksum = 0x5600,
    /// <summary>Illegal service,wrong answer</summary>
    MIsdUIllegal = 0x5700,

    // 4.5.2.3 Error codes for sub-field APP_DEV_STAT of Result (-)
    AppDev = 0x8000,
    /// <summary>The requested Index. in current context is not available.(Index_not available)</summary>
    IdxNotAvail = 0x8011,
    /// <summary>The requested Index/Sub-index is not available.(Subindex_not available)</summary>
    SubIdxNotAvail = 0x8012,
    /// <summary>Service not available</summary>
    ServNotAvail = 0x8020,
    /// <summary>Service not available local control</summary>
    ServNotAvailLocCtrl = 0x8021,
    /// <summary>Service not available device control</summary>
    ServNotAvailDevCtrl = 0x8022,
    /// <summary>Access denied.(Index_not accessible)</summary>
    IdxNotAccessible = 0x8023,
    /// <summary>Parameter value is out of range.(Parameter value out of range)</summary>
    ParValOutOfRng = 0x8030,
    /// <summary>Parameter value is above limit.(Parameter value above limit)</summary>
    ParValGtLim = 0x8031,
    /// <summary>Parameter value is below limit.(Parameter value below limit)</summary>
    ParValLtLim = 0x8032,
    /// <summary>Length exceeded.(Parameter length overrun)</summary>
    ValLenOvRun = 0x8033,
    /// <summary>Length underrun.(Parameter length underrun)</summary>
    ValLenUndRun = 0x8034,
    /// <summary>Function not available.(Function not available)</summary>
    FuncNotAvail = 0x8035,
    /// <summary>Function temporarily unavailable.(Function temporarily unavailable)</summary>
    FuncUnavailTemp = 0x8036,
    /// <summary>Invalid parameter set.(Invalid parameter set)</summary>
    ParSetInvalid = 0x8040,
    /// <summary>Inconsistent parameter set.(Inconsistent parameter set)</summary>
    ParSetInconsist = 0x8041,
    /// <summary>Application not ready</summary>
    AppDevNotRdy = 0x8082,

    /// <summary>Unspecific error</summary>
    Unspecific = 0x8100,
}
