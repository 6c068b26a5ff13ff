using System.IO;

namespace galnoria.com.braroLia.Library;

/// <summary>
/// A catalog entry for a stored IODD file, identified by vendor + device ID.
/// </summary>
public sealed record IoddLibraryEntry(
    ushort VendorId,
    uint DeviceId,
    string FilePath)
{
    /// <summary>
    /// Optional display data; identity is VendorId plus DeviceId only.
    /// </summary>
    public string? VendorName { get; init; }

    /// <summary>
    /// Null when the description file gives no product ID.
    /// </summary>
    public string? ProductId { get; init; }

    /// <summary>
    /// Derived on each read, so it always matches FilePath; a path ending in a separator gives an
    /// empty name.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
}
