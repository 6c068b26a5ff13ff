/*
 * Named integer codes for communication settings and states: direct page slots, process data
 * length unit, baud rate, port mode and state, device state, revision, cycle time base, data
 * storage activation and inspection level. Each member has an explicit value.
 */
using System;

namespace galnoria.com.iqCommLib.DataTypes
{
    public enum IOLDirectPageParameters
    {
        /// <summary>
        /// Values run 0 to 11 in order. C# has no octal literals, so the leading zeros change
        /// nothing: 008 and 009 are 8 and 9.
        /// </summary>
        MinCycTime = 0,
        MseqCap = 001,
        RevID = 002,
        PDIn = 003,
        PDOut = 004,
        VenIDHi = 005,
        VenIDLo = 006,
        DevIDHi = 007,
        DevIDMid = 008,
        DevIDLo = 009,
        FunIDHi = 010,
        FunIDLo = 011,
    }

    public enum PDLengthUnit
    {
        Bit = 0,
        Byte = 1
    }

    public enum IOLBaudrate
    {
        COM1 = 0,
        COM2 = 1,
        COM3 = 2
    }

    public enum IOLPortOperatingMode
    {
        Inactive = 0,
        DO = 1,
        DI = 2,
        CheckFault = 3,
        Preoperate = 4,
        Operate = 5
    }

    public enum IOLPortState
    {
        Inactive = 0,
        /// <summary>
        /// Uses the same numbers as IOLPortOperatingMode, so a cast through int maps each mode to
        /// the state of the same name.
        /// </summary>
        DO = 1,
        DI = 2,
        CheckFault = 3,
        Preoperate = 4,
        Operate = 5
    }

    public enum IQDevState
    {
        Inactive = 0,
        SIO = 1,
        Startup = 2,
        Preoperate = 3,
        Operate = 4
    }

    public enum IOLRevisionID
    {
        /// <summary>
        /// Hex literals, so V10 is 16 and V11 is 17 as integers.
        /// </summary>
        V10 = 0x10,
        V11 = 0x11
    }

    public enum IOLCycTimeBase
    {
        ms01 = 0,
        ms04 = 1,
        ms16 = 2
    }

    public enum IOLDSActivationState
    {
        Enabled = 0,
        Disabled = 1,
        Cleared = 2
    }

    public enum IOLInspectionLevel
    {
        NoCheck = 0,
        TypeCompatibility = 1,
        Identical = 2
    }
}
