namespace galnoria.com.iqCommLib.Utils.IOLink;
using System.Threading.Tasks;

/// <summary>
/// Async counterpart to <see cref="ISerialPort"/>.
/// </summary>
public interface IAsyncByteStream
{
    /// <summary>
    /// Presumably used to drop stale bytes before a request so an old reply is not taken as the new
    /// one.
    /// </summary>
    Task DiscardInputAsync();
    Task WriteAsync(byte[] data);
    /// <summary>
    /// Returns exactly count bytes or fails once timeoutMs has passed.
    /// </summary>
    Task<byte[]> ReadExactAsync(int count, int timeoutMs);
}
