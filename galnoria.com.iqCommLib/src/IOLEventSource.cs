/*
 * Event source flag: bit 3 set for local, clear for remote.
 */
namespace galnoria.com.IQCommLib
{
    public enum IOLEventSource
    {
        Remote = 0x00,
        Local = 0x08,
    }
}
