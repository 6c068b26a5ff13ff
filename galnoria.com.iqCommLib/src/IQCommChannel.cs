/*
 * Channel codes in the top two bits of a byte; 0 marks an error.
 */
namespace galnoria.com.IQCommLib
{
    public enum IQCommChannel
    {
        Error = 0x00,
        IOLink = 0x40,
        IQInterface = 0xC0
    }
}
