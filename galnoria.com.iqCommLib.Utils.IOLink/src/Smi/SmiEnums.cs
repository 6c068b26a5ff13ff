/*
 * Gives names to the single-byte codes found in SMI argument blocks and to the 16-bit error codes
 * in a response header. Every enum except PortQualityInfo lists mutually exclusive values.
 * PortQualityInfo is a bitmask whose bits may combine. Casting a raw byte or ushort to one of
 * these types never fails. Any value that is not listed simply stays unnamed, so checking the
 * value with Enum.IsDefined tells known codes apart from others.
 */
using System;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>SMI TransmissionRate codes (V1.1 spec section 5.1).</summary>
    public enum TransmissionRate : byte
    {
        /// <summary>
        /// Zero makes NotDetected the default value of this type.
        /// </summary>
        NotDetected = 0,
        Com1 = 1,
        Com2 = 2,
        Com3 = 3,
    }

    /// <summary>SMI IQ-Behavior codes (V1.1 spec section 5.1).</summary>
    public enum IqBehavior : byte
    {
        /// <summary>
        /// NoSupport is zero, so it is the default value.
        /// </summary>
        NoSupport = 0,
        DigitalInput = 1,
        DigitalOutput = 2,
    }

    /// <summary>SMI RevisionID codes.</summary>
    public enum RevisionId : byte
    {
        /// <summary>
        /// The hex digits follow the version named, so 0x11 is V11.
        /// </summary>
        V10 = 0x10,
        V11 = 0x11,
    }

    /// <summary>SMI ValidationBackup codes (Ident argument block).</summary>
    public enum ValidationBackup : byte
    {
        /// <summary>
        /// NoDeviceCheck is zero, so it is the default value.
        /// </summary>
        NoDeviceCheck = 0x00,
        TypeCompatibleV10 = 0x01,
        TypeCompatibleV11 = 0x02,
        CompatibleDeviceBackup = 0x03,
        CompatibleDeviceRestore = 0x04,
    }

    /// <summary>SMI PortMode codes (PortConfiguration argument block).</summary>
    public enum PortMode : byte
    {
        /// <summary>
        /// Deactivated is zero, so an uninitialised PortMode reads as Deactivated.
        /// </summary>
        Deactivated = 0,
        IolManual = 1,
        IolAutostart = 2,
        DiCq = 3,
        DoCq = 4,
    }

    /// <summary>PortStatus PortStatusInfo codes.</summary>
    public enum PortStatusInfo : byte
    {
        /// <summary>
        /// NoDevice is zero and is the default value.
        /// </summary>
        NoDevice = 0,
        Deactivated = 1,
        PortDiag = 2,
        /// <summary>
        /// Value 3 gets a name so every code from 0 to 6 maps to a member.
        /// </summary>
        Reserved_3 = 3,
        Operate = 4,
        DiCq = 5,
        DoCq = 6,
    }

    /// <summary>PortStatus PortQualityInfo bitmask.</summary>
    [Flags]
    public enum PortQualityInfo : byte
    {
        /// <summary>
        /// The two bits combine; a value of 0x03 sets both PDOutInvalid and PDInInvalid.
        /// </summary>
        PDOutInvalid = 0b0000_0010,
        PDInInvalid = 0b0000_0001,
    }

    /// <summary>
    /// SMI error codes returned in the response header's
    /// <c>ErrorInfo</c> field.
    /// </summary>
    public enum SmiErrorCode : ushort
    {
        /// <summary>
        /// The 0x40xx codes sit together here, apart from the 0x10xx, 0x11xx, 0x56xx, 0x57xx and
        /// 0x80xx to 0x81xx groups below.
        /// </summary>
        ArgBlockNotSupported = 0x4001,
        ArgBlockInconsistent = 0x4002,
        DeviceNotAccessible = 0x4003,
        ServiceNotSupported = 0x4004,
        DeviceNotInOperate = 0x4005,
        MemoryOverrun = 0x4006,
        PortNumInvalid = 0x4011,
        ArgBlockValOutOfRange = 0x4030,
        ArgBlockLengthInvalid = 0x4034,
        ServiceTempUnavailable = 0x4036,
        InconsistentDsData = 0x4039,
        /// <summary>
        /// ComErr and IServiceTimeout share no high byte with the 0x40xx codes above.
        /// </summary>
        ComErr = 0x1000,
        IServiceTimeout = 0x1100,
        MIsdUChecksum = 0x5600,
        MIsdUIllegal = 0x5700,
        /// <summary>
        /// AppDev opens the 0x80xx group that runs through Unspecific at 0x8100.
        /// </summary>
        AppDev = 0x8000,
        IdxNotAvail = 0x8011,
        SubIdxNotAvail = 0x8012,
        ServNotAvail = 0x8020,
        ServNotAvailLocCtrl = 0x8021,
        ServNotAvailDevCtrl = 0x8022,
        IdxNotAccessible = 0x8023,
        ParValOutOfRng = 0x8030,
        ParValGtLim = 0x8031,
        ParValLtLim = 0x8032,
        ValLenOvRun = 0x8033,
        ValLenUndRun = 0x8034,
        FuncNotAvail = 0x8035,
        FuncUnavailTemp = 0x8036,
        ParSetInvalid = 0x8040,
        ParSetInconsist = 0x8041,
        AppDevNotRdy = 0x8082,
        Unspecific = 0x8100,
    }
}
