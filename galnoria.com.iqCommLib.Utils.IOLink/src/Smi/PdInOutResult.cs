namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>Result of reading both input and output PD data
    /// (<c>GetPDInOut</c>).</summary>
    public sealed record PdInOutResult(
        byte Pqi,
        byte OutputEnable,
        byte[] InputData,
        byte[] OutputData);
}
