namespace galnoria.com.iqCommLib.FastProcessing.IsduBuffering;

/// <summary>
/// Isdu buffering Response.
/// When error occurs it is set to true.
/// </summary>
public class ResponseObject
{
    /// <summary>
    /// Enable it when Data value contains an error code.
    /// </summary>
    public bool IsErrornous { get; init; }
    /// <summary>
    /// Must contain the transaction Id provided by the request,
    /// used in identifying responses with requests.
    /// </summary>
    public byte TransactionId { get; init; }
    /// <summary>
    /// Can be Data or ErrorType
    /// </summary>
    public byte[]? Data { get; init; }

    /// <summary>
    /// Successfull response
    /// </summary>
    /// <param name="data">Spanned byte array where decoding starts from</param>
    /// <param name="indent">Indent from the beginning of the data.</param>
    public ResponseObject(ReadOnlySpan<byte> data, int indent)
    {        
        // This checks the total span length, not the bytes that remain after indent.
        ArgumentOutOfRangeException.ThrowIfLessThan(data.Length, 2);

        // Bit 7 is the error flag and bits 0..6 are the transaction id. Example: 0x85 is an error
        // for transaction 5.
        TransactionId = (byte)(data[indent] & 0x7F);
        IsErrornous = (data[indent] & 0x80) != 0;
        // A length of 0 leaves Data null, and callers treat that as a two-byte record.
        var length = data[indent + 1];
        if (length > 0)
        {
            if ((data.Length - indent) < length)
            {
                throw new InvalidOperationException($"Response length is invalid, expected minimun:{length}, but: {data.Length - indent}");
            }
            var s = indent + 2;
            var count = (indent + 2 + length) - s;
            // Slice throws ArgumentOutOfRangeException when fewer than length bytes follow the two
            // header bytes.
            Data = data.Slice(s, count).ToArray();
        }
        
        if (IsErrornous)
        {
            // An error record must carry exactly 2 bytes, which Error reads as one big-endian
            // value.
            ArgumentOutOfRangeException.ThrowIfNotEqual((int)length, 2, nameof(length));
        }
    }
    /// <summary>
    /// Error response.
    /// </summary>
    /// <param name="transactionId">Related transaction.</param>
    /// <param name="errorCode">Error value.</param>
    public ResponseObject(byte transactionId, byte errorCode)
    {
        TransactionId = transactionId;
        IsErrornous = true;
        // Same shape as a decoded error record. Example: errorCode 0x11 gives Error 0x8011.
        Data = [0x80, errorCode];
    }
    
    /// <summary>
    /// Error  from Data field.
    /// </summary>
    public ushort Error => 
        BitConverter.ToUInt16(Data!.Reverse().ToArray());
}
/// <summary>
/// Response
/// </summary>
public class IsduBufferingResponse
{
    /// <summary>
    /// Values of the leading request result byte.
    /// </summary>
    public const byte SuccessfullRequestResult = 0x00;
    public const byte InputBufferIsFullRequestResult = 0x01;
    public const byte OutputBufferIsFullRequestResult = 0x02;
    
    /// <summary>
    /// 1 - Input buffer is full, 2 - Output buffer is full
    /// </summary>
    public byte RequestResult { get;  init; }

    /// <summary>
    /// Decoded isdu responses.
    /// </summary>
    public List<ResponseObject> Isdus { get; private set; } = new();

    public IsduBufferingResponse(ReadOnlySpan<byte> data)
    {
        // An empty span throws IndexOutOfRangeException here. A one-byte span yields no records.
        RequestResult = data[0];
        if (data.Length > 1)
        {
            // Each record takes 2 header bytes plus its data. Example: [00, 05, 02, AA, BB, 86,
            // 02, 80, 11] gives transaction 5 with AA BB, then an error for transaction 6 with
            // code 0x8011.
            for (int i = 1; i < data.Length;)
            {
                var responds = new ResponseObject(data, i);
                Isdus.Add(responds);
                // transaction, length
                i += 2;
                if (responds.Data != null)
                    i += responds.Data.Length;
            }
        }
    }
}
