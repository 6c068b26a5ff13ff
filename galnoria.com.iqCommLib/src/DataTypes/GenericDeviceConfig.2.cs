/****************************************************************************
 * Generic device configuration.
 * Class contains all device's configuration parameters and helper methods, which processed data before downloading to device.
 ***********************************************************************/

using galnoria.com.IQCommLib;
using galnoria.com.IQCommLib.BLOB;

namespace galnoria.com.iqCommLib.DataTypes
{
  public class GenericDeviceConfig
  {
    /// <summary>
    /// Set only by the MinCycleTimeBase setter. Submit computes the real minimum cycle time in ms
    /// as base × multiplier + add.
    /// </summary>
    private double minCycleTimeBase = 0.1;
    private double minCycleTimeAdd = 0;
    private IOLRevisionID revID = IOLRevisionID.V11;
    /// <summary>
    /// Filled only by Upload.
    /// </summary>
    private byte MstCycleTime = 0;

    /// <summary>
    /// Indexed by the numeric value of Baudrate in Submit, so that value must be 0 to 2. The last
    /// entry is about 0.0521 ms.
    /// </summary>
    public readonly double[] ByteTransferTimeMs = [2.5, 0.3125, 1000.0 / 19200.0];


    /// <summary>
    /// Check C110-01
    /// All supported baudrates of IO-Link device
    /// </summary>
    public IOLBaudrate baudrate
    {
      // Lower-case alias of the Baudrate field. odSizeOperate, pdInLength and pdOutLength are the
      // same kind of alias.
      get { return Baudrate; }
      set { Baudrate = value; }
    }

    public IOLBaudrate Baudrate = IOLBaudrate.COM3;

    /// <summary>
    /// Check C110-03
    /// IO-Link device vendor ID.
    /// </summary>
    public ushort VendorID
    {
      get { return vendorID; }
      set { vendorID = value; }
    }

    private ushort vendorID = 0;

    /// <summary>
    /// Check C110-04
    /// IO-Link device ID.
    /// </summary>
    public uint DeviceID
    {
      get { return deviceID; }
      set
      {
        // Download sends the device ID as three bytes, so values above 24 bits are rejected.
        if (value > 0xffffff)
        {
          throw new Exception("Device ID must be less than 16777215");
        }

        deviceID = value;
      }
    }
    private uint deviceID = 0;

    /// <summary>
    /// Always reads 0. The setter stores nothing and only rejects non-zero values.
    /// </summary>
    public ushort functionID
    {
      get
      {
        return 0x0;
      }
      set
      {
        if (value != 0x0)
        {
          throw new Exception("Function ID can be only null");
        }
      }
    }

    public readonly int[] ODSizes = [1, 2, 8, 32];
    /// <summary>
    /// Bits 7-6 hold the time base code and bits 5-0 the multiplier. The default 0x0a means base
    /// code 0 and multiplier 10.
    /// </summary>
    public byte MinCycleTime = 0x0a;

    /// <summary>
    /// Bit 0 is the ISDU flag, bits 1-3 the operate OD code set by Submit, and bits 4-5 the
    /// preoperate OD size.
    /// </summary>
    public byte MseqCapability = 0x01;
    public bool ISDUSupport
    {
      get
      {
        return (MseqCapability & 0x1) == 1;
      }
      set
      {
        if (value)
        {
          MseqCapability |= 0x1;
        }
        else
        {
          MseqCapability &= 0xfe;
        }
      }
    }

    public int ODSizePreoperate
    {
      get
      {
        // The mask leaves only four possible values, and each has its own case.
        switch (MseqCapability & 0x30)
        {
          case 0:
            return 1;
          case 0x10:
            return 2;
          case 0x20:
            return 8;
          case 0x30:
            return 32;
          default:
            return 0;
        }
      }
      set
      {
        MseqCapability &= 0xcf;
        switch (value)
        {
          case 1:
            break;
          case 2:
            MseqCapability |= 0x10;
            break;
          case 8:
            MseqCapability |= 0x20;
            break;
          case 32:
            MseqCapability |= 0x30;
            break;
          default:
            throw new Exception("On-request data size can be only 1, 2, 8, 32");
        }
      }
    }
    /// <summary>
    /// Not validated on assignment. Submit checks it and encodes it into bits 1-3 of
    /// MseqCapability.
    /// </summary>
    public int ODSizeOperate = 1;
    public int odSizeOperate
    {
      get { return ODSizeOperate; }
      set { ODSizeOperate = value; }
    }

    /// <summary>
    /// Bit 7 marks a length in bytes and bits 0-4 hold the length code; PDIn's bit 6 is the SIO
    /// flag. The default 16 means 16 bits in bit mode.
    /// </summary>
    public byte PDIn = 16;
    public byte PDOut = 16;
    /// <summary>
    /// Counts bits in bit mode and bytes in byte mode. It reaches PDIn only when Submit runs.
    /// </summary>
    public byte PDInLength = 16;
    public bool IsPDInLengthBytes
    {
      get
      {
        return (PDIn & 0x80) == 0x80;
      }
      set
      {
        if (value)
        {
          PDIn |= 0x80;
        }
        else
        {
          PDIn &= 0x7f;
        }
      }
    }
    public bool IsPDOutLengthBytes
    {
      get
      {
        return (PDOut & 0x80) == 0x80;
      }
      set
      {
        if (value)
        {
          PDOut |= 0x80;
        }
        else
        {
          PDOut &= 0x7f;
        }
      }
    }

    public byte PDInLengthBytes
    {
      get
      {
        // Rounds bit lengths up to whole bytes: 0 to 8 bits give 1 and 9 to 16 give 2. Submit uses
        // this for the frame length.
        if (!IsPDInLengthBytes)
        {
          if (PDInLength <= 8) return 1;

          return 2;
        }
        else
        {
          return PDInLength;
        }
      }
    }

    public byte pdInLength
    {
      get { return PDInLength; }
      set { PDInLength = value; }
    }

    public byte PDOutLength = 16;
    public byte PDOutLengthBytes
    {
      get
      {
        if (!IsPDOutLengthBytes)
        {
          if (PDOutLength <= 8) return 1;

          return 2;
        }
        else
        {
          return PDOutLength;
        }
      }
    }

    public byte pdOutLength
    {
      get { return PDOutLength; }
      set { PDOutLength = value; }
    }

    /// <summary>
    /// Submit keeps bits 6-7 when it rewrites the length code, so this flag survives. The exception
    /// is a zero byte length, which clears all of PDIn.
    /// </summary>
    public bool SIOSupport
    {
      get
      {
        return (PDIn & 0x40) == 0x40;
      }
      set
      {
        if (value)
        {
          PDIn |= 0x40;
        }
        else
        {
          PDIn &= 0xbf;
        }
      }
    }

    public IOLRevisionID RevisionID
    {
      get { return revID; }
      set { revID = value; }
    }

    public IOLCycTimeBase MinCycleTimeBase
    {
      get
      {
        return (IOLCycTimeBase)((MinCycleTime >> 6) & 0b11);
      }
      set
      {
        // A value outside the three cases keeps the previous base and add but still writes its
        // code bits. For example, ms04 with multiplier 10 gives 0.4 × 10 + 6.4 = 10.4 ms.
        switch (value)
        {
          case IOLCycTimeBase.ms01: minCycleTimeBase = 0.1; minCycleTimeAdd = 0; break;
          case IOLCycTimeBase.ms04: minCycleTimeBase = 0.4; minCycleTimeAdd = 6.4; break;
          case IOLCycTimeBase.ms16: minCycleTimeBase = 1.6; minCycleTimeAdd = 32; break;
        }
        MinCycleTime &= 0b00111111;
        MinCycleTime |= (byte)(((int)value << 6) & 0b11000000);
      }
    }

    public byte MinCycleTimeMult
    {
      get
      {
        return (byte)(MinCycleTime & 0b00111111);
      }
      set
      {
        if (value > 0x3f) throw new Exception("Min cycle time multiplier can not be more than 63");
        MinCycleTime &= 0b11000000;
        MinCycleTime |= value;
      }
    }

    public PDLengthUnit PDInLengthUnit
    {
      get
      {
        if (!IsPDInLengthBytes) return PDLengthUnit.Bit;
        return PDLengthUnit.Byte;
      }
      set
      {
        IsPDInLengthBytes = value == PDLengthUnit.Byte;
      }
    }

    public PDLengthUnit PDOutLengthUnit
    {
      get
      {
        if (!IsPDOutLengthBytes) return PDLengthUnit.Bit;
        return PDLengthUnit.Byte;
      }
      set
      {
        IsPDOutLengthBytes = value == PDLengthUnit.Byte;
      }
    }

    public object Clone()
    {
      // A shallow copy: the ByteTransferTimeMs and ODSizes arrays are shared with the original.
      return MemberwiseClone();
    }

    /// <summary>
    /// Download all the parameters to the cell
    /// </summary>
    /// <param name="comm"></param>
    public void Download(IProtocolCommunicator comm)
    {
      // The 12-byte layout is: cycle time, M-sequence capability, revision, PDIn, PDOut, vendor ID
      // (2 bytes, high first), device ID (3 bytes, high first), then two zero bytes. PDInLength,
      // PDOutLength and ODSizeOperate reach these bytes only through Submit, so call Submit first.
      List<byte> data = [];
      data.Add(MinCycleTime);
      data.Add(MseqCapability);
      data.Add((byte)revID);
      data.Add(PDIn);
      data.Add(PDOut);
      data.Add((byte)((vendorID >> 8) & 0xFF));
      data.Add((byte)(vendorID & 0xFF));
      data.Add((byte)((deviceID >> 16) & 0xFF));
      data.Add((byte)((deviceID >> 8) & 0xFF));
      data.Add((byte)((deviceID >> 0) & 0xFF));
      data.Add(0);
      data.Add(0);


      comm.writeIQCommPar(IQPar.IQParGenDevSupportedBaudrate, [(byte)this.Baudrate]);
      comm.writeIQCommPar(IQPar.IQParGenDevDirPage, data);
    }


    /// <summary>
    /// Download all the parameters to the cell 
    /// </summary>
    /// <param name="comm"></param>
    /// <param name="vendorId">IO-Link vendor id</param>
    /// <param name="deviceId">IO-Link device id</param>
    public void Download(IProtocolCommunicator comm, ushort vendorId, uint deviceId)
    {
      // Sends the given IDs instead of the stored ones and leaves the fields unchanged. deviceId
      // is not range-checked, so its bits above 23 are dropped.
      List<byte> data = [];
      data.Add(MinCycleTime);
      data.Add(MseqCapability);
      data.Add((byte)revID);
      data.Add(PDIn);
      data.Add(PDOut);
      data.Add((byte)((vendorId >> 8) & 0xFF));
      data.Add((byte)(vendorId & 0xFF));
      data.Add((byte)((deviceId >> 16) & 0xFF));
      data.Add((byte)((deviceId >> 8) & 0xFF));
      data.Add((byte)((deviceId >> 0) & 0xFF));
      data.Add(0);
      data.Add(0);

      comm.writeIQCommPar(IQPar.IQParGenDevSupportedBaudrate, [(byte)this.Baudrate]);
      comm.writeIQCommPar(IQPar.IQParGenDevDirPage, data);
    }

    /// <summary>
    /// Upload all the parameters from the cell
    /// </summary>
    /// <param name="comm"></param>
    public void Upload(IProtocolCommunicator comm)
    {
      List<byte> data;
      // Read supported baudrate
      data = comm.readIQCommPar(IQPar.IQParGenDevSupportedBaudrate);
      Baudrate = (IOLBaudrate)data[0];

      // Read direct parameter page
      data = comm.readIQCommPar(IQPar.IQParGenDevDirPage);

      // Only bytes 0 to 9 of the page are used. This mirrors the Download layout.
      MinCycleTime = data[0];
      MseqCapability = data[1];

      PDIn = data[3];
      PDOut = data[4];

      revID = (IOLRevisionID)data[2];

      vendorID = (ushort)(data[5] * 256 + data[6]);

      deviceID = (uint)(data[7] * 256 * 256 + data[8] * 256 + data[9]);

      // OD codes 2 and 3 match no case, so ODSizeOperate then keeps its previous value.
      switch (MseqCapability >> 1 & 7)
      {
        case 0:
        case 4:
          ODSizeOperate = 1;
          break;
        case 1:
        case 5:
          ODSizeOperate = 2;
          break;
        case 6:
          ODSizeOperate = 8;
          break;
        case 7:
          ODSizeOperate = 32;
          break;
      }

      // In byte mode the length code is the byte count minus 1, the inverse of Submit. For
      // example, PDIn 0x85 gives 6 bytes, and 0x10 gives 16 bits.
      PDInLength = (byte)(PDIn & 0x1F);
      if (IsPDInLengthBytes) PDInLength++;

      PDOutLength = (byte)(PDOut & 0x1F);
      if (IsPDOutLengthBytes) PDOutLength++;

      MstCycleTime = comm.readIQCommPar(IQPar.IQParGenDevMstCycTime)[0];
    }

    /// <summary>
    /// Check real configured min cycle time according IO-Link spec
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void Submit()
    {
      if (IsPDInLengthBytes)
      {
        // 1 or 2 bytes are stored in bit mode as 8 or 16 bits.
        if (PDInLength == 2 || PDInLength == 1)
        {
          IsPDInLengthBytes = false;
          PDInLength = PDInLength == 2 ? (byte)16 : (byte)8;
        }
      }

      if (IsPDInLengthBytes)
      {
        // A zero byte length switches to bit mode and zeroes all of PDIn, including the SIO flag.
        if (PDInLength == 0)
        {
          IsPDInLengthBytes = false;
          PDIn = 0;
        }
        else
        {
          if (PDInLength < 3) throw new Exception("Process data In length in bytes can not be less than 3 bytes");
          if (PDInLength > 32) throw new Exception("Process data In length in bytes can not be more than 32 bytes");
          // Keeps the unit and SIO bits and stores length minus 1, so 32 bytes become 31 and fit
          // the 5-bit field.
          PDIn &= 0b11000000;
          PDIn |= (byte)(PDInLength - 1);
        }
      }
      else
      {
        if (PDInLength > 16) throw new Exception("Process data In length in bits can not be more than 16 bits");
        PDIn &= 0b11000000;
        PDIn |= PDInLength;
      }

      if (IsPDOutLengthBytes)
      {
        if (PDOutLength == 2 || PDOutLength == 1)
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
          if (PDOutLength < 3) throw new Exception("Process data Out length in bytes can not be less than 3 bytes");
          if (PDOutLength > 32) throw new Exception("Process data Out length in bytes can not be more than 32 bytes");
          PDOut &= 0b11000000;
          PDOut |= (byte)(PDOutLength - 1);
        }
      }
      else
      {
        if (PDOutLength > 16) throw new Exception("Process data Out length in bits can not be more than 16 bits");
        PDOut &= 0b11000000;
        PDOut |= PDOutLength;
      }

      byte ODSizeCode;

      if (RevisionID == IOLRevisionID.V10)
      {

        // Revision 1.0 allows only codes 0 and 1. Code 1 is used only for OD size 2 with no
        // process data. Byte-mode process data requires OD size 2 with code 0; otherwise the OD
        // size must be 1.
        ODSizeCode = 0;

        {
          if (ODSizeOperate == 2 && PDInLength == 0 && PDOutLength == 0)
          {
            ODSizeCode = 1;
          }
          else if (ODSizeOperate == 1 || ODSizeOperate == 2)
          {
            if ((PDInLength != 0 && IsPDInLengthBytes) || (PDOutLength != 0 && IsPDOutLengthBytes))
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
          else
          {
            throw new Exception("OD size in operate can be only 1 or 2 for revision 1.0");
          }
        }
      }
      else
      {
        switch (ODSizeOperate)
        {
          case 1:
            // For example, 4 bytes of PD In give 0b100. Two bytes or fewer in both directions give
            // 0.
            ODSizeCode = PDInLengthBytes > 2 || PDOutLengthBytes > 2 ? (byte)0b100 : (byte)0b000;
            break;
          case 2:
            // PDInLengthBytes and PDOutLengthBytes are never 0 in bit mode (0 bits still yields
            // 1), so the raw lengths decide whether both process data lengths are zero.
            ODSizeCode = PDInLength == 0 && PDOutLength == 0 ? (byte)0b001 : (byte)0b101;
            break;
          case 8:
            ODSizeCode = 0b110;
            break;
          case 32:
            ODSizeCode = 0b111;
            break;
          default:
            throw new Exception("On-request data size can be only 1, 2, 8, 32");
        }
      }

      MseqCapability &= 0b11110001;
      // The code goes into bits 1-3. For example, code 0b110 sets 0x0C.
      MseqCapability |= (byte)((ODSizeCode << 1) & 0b00001110);

      //calculate min cycle time
      MinCycleTimeBase = MinCycleTimeBase;
      if (MinCycleTimeBase == IOLCycTimeBase.ms01 && MinCycleTimeMult < 4)
      {
        throw new Exception("Min cycle time can not be less than 0,4 ms");
      }
      // The frame length in bytes times the time per byte, rounded up to 0.1 ms. For example, 2
      // bytes out, OD 1 and 2 bytes in give 9 bytes; 9 × 1000/19200 = 0.469, rounded up to 0.5 ms.
      double minT = (byte)(2 + PDOutLengthBytes + ODSizeOperate + 1 + PDInLengthBytes + 1) * ByteTransferTimeMs[(int)Baudrate];
      minT = Math.Ceiling(minT * 10) / 10;
      // For example, base 0.1 with multiplier 10 gives 1.0 ms, which passes a 0.5 ms minimum.
      if ((minCycleTimeBase * MinCycleTimeMult + minCycleTimeAdd) < minT)
      {
        throw new Exception("Min cycle time is too short for selected configuration. It should be more than " + Math.Round(minT, 1).ToString() + " ms");
      }
    }

    /// <summary>
    /// Helper method to create process data configuration byte
    /// </summary>
    /// <param name="lengthBits">process data octets</param>
    /// <param name="isSIO">SIO mode supported</param>
    /// <returns></returns>
    public static byte PackProcessData2Byte(byte lengthBits, bool isSIO = false)
    {
      byte val = 0;
      // Up to 16 is stored as is. Larger values become whole bytes minus 1 with bit 7 set; for
      // example, 20 gives 3 bytes, so 2 | 0x80 = 0x82.
      if (lengthBits <= 16)
      {
        val = lengthBits;
      }
      else
      {
        val = (byte)(lengthBits / 8);
        if ((lengthBits % 8) != 0)
        {
          val++;
        }
        val--;
        val |= 0b10000000;
      }
      if (isSIO)
      {
        val |= 0x40;
      }

      return val;
    }
  }
}
