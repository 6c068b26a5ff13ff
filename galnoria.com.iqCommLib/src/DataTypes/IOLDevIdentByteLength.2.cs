/*
 * Fixed byte lengths of device identification fields, kept as shared static values.
 */
namespace galnoria.com.iqCommLib.DataTypes
{
	public static class IOLDevIdentByteLength
	{
		public static readonly int DeviceID = 3;
		public static readonly int FunctionID = 2;
		public static readonly int VendorID = 2;
		public static readonly int SerialNumber = 16;
	}
}
