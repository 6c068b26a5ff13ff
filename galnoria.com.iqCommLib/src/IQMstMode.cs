/*
 * Master modes 0 to 5; Auto at 3 has no matching IQMstState value.
 */
namespace galnoria.com.IQCommLib
{
    public enum IQMstMode
    {
        Inactive = 0,
        DO = 1,
        DI = 2,
        Auto = 3,
        Preoperate = 4,
        Operate = 5,
    }
}
