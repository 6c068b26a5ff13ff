namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Async counterpart to <see cref="ISmiTransport"/>.
/// </summary>
public interface IAsyncSmiTransport
{
    /// <summary>
    /// Takes the full request context and returns the full response context, which
    /// ParseResponseContext then splits.
    /// </summary>
    Task<byte[]> SendAndReceiveAsync(byte clientId, byte[] context, CancellationToken ct);
}
