namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

/// <summary>
/// payload-in/payload-out transport
/// </summary>
public interface ISmiTransport
{
    /// <summary>
    /// Send SMIRequest with the given payload content (argument block only; caller adds the Client ID etc),
    /// Wait and collect the matching SMIResponse payload.
    /// Implementation takes care of length prefix management.
    /// </summary>
    /// <param name="clientId"></param>
    /// <param name="argBlock"></param>
    /// <returns></returns>
    byte[] SendAndReceive(byte clientId, byte[] argBlock);
}
