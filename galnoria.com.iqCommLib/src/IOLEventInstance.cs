/*
 * Event instance codes 0 to 4, with 0 meaning unknown.
 */
namespace galnoria.com.IQCommLib
{
    public enum IOLEventInstance
    {
        Unknown = 0,
        PL = 1,
        DL = 2,
        AL = 3,
        Application = 4,
    }
}
