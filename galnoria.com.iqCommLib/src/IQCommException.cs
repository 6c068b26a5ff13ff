/*
 * Exception carrying an optional 16-bit protocol error code, which stays zero when a constructor
 * without one is used.
 */
namespace galnoria.com.IQCommLib;

public class IQCommException : Exception
{
    public ushort ErrCode;
    public IQCommException() { }

    public IQCommException(string message) : base(message) { }

    public IQCommException(ushort errCode, string message) : base(message)
    {
        ErrCode = errCode;
    }
}
