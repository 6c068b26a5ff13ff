/*
 * Asynchronous byte-stream contract: clear pending input, write bytes, and read an exact count
 * within a timeout.
 */
using System.Threading.Tasks;

namespace galnoria.com.iqCommLib.iqLink_G06;

public interface IAsyncByteStream
{
    Task DiscardInputAsync();
    Task WriteAsync(byte[] data);
    Task<byte[]> ReadExactAsync(int count, int timeoutMs);
}
