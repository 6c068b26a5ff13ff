/*
 * Fixed byte lengths of the device identification fields: 3 for the device ID, 2 each for the
 * function and vendor IDs, and 16 for the serial number.
 */
using System.Security.Principal;

namespace galnoria.com.iqCommLib.DataTypes
{
    public static class IOLDevIdentByteLength
    {
        public static readonly int DeviceID = 0x3;
        public static readonly int FunctionID = 0x2;
        public static readonly int VendorID = 0x2;
        public static readonly int SerialNumber = 0x10;
    }

}
