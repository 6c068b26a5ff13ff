namespace galnoria.com.braroLia.Codec;

/// <summary>
/// Raised when a value cannot be encoded or decoded against the data type that describes it.
/// </summary>
public sealed class IoddCodecException : Exception
{
    public IoddCodecException(string message) : base(message)
    {
    }

    public IoddCodecException(string message, Exception inner) : base(message, inner)
    {
    }
}
