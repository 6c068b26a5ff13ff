/*
 * Stores packages through the app's IIoddCache in a fresh temporary folder and reads them back by
 * vendor, device and IO-Link revision, checking the stored file's name and bytes and that another
 * revision or device finds nothing.
 */
using iqToolPro.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Iodd.Tests;

/// <summary>The app's download cache.</summary>
public class CacheTests
{
    [Fact]
    public async Task APackageIsFoundByVendorDeviceAndRevision_TheNewerFileWinning()
    {
        await using var app = IoddApp.Start(new() { ["Iodd:CacheFolder"] = IoddApp.NewFolder() });
        var cache = app.Services.GetRequiredService<IIoddCache>();

        await cache.StoreAsync(888, 66051, "1.1", [1, 2, 3]);
        var zip = await cache.ReadAsync(888, 66051, "1.1");
        // The same key stored again with the .xml extension is what the next read returns, under a
        // name ending in .xml.
        await cache.StoreAsync(888, 66051, "1.1", [4, 5], ".xml");
        var xml = await cache.ReadAsync(888, 66051, "1.1");

        Assert.Equal([1, 2, 3], zip?.Content);
        Assert.Equal("888-66051-1.1.zip", zip?.FileName);
        Assert.Equal([4, 5], xml?.Content);
        Assert.Equal("888-66051-1.1.xml", xml?.FileName);
        // Revision 1.0 and device 66052 were never stored, so both reads give null.
        Assert.Null(await cache.ReadAsync(888, 66051, "1.0"));
        Assert.Null(await cache.ReadAsync(888, 66052, "1.1"));
    }
}
