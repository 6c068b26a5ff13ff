using galnoria.com.iqCommLib.DataTypes;

namespace galnoria.com.iqCommLib.FastProcessing.IsduBuffering;

/// <summary>
/// Read-only class that describes Isdu object (Index, Subindex, Data).
/// </summary>
public class RequestObject : IsduObject
{
    /// <summary>
    /// Unique id to track request.
    /// Separate up to 7 bits to the transaction Id.
    /// </summary>
    public uint UniqueId { get; init; }
    /// <summary>
    /// 7-bits of the received transaction id
    /// </summary>
    public byte TransactionId { get; private set; }

    /// <summary>
    /// Read-write access to the isdu object.
    /// Defines unique id by transaction id field.
    /// </summary>
    /// <param name="uniqueId">unique id to track request.</param>
    /// <param name="index">Isdu index.</param>
    /// <param name="subindex">Isdu subindex.</param>
    /// <param name="data">Isdu Data</param>
    public RequestObject(uint uniqueId, ushort index, byte subindex, List<byte>? data) : base(index, subindex, data)
    {
        // Only the low 7 bits go on the wire, because bit 7 of the response byte is the error
        // flag. Example: 0x1234 becomes 0x34, and 0x80 becomes 0x00.
        UniqueId = uniqueId;
        TransactionId = (byte)(uniqueId & 0x07F);
    }
    
    /// <summary>
    /// Read only access to the IsduObject.
    /// </summary>
    /// <param name="uniqueId">unique id to track request.</param>
    /// <param name="index">Isdu index.</param>
    /// <param name="subindex">Isdu subindex.</param>
    public RequestObject(uint uniqueId, ushort index, byte subindex) : this(uniqueId, index, subindex, null)
    {
    }

    /// <summary>
    /// Read-only answer of the device in case checkresult failure.
    /// </summary>
    /// <param name="uniqueId">Unique id to check.</param>
    /// <param name="isduObject">Isdu object.</param>
    public RequestObject(uint uniqueId, IsduObject isduObject) : this(uniqueId, isduObject.Index, isduObject.Subindex, isduObject.Data) { }

    /// <summary>
    /// Represent of CheckResult failure
    /// </summary>
    /// <returns></returns>
    public static RequestObject CheckResult()
    {
        // 0x80 lies outside the 0..0x7F range the constructor produces, so it never equals a
        // masked request id. The initializer overrides the masked value 0x00.
        uint uniqueId = 0x80;
        return new RequestObject(uniqueId, 0xFFFF, 0xFF) { TransactionId = (byte)uniqueId };
    }
}

public static class RequestCreator
{
    /// <summary>
    /// Method to serialize multiple IsduObjects into byte array.
    /// </summary>
    /// <param name="isdus">Enumerable list of IsduObjects.</param>
    /// <returns>Returns a byte array for isdu buffering process.</returns>
    public static byte[] ToArray(ReadOnlySpan<RequestObject> isdus)
    {
        // Each request is framed as [transaction id][index high][index
        // low][subindex][length][data]. Example: id 5, index 0x43BE, subindex 0 with data AA BB
        // gives 05 43 BE 00 02 AA BB.
        var list = new List<byte>();
        foreach (var isdu in isdus)
        {
            list.Add(isdu.TransactionId);
            list.Add((byte)((isdu.Index >> 8) & 0xFF));
            list.Add((byte)(isdu.Index & 0xFF));
            list.Add(isdu.Subindex);
            if (isdu.Data is { Count: > 0 })
            {
                // The length is a single byte, so Data must hold at most 255 bytes to be framed
                // whole.
                list.Add((byte)isdu.Data.Count);
                list.AddRange(isdu.Data);
            }
            else
            {
                // This is a reasoned decision to make 0x00 result as 0x00 instead of 0x00 00
                // If data is 0x00 00, then validation of fails, as 0x00 00 and 0x00 is 
                // two different data lenghts.
                list.Add((byte)0x00);
            }
        }
        return list.ToArray();
    }

}
