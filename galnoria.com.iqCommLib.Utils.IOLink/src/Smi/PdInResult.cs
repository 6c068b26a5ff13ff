namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>Result value for the SMI service <c>GetPDIn</c>.</summary>
    public sealed record PdInResult(byte Pqi, byte[] InputData);
}
