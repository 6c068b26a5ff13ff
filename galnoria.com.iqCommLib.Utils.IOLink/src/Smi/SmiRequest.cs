using galnoria.com.iqCommLib.Utils.IOLink;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>Immutable buildable SMI request passed from the public client to the transport.</summary>
    /// <param name="PortNumber">0 = master port; otherwise the number of the device port.</param>
    /// <param name="Expected">Expected ArgBlockID of the response.</param>
    /// <param name="ArgBlock">Serialized ArgBlock bytes (ArgBlockID + content).</param>
    public readonly record struct SmiRequest(
        byte PortNumber,
        ArgBlockId Expected,
        byte[] ArgBlock
    );
}
