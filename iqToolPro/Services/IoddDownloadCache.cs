namespace iqToolPro.Services;

/// <summary>
/// IODD packages on disk, one file per vendor, device and revision, in the folder of the setting
/// Iodd:CacheFolder (by default IoddCache beside the application's files).
/// </summary>
public sealed class IoddDownloadCache : IIoddCache
{
    public IoddDownloadCache(IConfiguration configuration)
    {
        string? folder = configuration["Iodd:CacheFolder"];
        Location = string.IsNullOrWhiteSpace(folder) ? Path.Combine(AppContext.BaseDirectory, "IoddCache") : folder;
    }

    public string Location { get; }

    public string FileName(ushort vendorId, uint deviceId, string revision, string extension = ".zip") =>
        $"{vendorId}-{deviceId}-{revision}{extension}";

    // A package may be held as a zip (downloaded) or as XML (an uploaded file); the newer one wins.
    public async Task<CachedIodd?> ReadAsync(ushort vendorId, uint deviceId, string revision)
    {
        var file = new[] { ".zip", ".xml" }
            .Select(extension => new FileInfo(Path.Combine(Location, FileName(vendorId, deviceId, revision, extension))))
            .Where(info => info.Exists)
            .MaxBy(info => info.LastWriteTimeUtc);
        return file is null ? null : new CachedIodd(await File.ReadAllBytesAsync(file.FullName), file.Name);
    }

    public async Task StoreAsync(ushort vendorId, uint deviceId, string revision, byte[] content, string extension = ".zip")
    {
        Directory.CreateDirectory(Location);
        await File.WriteAllBytesAsync(Path.Combine(Location, FileName(vendorId, deviceId, revision, extension)), content);
    }
}
