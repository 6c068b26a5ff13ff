/*
 * Event type values held in bits 4 and 5 of a byte.
 */
namespace galnoria.com.IQCommLib
{
    public enum IOLEventType
    {
        Reserved = 0x00,
        Notification = 0x10,
        Warning = 0x20,
        Error = 0x30,
    }
}
