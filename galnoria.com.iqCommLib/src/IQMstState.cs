/*
 * Master states 0 to 5, matching IQMstMode except 3, CheckFault.
 */
namespace galnoria.com.IQCommLib
{
    public enum IQMstState
    {
        Inactive = 0,
        DO = 1,
        DI = 2,
        CheckFault = 3,
        Preoperate = 4,
        Operate = 5,
    }
}
