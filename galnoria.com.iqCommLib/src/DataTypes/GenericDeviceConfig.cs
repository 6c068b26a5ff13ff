using System;
using System.Collections.Generic;

namespace galnoria.com.iqCommLib.DataTypes
{
    /// <summary>
    /// Configuration of the generic IO-Link device profile stored in the master.
    /// </summary>
    public class GenericDeviceConfig
    {
        /// <summary>
        /// Transfer time of one byte in milliseconds for each transmission rate.
        /// </summary>
        public readonly double[] ByteTransferTimeMs = { 2.5, 0.3125, 0.052083333333333336 };
        /// <summary>
        /// Supported on-request data sizes.
        /// </summary>
        public readonly int[] ODSizes = { 1, 2, 8, 32 };
        /// <summary>
        /// Default base (0.1 ms) and offset (0.0 ms) for the cycle time check in Submit; the
        /// MinCycleTimeBase setter replaces them.
        /// </summary>
        private double minCycleTimeBase = 0.1;
        private double minCycleTimeAdd = 0.0;
        /// <summary>
        /// Configured transmission rate.
        /// </summary>
        public IOLBaudrate Baudrate = IOLBaudrate.COM3;
        private uint deviceID;
        private IOLRevisionID revID = IOLRevisionID.V11;
        private byte MstCycleTime;
        private ushort vendorID = 0;
        /// <summary>
        /// Configured transmission rate.
        /// </summary>
        public IOLBaudrate baudrate
        {
            get { return Baudrate; }
            set { Baudrate = value; }
        }
        /// <summary>
        /// Raw MinCycleTime byte of the device profile.
        /// </summary>
        public byte MinCycleTime = 10;
        /// <summary>
        /// Raw M-sequence capability byte of the device profile.
        /// </summary>
        public byte MseqCapability = 1;
        /// <summary>
        /// IO-Link device ID (vendor-specific).
        /// </summary>
        public uint DeviceID
        {
            get { return deviceID; }
            set
            {
                // The device ID has 24 bits because Download sends it as three bytes. 0xFFFFFF
                // itself is accepted.
                if (value > 0xFFFFFF)
                {
                    throw new Exception("Device ID must be less than 16777215");
                }
                deviceID = value;
            }
        }
        /// <summary>
        /// Function ID is not supported for any IO-Link device yet and it should be 0 in valid device configuration.
        /// </summary>
        public ushort functionID
        {
            // The getter always returns 0. The setter only rejects non-zero values and stores
            // nothing.
            get { return (ushort)0; }
            set
            {
                if (value != 0)
                {
                    throw new Exception("Function ID can be only null");
                }
            }
        }
        /// <summary>
        /// Indicates dialog ISDU communication support.
        /// </summary>
        public bool ISDUSupport
        {
            // Bit 0 of MseqCapability is the ISDU flag. Clearing it leaves the other bits
            // unchanged.
            get { return ((MseqCapability & 0x01) == 0x01); }
            set { if (value) { MseqCapability |= 0x01; } else { MseqCapability &= 0xFE; } }
        }
        /// <summary>
        /// Switching flag between bit and byte unit of PD by PDIn field.
        /// </summary>
        public bool IsPDInLengthBytes
        {
            // Bit 7 of PDIn selects byte units. Bit 6 is the SIO flag, and the lower bits hold the
            // length code written by Submit.
            get { return ((PDIn & 0x80) == 0x80); }
            set { if (value) { PDIn |= 0x80; } else { PDIn &= 0x7F; } }
        }
        /// <summary>
        /// Switching flag between bit and byte unit of PD by PDOut field.
        /// </summary>
        public bool IsPDOutLengthBytes
        {
            get { return ((PDOut & 0x80) == 0x80); }
            set { if (value) { PDOut |= 0x80; } else { PDOut &= 0x7F; } }
        }
        /// <summary>
        /// Current value of the device min cycle time base.
        /// </summary>
        public IOLCycTimeBase MinCycleTimeBase
        {
            // The top two bits of MinCycleTime hold the time base and the lower six hold the
            // multiplier.
            get { return (IOLCycTimeBase)((MinCycleTime >> 6) & 0x03); }
            set
            {
                // Submit computes the minimum cycle time as base * multiplier + offset. For
                // example, ms04 with multiplier 10 gives 0.4 * 10 + 6.4 = 10.4 ms, and ms16 with
                // multiplier 5 gives 1.6 * 5 + 32 = 40 ms.
                switch (value)
                {
                    case IOLCycTimeBase.ms01:
                        minCycleTimeBase = 0.1;
                        minCycleTimeAdd = 0.0;
                        break;

                    case IOLCycTimeBase.ms04:
                        minCycleTimeBase = 0.4;
                        minCycleTimeAdd = 6.4;
                        break;

                    case IOLCycTimeBase.ms16:
                        minCycleTimeBase = 1.6;
                        minCycleTimeAdd = 32;
                        break;
                }
                // Clear only the base bits so the multiplier is kept.
                MinCycleTime &= 0x3F;
                MinCycleTime |= (byte)(((byte)value << 6) & 0xC0);
            }
        }
        /// <summary>
        /// Current value of the device min cycle time multiplier.
        /// </summary>
        public byte MinCycleTimeMult
        {
            get { return (byte)(MinCycleTime & 0x3F); }
            set
            {
                // The multiplier occupies the six low bits, so 63 is the largest value.
                if (value > 63)
                {
                    throw new Exception("Min cycle time multiplier can not be more than 63");
                }
                // Keep the two base bits and replace only the multiplier.
                MinCycleTime &= 0xC0;
                MinCycleTime |= value;
            }
        }
        /// <summary>
        /// Current value of the ODSizeOperate.
        /// </summary>
        public int odSizeOperate { get => ODSizeOperate; set => ODSizeOperate = value; }
        /// <summary>
        /// Current value of the ODSizePreoperate
        /// </summary>
        public int ODSizePreoperate
        {
            // Bits 4-5 of MseqCapability map 0, 1, 2, 3 to 1, 2, 8, 32 bytes. The mask allows no
            // other value, so the default case is never reached.
            get { switch (MseqCapability & 0x30) { case 0x00: return 1; case 0x10: return 2; case 0x20: return 8; case 0x30: return 32; default: return 0; } }
            set
            {
                // The field is cleared first, so size 1 leaves it zero. A rejected value has
                // already cleared it, so it then reads back as 1.
                MseqCapability &= 0xCF;
                switch (value)
                {
                    case 2:
                        MseqCapability |= 0x10;
                        break;
                    case 8:
                        MseqCapability |= 0x20;
                        break;
                    case 32:
                        MseqCapability |= 0x30;
                        break;
                    case 1:
                        break;
                    default:
                        throw new Exception("On-request data size can be only 1, 2, 8, 32");
                }
            }
        }
        /// <summary>
        /// Exact length value of process data IN
        /// </summary>
        public byte pdInLength { get => PDInLength; set => PDInLength = value; }
        /// <summary>
        /// Current value of the size of PD In in bytes
        /// </summary>
        public byte PDInLengthBytes
        {
            // In bit units, up to 8 bits occupy one byte and 9 to 16 bits occupy two. For example,
            // 12 bits gives 2. Zero bits counts as zero bytes.
            get { if (!IsPDInLengthBytes) { if (PDInLength == 0) { return 0; } if (PDInLength <= 8) { return 1; } return 2; } else { return PDInLength; } }
        }
        /// <summary>
        /// To switch between PD input size bytes or bits units 
        /// </summary>
        public PDLengthUnit PDInLengthUnit
        {
            get
            {
                if (!IsPDInLengthBytes)
                {
                    return PDLengthUnit.Bit;
                }
                return PDLengthUnit.Byte;
            }
            set { IsPDInLengthBytes = value == PDLengthUnit.Byte ? true : false; }
        }
        /// <summary>
        /// Exact length value of process data Out
        /// </summary>
        public byte pdOutLength { get => PDOutLength; set => PDOutLength = value; }
        /// <summary>
        /// Current value of the size of PD Out in bytes
        /// </summary>
        public byte PDOutLengthBytes
        {
            get { if (!IsPDOutLengthBytes) { if (PDOutLength == 0) { return 0; } if (PDOutLength <= 8) { return 1; } return 2; } else { return PDOutLength; } }
        }
        /// <summary>
        /// To switch between PD output size bytes or bits units 
        /// </summary>
        public PDLengthUnit PDOutLengthUnit
        {
            get { if (!IsPDOutLengthBytes) { return PDLengthUnit.Bit; } return PDLengthUnit.Byte; }
            set { IsPDOutLengthBytes = value == PDLengthUnit.Byte ? true : false; }
        }
        /// <summary>
        /// Current value of the device revision ID.
        /// </summary>
        public IOLRevisionID RevisionID 
        {
            get { return revID; }
            set { revID = value; }
        }
        /// <summary>
        /// Indicates device support of SIO mode
        /// </summary>
        public bool SIOSupport
        {
            get { return ((PDIn & 0x40) == 0x40); }
            set { if (value) { PDIn |= 0x40; } else { PDIn &= 0xBF; } }
        }
        /// <summary>
        /// IO-Link device vendor ID.
        /// </summary>
        public ushort VendorID
        {
            get { return vendorID; }
            set { vendorID = value; }
        }
        /// <summary>
        /// Raw PDIn/PDOut bytes: bit 7 is the unit, bit 6 is SIO (PDIn only), and the low bits are
        /// the length code. The defaults of 16 with bit 7 clear mean 16 bits.
        /// </summary>
        public byte PDIn = 16;
        public byte PDOut = 16;
        public int ODSizeOperate = 1;
        /// <summary>
        /// This holds bits or bytes depending on the unit flag. Submit encodes it into PDIn.
        /// </summary>
        public byte PDInLength = 16;
        public byte PDOutLength = 16;
        /// <summary>
        /// This is a shallow copy, so the ByteTransferTimeMs and ODSizes arrays are shared between
        /// copies.
        /// </summary>
        public object Clone() { return this.MemberwiseClone(); }
        /// <summary>
        /// Update configuration in the master to activate desired parameters.
        /// </summary>
        /// <param name="comm">Protocol communicator.</param>
        public void Download(IProtocolCommunicator comm)
        {
            // The profile has 12 bytes: MinCycleTime, MseqCapability, revision, PDIn, PDOut,
            // vendor ID (2 bytes, high first), device ID (3 bytes, high first), and two zero
            // bytes. Upload reads the same positions. The length codes and M-sequence type bits
            // are only refreshed by Submit, so run it before this.
            List<byte> data = new List<byte>();
            data.Add(MinCycleTime);
            data.Add(MseqCapability);
            data.Add((byte)revID);
            data.Add(PDIn);
            data.Add(PDOut);
            // For example, vendor ID 0x1234 is sent as 0x12, 0x34.
            data.Add((byte)((vendorID >> 8) & 0xFF));
            data.Add((byte)(vendorID & 0xFF));
            // For example, device ID 0x0A0B0C is sent as 0x0A, 0x0B, 0x0C.
            data.Add((byte)((deviceID >> 16) & 0xFF));
            data.Add((byte)((deviceID >> 8) & 0xFF));
            data.Add((byte)(deviceID & 0xFF));
            data.Add(0x00);
            data.Add(0x00);
            comm.writeIQCommPar(IQCommLib.IQPar.IQParGenDevSupportedBaudrate, new List<byte>() { (byte)Baudrate }); // Set transmission rate
            comm.writeIQCommPar(IQCommLib.IQPar.IQParGenDevDirPage, data);  // Set device profile to master
        }
        /// <summary>
        /// Update configuration in the master to activate desired parameters.
        /// </summary>
        /// <param name="comm">Protocol communicator.</param>
        /// <param name="vendorId">Vendor ID.</param>
        /// <param name="deviceId">Device ID.</param>
        public void Download(IProtocolCommunicator comm, ushort vendorId, uint deviceId)
        {
            // Same layout as the other overload, but with the given IDs; the stored IDs stay
            // unchanged. deviceId is not range-checked here, so any bits above 24 are dropped.
            List<byte> data = new List<byte>();
            data.Add(MinCycleTime);
            data.Add(MseqCapability);
            data.Add((byte)revID);
            data.Add(PDIn);
            data.Add(PDOut);
            data.Add((byte)((vendorId >> 8) & 0xFF));
            data.Add((byte)(vendorId & 0xFF));
            data.Add((byte)((deviceId >> 16) & 0xFF));
            data.Add((byte)((deviceId >> 8) & 0xFF));
            data.Add((byte)(deviceId & 0xFF));
            data.Add(0x00);
            data.Add(0x00);
            comm.writeIQCommPar(IQCommLib.IQPar.IQParGenDevSupportedBaudrate, new List<byte>() { (byte)Baudrate }); // Set transmission rate
            comm.writeIQCommPar(IQCommLib.IQPar.IQParGenDevDirPage, data);  // Set device profile to master
        }
        /// <summary>
        /// Convert PD length value to one byte
        /// </summary>
        /// <param name="lengthBits">Length value</param>
        /// <returns>Process data length</returns>
        public static byte PackProcessData2Byte(byte lengthBits, bool isSIO = false)
        {
            // Up to 16 is taken as a bit count and stored as is. Above that, the value is
            // converted to bytes (rounded up), stored minus one, and bit 7 is set. For example, 20
            // bits gives 3 bytes and is stored as 0x82, while 255 bits gives 32 bytes and is
            // stored as 0x9F. isSIO adds bit 6.
            byte Result = 0;
            if (lengthBits <= 16)
            {
                Result = lengthBits;
            }
            else
            {
                Result = (byte)(lengthBits / 8);
                if (lengthBits % 8 != 0)
                {
                    Result++;
                }
                Result--;
                Result |= 0x80;
            }
            if (isSIO)
            {
                Result |= 0x40;
            }
            return Result;
        }
        /// <summary>
        /// Submit configuration (verify, validate).
        /// </summary>
        /// <exception cref="Exception">Thrown when the configuration is not valid.</exception>
        public void Submit()
        {
            // The byte-unit code only covers 3 to 32 bytes, so 1 or 2 bytes are re-expressed as 8
            // or 16 bits with bit units.
            if (IsPDInLengthBytes)
            {
                if ((PDInLength == 2) || (PDInLength == 1))
                {
                    IsPDInLengthBytes = false;
                    PDInLength = PDInLength == 2 ? (byte)16 : (byte)8;
                }
            }
            if (IsPDInLengthBytes)
            {
                // Zero bytes switches to bit units with PDIn = 0. This also clears the SIO bit.
                if (PDInLength == 0)
                {
                    IsPDInLengthBytes = false;
                    PDIn = 0;
                }
                else
                {
                    if (PDInLength < 3)
                    {
                        throw new Exception("Process data In length in bytes can not be less than 3 bytes");
                    }
                    if (PDInLength > 32)
                    {
                        throw new Exception("Process data In length in bytes can not be more than 32 bytes");
                    }
                    // Keep the unit and SIO bits and store the length minus one. For example, 32
                    // bytes is stored as 31 (0x1F), and Upload adds the one back.
                    PDIn &= 0xC0;
                    PDIn |= (byte)(PDInLength - 1);
                }
            }
            else
            {
                if (PDInLength > 16)
                {
                    throw new Exception("Process data In length in bits can not be more than 16 bits");
                }
                // In bit units the count is stored directly; 16 is stored as 0x10.
                PDIn &= 0xC0;
                PDIn |= PDInLength;
            }
            if (IsPDOutLengthBytes)
            {
                if ((PDOutLength == 2) || (PDOutLength == 1))
                {
                    IsPDOutLengthBytes = false;
                    PDOutLength = PDOutLength == 2 ? (byte)16 : (byte)8;
                }
            }
            if (IsPDOutLengthBytes)
            {
                if (PDOutLength == 0)
                {
                    IsPDOutLengthBytes = false;
                    PDOut = 0;
                }
                else
                {
                    if (PDOutLength < 3)
                    {
                        throw new Exception("Process data Out length in bytes can not be less than 3 bytes");
                    }
                    if (PDOutLength > 32)
                    {
                        throw new Exception("Process data Out length in bytes can not be more than 32 bytes");
                    }
                    PDOut &= 0xC0;
                    PDOut |= (byte)(PDOutLength - 1);
                }
            }
            else
            {
                if (PDOutLength > 16)
                {
                    throw new Exception("Process data Out length in bits can not be more than 16 bits");
                }
                PDOut &= 0xC0;
                PDOut |= PDOutLength;
            }
            // Value is the 3-bit M-sequence type code written into bits 1-3 of MseqCapability
            // below. Upload decodes the same bits back into ODSizeOperate.
            byte Value;
            if (RevisionID == IOLRevisionID.V10)
            {
                // For revision 1.0, Value stays 0 unless both PD lengths are zero and the operate
                // OD size is 2.
                Value = 0;
                if ((PDInLength == 0) && (PDOutLength == 0))
                {
                    if (ODSizeOperate == 2)
                    {
                        Value = 1;
                    }
                    else
                    {
                        if (ODSizeOperate != 1)
                        {
                            throw new Exception("OD size in operate can be only 1 or 2 for revision 1.0");
                        }
                    }
                }
                else
                {
                    if (((PDInLength != 0) && (IsPDInLengthBytes == true)) || ((PDOutLength != 0) && (IsPDOutLengthBytes == true)))
                    {
                        if (ODSizeOperate != 2)
                        {
                            throw new Exception("OD size in operate can be only 2 for revision 1.0, if PD In or Out size more than 2 bytes (interleave mode)");
                        }
                    }
                    else
                    {
                        if (ODSizeOperate != 1)
                        {
                            throw new Exception("OD size in operate can be only 1 for revision 1.0, if PD In and Out size less than 3 bytes");
                        }
                    }
                }
            }
            else
            {
                // Codes: OD size 1 gives 4 if either PD side takes more than 2 bytes, else 0; size
                // 2 gives 1 with no PD, else 5; size 8 gives 6; size 32 gives 7.
                switch (ODSizeOperate)
                {
                    case 1:
                        Value = (((PDInLengthBytes > 2) || (PDOutLengthBytes > 2)) ? (byte)4 : (byte)0);
                        break;

                    case 2:
                        Value = (((PDInLengthBytes == 0) && (PDOutLengthBytes == 0)) ? (byte)1 : (byte)5);
                        break;

                    case 8:
                        Value = 6;
                        break;

                    case 32:
                        Value = 7;
                        break;

                    default:
                        throw new Exception("On-request data size can be only 1, 2, 8, 32");
                }
            }
            // The mask 0xF1 clears bits 1-3 and keeps the ISDU bit and the preoperate bits. For
            // example, Value 5 is written as 0x0A.
            MseqCapability &= 0xF1;
            MseqCapability |= (byte)((Value << 1) & 0x0E);
            // With the 0.1 ms base, a multiplier below 4 is under 0.4 ms.
            if (((byte)MinCycleTimeBase == 0) && (MinCycleTimeMult < 4))
            {
                throw new Exception("Min cycle time can not be less than 0,4 ms");
            }
            // Frame bytes = 2 + PD out + OD + 1 + PD in + 1, times the per-byte time at Baudrate,
            // rounded up to 0.1 ms. For example, 1 + 1 + 2 bytes at 0.3125 ms gives 8 * 0.3125 =
            // 2.5 ms. Baudrate is used as an index, so it must be 0 to 2.
            double TransmitTime = Math.Ceiling((byte)(2 + PDOutLengthBytes + ODSizeOperate + 1 + PDInLengthBytes + 1) * ByteTransferTimeMs[(int)Baudrate] * 10) / 10;
            // With the defaults (base 0.1, multiplier 10, offset 0) the minimum cycle time is 1.0
            // ms.
            if ((minCycleTimeBase * MinCycleTimeMult + minCycleTimeAdd) < TransmitTime)
            {
                throw new Exception("Min cycle time is too short for selected configuration. It should be more than " + Math.Round(TransmitTime, 1).ToString() + " ms");
            }
        }
        /// <summary>
        /// Read current configuration from the master to validation of the device configured ability.
        /// </summary>
        /// <param name="comm">Protocol communicator.</param>
        public void Upload(IProtocolCommunicator comm)
        {
            // The profile reply is indexed up to position 9, so it must have at least 10 bytes.
            List<byte> result = comm.readIQCommPar(IQCommLib.IQPar.IQParGenDevSupportedBaudrate);  // Read transmission rate
            Baudrate = (IOLBaudrate)result[0];
            result = comm.readIQCommPar(IQCommLib.IQPar.IQParGenDevDirPage);    // Read device profile from master
            MinCycleTime = result[0];
            MinCycleTimeBase = MinCycleTimeBase;
            MseqCapability = result[1];
            PDIn = result[3];
            PDOut = result[4];
            revID = (IOLRevisionID)result[2];
            vendorID = (ushort)((result[5] * 256) + result[6]);
            deviceID = (uint)((result[7] * 65536) + (result[8] * 256) + result[9]);
            // Codes 2 and 3 match no case and leave ODSizeOperate unchanged.
            switch ((MseqCapability >> 1) & 7)
            {
                case 4:
                case 0:
                    ODSizeOperate = 1;
                    break;

                case 5:
                case 1:
                    ODSizeOperate = 2;
                    break;

                case 6:
                    ODSizeOperate = 8;
                    break;

                case 7:
                    ODSizeOperate = 32;
                    break;
            }
            // Mask 0x1F keeps five length bits. Byte units are stored minus one, so for example
            // 0x9F decodes to 31 + 1 = 32 bytes.
            PDInLength = (byte)(PDIn & 0x1F);
            if (IsPDInLengthBytes)
            {
                PDInLength++;
            }
            PDOutLength = (byte)(PDOut & 0x1F);
            if (IsPDOutLengthBytes)
            {
                PDOutLength++;
            }
            MstCycleTime = comm.readIQCommPar(IQCommLib.IQPar.IQParGenDevMstCycTime)[0];
        }
    }
}
