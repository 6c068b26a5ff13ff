using System.IO;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// <para>
/// Identifies an IODD by VendorID, DeviceID, version and file name.
/// </para>
/// <para>
/// The file name is part of the key because an IODD is a file the user chooses, and two files can carry the same IDs and still differ.
/// </para>
/// </summary>
public sealed record IoddKey(ushort VendorId, uint DeviceId, string? Version, string? File)
{
    /// <summary>
    /// <para>
    /// A resolved IODD is the document itself, so the version and the file name come out of it.
    /// </para>
    /// <para>
    /// The file name is compared in lower case, because file systems ignore the case of a name.
    /// </para>
    /// </summary>
    public static IoddKey? Of(ResolvedDevice? device) =>
        device is null
            ? null
            : new IoddKey(device.Identity.VendorId, device.Identity.DeviceId,
                          device.DocumentInfo.Version,
                          device.SourcePath is { } source
                              ? Path.GetFileName(source).ToLowerInvariant()
                              : null);
}
