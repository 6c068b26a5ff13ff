/*
 * Decodes a cache-mode status reply: byte 0 is the cache mode, byte 1 the error-handling mode, and
 * a byte 2 equal to 1 marks an ISDU in transfer. Fewer than three bytes throw.
 */
namespace galnoria.com.iqCommLib
{
  public struct IsduCachedInfo
  {
    public MST_IsduCacheModeE CachedMode;
    public MST_IsduCacheModeErrorHandlingE ErrorHandlingMode;
    public bool IsIsduInTransfer;

    public IsduCachedInfo(List<byte> data)
    {
      if (data.Count < 3) throw new InvalidOperationException($"Invalid data size for parameter IQParSetIsduCashedMode read: {data.Count}, but should be >= 3");
      CachedMode = (MST_IsduCacheModeE)data[0];
      ErrorHandlingMode = (MST_IsduCacheModeErrorHandlingE)data[1];
      IsIsduInTransfer = (1==data[2]);
    }
  }
}
