namespace galnoria.com.IQCommLib;

/// <summary>
/// Event arguments raised when the legacy polling loop has successfully read
/// MstStatus plus event data, or has failed partway through.
/// </summary>
public sealed class LegacyEventsReadEventArgs : EventArgs
{
    /// <param name="replies">
    /// Raw reply per Get_Event command issued during polling.
    /// </param>
    /// <param name="error">
    /// The exception that interrupted the loop, or <see langword="null"/> when the
    /// loop ended normally.
    /// </param>
    public LegacyEventsReadEventArgs(IReadOnlyList<List<byte>> replies, Exception? error)
    {
        Replies = replies;
        Error = error;
    }

    /// <summary>
    /// Replies read before any failure, in issue order. May be empty.
    /// </summary>
    public IReadOnlyList<List<byte>> Replies { get; }

    /// <summary>
    /// When non-null, Replies holds only the reads that succeeded before it.
    /// </summary>
    public Exception? Error { get; }
}
