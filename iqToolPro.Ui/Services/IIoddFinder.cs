using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Services;

/// <summary>
/// Fetches the IODD archive for a device, identified by vendor, device and revision.
/// </summary>
public interface IIoddFinder
{
    Task<IoddFinderResult> DownloadAsync(
        ushort vendorId, uint deviceId, string? revision, CancellationToken ct = default);

    /// <summary>
    /// Any revision other than V10 is written as "1.1", so a newer revision value would also come
    /// out as "1.1".
    /// </summary>
    static string RevisionText(RevisionId revision) =>
        revision == RevisionId.V10 ? "1.0" : "1.1";
}

public sealed record CachedIodd(byte[] Content, string FileName);

public sealed record IoddFinderResult(
    IoddFinderOutcome Outcome,
    byte[]? Archive = null,
    /// What the non-success cases need to say.
    string? Detail = null)
{
    /// <summary>
    /// A Downloaded outcome with a null or empty archive still counts as a failure, so callers can
    /// check Success alone.
    /// </summary>
    public bool Success => Outcome == IoddFinderOutcome.Downloaded && Archive is { Length: > 0 };
}
