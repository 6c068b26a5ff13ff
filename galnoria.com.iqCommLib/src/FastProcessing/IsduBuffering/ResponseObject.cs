using galnoria.com.iqCommLib.DataTypes;

namespace galnoria.com.iqCommLib.FastProcessing.IsduBuffering
{
    /// <summary>
    /// Response object defined as a member of IsduBufferingResponse Isdus list
    /// </summary>
    public class ResponseObject
    {
        /// <summary>
        /// True if response contains error
        /// </summary>
        public bool IsErrornous { get; init; }

        /// <summary>
        /// Request ID
        /// </summary>
        public byte TransactionId { get; init; }

        /// <summary>
        /// Response data without TransactionId nad Length
        /// </summary>
        public byte[] Data { get; init; }

        /// <summary>
        /// Creates response object
        /// </summary>
        /// <param name="data"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public ResponseObject(ReadOnlySpan<byte> data, int indent)
        {
            // The check covers the whole buffer, not the bytes left after indent.
            ArgumentOutOfRangeException.ThrowIfLessThan(data.Length, 2);

            // Bit 7 of the first byte is the error flag and the low 7 bits are the transaction id.
            TransactionId = (byte)(data[indent] & 0x7F);
            IsErrornous = (data[indent] & 0x80) != 0;

            var length = data[indent + 1];
            // With length 0, Data stays null; callers and the offset walk must allow for that.
            if (length > 0)
            {
                // The bound counts the two header bytes as part of the remaining data, so an
                // overlong length can still throw on the Slice below.
                if (length > data.Length - indent)
                    throw new InvalidOperationException($"Response length is invalid, expected minimun:{length}, but: {data.Length - indent}");

                var dataLength = (indent + 2 + length) - (indent + 2);

                Data = data.Slice(indent + 2, dataLength).ToArray();
            }

            // An error entry must carry exactly two bytes, which Error reads as a code.
            if (IsErrornous)
                ArgumentOutOfRangeException.ThrowIfNotEqual(length, 2, nameof(length));
        }

        /// <summary>
        /// Create error response
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="errorCode"></param>
        public ResponseObject(byte transactionId, byte errorCode)
        {
            TransactionId = transactionId;
            IsErrornous = true;
            // Created errors store 0x80 and the code, so Error reads as 0x80 << 8 | code.
            Data = new byte[] { 0x80, errorCode };
        }

        public ushort Error
        {
            get
            {
                // The bytes are reversed before BitConverter, so on little-endian machines {0x80,
                // 0x11} gives 0x8011; this throws when Data is null.
                return BitConverter.ToUInt16(Data.Reverse().ToArray());
            }
        }
    }

    public class IsduBufferingResponse
    {
        public const byte SuccessfullRequestResult = 0;
        public const byte InputBufferIsFullRequestResult = 1;
        public const byte OutputBufferIsFullRequestResult = 2;

        public byte RequestResult { get; init; }

        /// <summary>
        /// Successful/Error/Check responses 
        /// </summary>
        public List<ResponseObject> Isdus { get; private set; } = new List<ResponseObject>();

        /// <summary>
        /// Creates ObjectIsduBufferingResponse object
        /// </summary>
        /// <param name="data"></param>
        public IsduBufferingResponse(ReadOnlySpan<byte> data)
        {
            // The first byte is the overall request result; an empty span throws here.
            RequestResult = data[0];

            if (data.Length > 1)
            {
                var indent = 1;
                // Entries are read back to back; each one moves the offset by two header bytes
                // plus its data length.
                while (indent < data.Length)
                {
                    var responseObject = new ResponseObject(data, indent);
                    Isdus.Add(responseObject);

                    //TransactionId + Length
                    indent += 2;

                    //data
                    if (responseObject.Data != null)
                        indent += responseObject.Data.Length;
                }
            }
        }
    }
}
