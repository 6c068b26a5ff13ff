/*
 * Builds buffered ISDU requests and packs a span of them into one byte stream. Each request takes
 * a 7-bit transaction ID from its unique ID, and ToArray writes per request that ID, the
 * big-endian index, the subindex, a length byte and the data.
 */
using galnoria.com.iqCommLib.DataTypes;

namespace galnoria.com.iqCommLib.FastProcessing.IsduBuffering
{
    public class RequestObject : IsduObject
    {
        public uint UniqueId { get; init; }
        public byte TransactionId { get; private set; }

        public RequestObject(uint uniqueId, ushort index, byte subindex, List<byte> data) : base(index, subindex, data)
        {
            UniqueId = uniqueId;
            // Keeps only the low 7 bits, so unique IDs 0x05 and 0x85 both give transaction 5.
            TransactionId = (byte)(uniqueId & 0x7F);
        }

        public RequestObject(uint uniqueId, ushort index, byte subindex) : this(uniqueId, index, subindex, null)
        { }

        public RequestObject(uint uniqueId, IsduObject isduObject) : this(uniqueId, isduObject.Index, isduObject.Subindex, isduObject.Data)
        { }

        public static RequestObject CheckResult()
        {
            var uniqueId = (uint)0x80;
            // The initializer replaces the 7-bit value with 0x80, a top-bit ID that no constructor
            // can produce.
            return new RequestObject(uniqueId, 0xFFFF, 0xFF) { TransactionId = (byte)uniqueId };
        }
    }

    public static class RequestCreator
    {
        /// <summary>
        /// Converts array of IsduObject into a byte array
        /// </summary>
        /// <param name="isdus"></param>
        /// <returns></returns>
        public static byte[] ToArray(ReadOnlySpan<RequestObject> isdus)
        {
            var isduList = new List<byte>();
            foreach (var isdu in isdus)
            {
                isduList.Add(isdu.TransactionId);
                // Index goes high byte first: 0x1234 is written as 0x12, then 0x34.
                isduList.Add((byte)((isdu.Index >> 8) & 0xFF));
                isduList.Add((byte)(isdu.Index & 0xFF));
                isduList.Add(isdu.Subindex);
                if (isdu.Data != null && isdu.Data.Count > 0)
                {
                    isduList.Add((byte)(isdu.Data.Count));
                    isduList.AddRange(isdu.Data);
                }
                else
                {
                    // Null or empty data is written as a zero length byte with no payload.
                    isduList.Add(0);
                }
            }

            return isduList.ToArray();
        }
    }
}
