/*
 * Event mode values occupying the top two bits of a byte.
 */
namespace galnoria.com.IQCommLib
{
    public enum IOLEventMode
    {
        Reserved = 0x00,
        SingleShot = 0x40,
        Disappears = 0x80,
        Appears = 0xC0,
    }
}
