/*
 * Three baud rates whose enum values equal the numeric rates themselves.
 */
namespace galnoria.com.IQCommLib
{
    public enum IQBaudrates
    {
        B115200 = 115200,
        B230400 = 230400,
        B460800 = 460800,
    }
}
