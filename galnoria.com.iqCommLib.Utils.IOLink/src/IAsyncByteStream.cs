using System.Threading.Tasks;

namespace galnoria.com.iqCommLib.Utils.IOLink
{
    /// <summary>
    /// Cancellation-free async byte exchange used by the IO-Link wire drivers.
    /// </summary>
    public interface IAsyncByteStream
    {
        /// <summary>Discards any stale buffered input.</summary>
        public Task DiscardInputAsync();

        /// <summary>Writes the whole buffer to the wire.</summary>
        public Task WriteAsync(byte[] data);

        /// <summary>Reads exactly <paramref name="count"/> bytes, throwing when
        /// <paramref name="timeoutMs"/> elapses without a complete buffer.</summary>
        public Task<byte[]> ReadExactAsync(int count, int timeoutMs);
    }
}
