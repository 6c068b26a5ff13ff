/*
 * Decodes a device-info byte block. Bytes 0 and 1 give the hardware revision, bytes 2 to 9,
 * reversed and decoded as UTF-8, give the serial number, and bytes 12 and 13 give the software
 * variant. A 16-bit mask built from bytes 18 and 19 sets one support flag per SupportedMode bit.
 * Fewer than 20 bytes make GetRange or the indexer throw.
 */
using System.Text;

namespace galnoria.com.iqCommLib
{
  public class GadgetInfo
  {
    public enum SupportedMode
    {
      Empty = 0,
      RS232 = 1,
      USB = 2,
      Ethernet = 4,
      Reserved3 = 8,
      Master = 0x10,
      Device = 0x20,
      Monitor = 0x40,
      TGA = 0x80,
      FD = 0x100,
      EMC = 0x200,
      Reserved11 = 0x400,
      Reserved12 = 0x800
    }

    public IQVersion HardwareRevision { get; private set; }
    public string SerialNummer { get; private set; }
    public ushort SoftwareVariant { get; private set; }
    public bool IsRS232Supported { get; private set; }
    public bool IsUsbSupported { get; private set; }
    public bool IsEthernetSupported { get; private set; }
    public bool IsMasterSupported { get; private set; }
    public bool IsGenericDeviceSupported { get; private set; }
    public bool IsMonitorSupported { get; private set; }
    public bool IsEmcSupported { get; private set; }
    public GadgetInfo(List<byte> bytes)
    {
      HardwareRevision = new IQVersion(bytes.GetRange(0, 2), 2);

      // ser nr is read MSB first
      var l = bytes.GetRange(2, 8);
      // The serial number is stored with its last character first, so stored "4321" reads "1234".
      l.Reverse();
      SerialNummer = Encoding.UTF8.GetString(l.ToArray());

      // swap bytes in supported modes bytes
      ushort mask = bytes[18];
      // bytes[18] is the low byte and bytes[19] the high byte, so 0x12 then 0x01 gives 0x0112,
      // which sets the USB, Master and FD bits.
      mask |= (ushort)(bytes[19] << 8);
      IsRS232Supported = IsOptionEnabled(SupportedMode.RS232, mask);
      IsUsbSupported = IsOptionEnabled(SupportedMode.USB, mask);
      IsEthernetSupported = IsOptionEnabled(SupportedMode.Ethernet, mask);
      IsMasterSupported = IsOptionEnabled(SupportedMode.Master, mask);
      IsGenericDeviceSupported = IsOptionEnabled(SupportedMode.Device, mask);
      IsMonitorSupported = IsOptionEnabled(SupportedMode.Monitor, mask);
      IsEmcSupported = IsOptionEnabled(SupportedMode.EMC, mask);

      SoftwareVariant = BitConverter.ToUInt16(bytes.GetRange(12, 2).ToArray());
    }
    private bool IsOptionEnabled(SupportedMode mode, ushort mask)
    {
      // Every bit of the mode must be set in the mask for the option to count as enabled.
      return ((ushort)mode & mask) == (ushort)mode;
    }
  }
}
