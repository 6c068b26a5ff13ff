/*
 * Decodes a read of the ISDU cached-mode parameter: byte 0 is the cache mode, byte 1 the error
 * handling, and byte 2 equal to 1 means an ISDU is in transfer.
 */
namespace galnoria.com.iqCommLib;



public struct IsduCachedInfo
{
  public MST_IsduCacheModeE CachedMode;
  public MST_IsduCacheModeErrorHandlingE ErrorHandlingMode;
  public bool IsIsduInTransfer;

  public IsduCachedInfo(List<byte> data)
  {
    if (data.Count < 3)
    {
      throw new InvalidOperationException($"Invalid data size for parameter IQParSetIsduCashedMode read: {data.Count}, but should be >= 3");
    }

    CachedMode = (MST_IsduCacheModeE)data[0];

    ErrorHandlingMode = (MST_IsduCacheModeErrorHandlingE)data[1];

    IsIsduInTransfer = (data[2] == 0x01);
  }
}
