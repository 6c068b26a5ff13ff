/*
 * OD request kinds 0 to 3: write and read, each with an error variant.
 */
namespace galnoria.com.IQCommLib
{
    public enum IQODReqType
    {
        Write = 0,
        WriteErr = 1,
        Read = 2,
        ReadErr = 3,
    }
}
