namespace iqToolPro.Services;

/// <summary>
/// Where finished IODD packages are kept, looked up by vendor id, device id and revision.
/// </summary>
public interface IIoddCache
{
    /// <summary>
    /// Where the cache keeps its files, for display.
    /// </summary>
    string Location { get; }
    /// <summary>
    /// Null when nothing is cached for this vendor, device and revision.
    /// </summary>
    Task<CachedIodd?> ReadAsync(ushort vendorId, uint deviceId, string revision);
    Task StoreAsync(ushort vendorId, uint deviceId, string revision, byte[] content, string extension = ".zip");
    /// <summary>
    /// Name a package is stored under, which changes with the extension.
    /// </summary>
    string FileName(ushort vendorId, uint deviceId, string revision, string extension = ".zip");
}
