/*
 * Three cache levels: disabled as 0, then level 1 and 2.
 */
namespace galnoria.com.IQCommLib.BLOB
{
    public enum IsduCacheLevel
    {
        Disable = 0x00,
        Level1 = 0x01,
        Level2 = 0x02,
    }
}
