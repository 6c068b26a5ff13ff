/*
 * Holds one ISDU request: index, subindex and optional data bytes, fixed after construction.
 */
namespace galnoria.com.iqCommLib.DataTypes
{
  public class IsduObject
  {
    public ushort Index { get; init; }
    public byte Subindex { get; init; }
    public List<byte>? Data { get; init; }
    public IsduObject(ushort index, byte subindex, List<byte>? data = default)
    {
      this.Index = index;
      this.Subindex = subindex;
      this.Data = data;
    }
  }
}
