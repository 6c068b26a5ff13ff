/*
 * Sync and async transport contracts that exchange a client's request bytes for reply bytes;
 * EventsPending is false unless an implementation overrides it.
 */
namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

public interface ISmiTransport
{
    byte[] SendAndReceive(byte clientId, byte[] argBlock);

    bool EventsPending => false;
}

public interface IAsyncSmiTransport
{
    Task<byte[]> SendAndReceiveAsync(byte clientId, byte[] context, CancellationToken ct);

    bool EventsPending => false;
}
