/*
 * Three selectable values named COM1 to COM3, numbered 0 to 2.
 */
namespace galnoria.com.IQCommLib
{
    public enum IOLCommBaudrate
    {
        COM1 = 0,
        COM2 = 1,
        COM3 = 2,
    }
}
