/*
 * Decodes a raw device-information byte block into the gadget's hardware revision, serial number,
 * software variant and interface or mode support flags. The constructor reads fixed offsets from
 * the list, and each flag is tested against one 16-bit option mask.
 */
using System.Text;

namespace galnoria.com.iqCommLib;





public class GadgetInfo
{
  public enum SupportedMode
  {
    Empty = 0x00,
    RS232 = 0x01,
    USB = 0x02,
    Ethernet = 0x04,
    Reserved3 = 0x08,
    Master = 0x10,
    Device = 0x20,
    Monitor = 0x40,
    TGA = 0x80,
    FD = 0x100,
    EMC = 0x200,
    Reserved11 = 0x400,
    Reserved12 = 0x800,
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

  /// <summary>
  /// Needs at least 20 bytes, or GetRange or the indexer throws; offsets 10-11 and 14-17 are never
  /// read.
  /// </summary>
  public GadgetInfo(List<byte> bytes)
  {
    HardwareRevision = new IQVersion(bytes.GetRange(0, 2), 2);

    var sn = bytes.GetRange(2, 8);
    // The serial bytes arrive in reverse order, so the last of the eight becomes the first
    // character.
    sn.Reverse();
    SerialNummer = Encoding.UTF8.GetString(sn.ToArray());

    // Built low byte first: bytes[18]=0x23 and bytes[19]=0x02 give 0x0223, which sets RS232, USB,
    // Device and EMC.
    ushort optionBytes = bytes[18];
    optionBytes |= (ushort)(bytes[19] << 8);
    IsRS232Supported = IsOptionEnabled(SupportedMode.RS232, optionBytes);
    IsUsbSupported = IsOptionEnabled(SupportedMode.USB, optionBytes);
    IsEthernetSupported = IsOptionEnabled(SupportedMode.Ethernet, optionBytes);
    IsMasterSupported = IsOptionEnabled(SupportedMode.Master, optionBytes);
    IsGenericDeviceSupported = IsOptionEnabled(SupportedMode.Device, optionBytes);
    IsMonitorSupported = IsOptionEnabled(SupportedMode.Monitor, optionBytes);
    IsEmcSupported = IsOptionEnabled(SupportedMode.EMC, optionBytes);
    
    // BitConverter reads in the host's byte order, unlike the option mask above, which is
    // assembled explicitly.
    SoftwareVariant = BitConverter.ToUInt16(bytes.GetRange(12, 2).ToArray());

  }

  private bool IsOptionEnabled(SupportedMode mode, ushort mask)
  {
    // True only when every bit of the mode is set in the mask.
    return ((ushort)mode & mask) == (ushort)mode;
  }
}
