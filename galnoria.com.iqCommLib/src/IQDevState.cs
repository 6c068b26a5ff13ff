/*
 * Device states numbered 0 to 4, from inactive up to operate.
 */
namespace galnoria.com.IQCommLib
{
    public enum IQDevState
    {
        Inactive = 0,
        SIO = 1,
        Startup = 2,
        Preoperate = 3,
        Operate = 4
    }
}
