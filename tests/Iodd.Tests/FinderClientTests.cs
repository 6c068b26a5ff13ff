/*
 * Starts the app with finder settings that point at a local Portal and checks what
 * IIoddFinder.DownloadAsync returns for device 888/66051 at revision 1.1. The cases are a
 * successful download, HTTP error statuses, an empty driver list, a wrong or missing key, and a
 * silent or closed server, and the tests also check which requests reached the server.
 */
using System.Net;
using iqToolPro.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Iodd.Tests;

/// <summary>The app's IODDfinder client, as Program wires it, against a local server in the portal's place.</summary>
public class FinderClientTests
{
    /// <summary>
    /// Each call starts and disposes its own app, so the finder is built fresh from these settings.
    /// The timeout travels as a string because in-memory configuration values are strings.
    /// </summary>
    private static async Task<IoddFinderResult> DownloadAsync(string url, string? key, string timeoutSeconds = "10")
    {
        await using var app = IoddApp.Start(new()
        {
            ["Iodd:FinderBaseUrl"] = url, ["Iodd:FinderKey"] = key, ["Iodd:FinderTimeoutSeconds"] = timeoutSeconds,
        });
        return await app.Services.GetRequiredService<IIoddFinder>().DownloadAsync(888, 66051, "1.1");
    }

    [Fact]
    public async Task TheNewestDriverIsDownloadedWithTheKey()
    {
        var zip = IoddApp.Zip(IoddApp.DeviceIodd);
        using var portal = new Portal(zip);

        var result = await DownloadAsync(portal.Url, Portal.Key);

        Assert.Equal(IoddFinderOutcome.Downloaded, result.Outcome);
        Assert.Equal(zip, result.Archive);
        // The portal saw two requests: the driver list, then the zip of ioddId 2, the entry with
        // the later release date.
        Assert.Equal(["/api/drivers?vendorId=888&deviceId=66051&ioLinkRev=1.1", "/api/vendors/888/iodds/2/files/zip/rated"], portal.Requests);
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, IoddFinderOutcome.NotPublished)]
    [InlineData(HttpStatusCode.TooManyRequests, IoddFinderOutcome.Refused)]
    [InlineData(HttpStatusCode.InternalServerError, IoddFinderOutcome.Refused)]
    public async Task ThePortalsStatusIsTheOutcome(HttpStatusCode status, IoddFinderOutcome outcome)
    {
        // The portal checks the key before it applies the status, so this download gets the given
        // status already on its first, driver-list request.
        using var portal = new Portal(IoddApp.Zip(IoddApp.DeviceIodd), status);

        Assert.Equal(outcome, (await DownloadAsync(portal.Url, Portal.Key)).Outcome);
    }

    [Fact]
    public async Task AnEmptyDriverListIsNotPublished()
    {
        using var portal = new Portal(zip: null);

        Assert.Equal(IoddFinderOutcome.NotPublished, (await DownloadAsync(portal.Url, Portal.Key)).Outcome);
    }

    [Fact]
    public async Task AnotherKeyIsRejected_AndNoKeyAsksNothing()
    {
        using var portal = new Portal(IoddApp.Zip(IoddApp.DeviceIodd));

        Assert.Equal(IoddFinderOutcome.KeyRejected, (await DownloadAsync(portal.Url, "another-key")).Outcome);
        Assert.Equal(IoddFinderOutcome.NotConfigured, (await DownloadAsync(portal.Url, key: null)).Outcome);
        // Only the wrong key's request reaches the portal; with no key the finder answers
        // NotConfigured without calling the portal.
        Assert.Single(portal.Requests);
    }

    [Fact]
    public async Task ASilentOrClosedPortalIsUnreachable()
    {
        // The silent portal holds its answer back 5 seconds against a 1-second timeout, and the
        // closed one accepts no connection. Both map to Unreachable, and the timeout's detail text
        // is checked as well.
        using var silent = new Portal(IoddApp.Zip(IoddApp.DeviceIodd), delay: TimeSpan.FromSeconds(5));
        var closed = new Portal(zip: null);
        closed.Dispose();

        var timedOut = await DownloadAsync(silent.Url, Portal.Key, timeoutSeconds: "1");
        var refused = await DownloadAsync(closed.Url, Portal.Key);

        Assert.Equal((IoddFinderOutcome.Unreachable, "IODDfinder timed out"), (timedOut.Outcome, timedOut.Detail));
        Assert.Equal(IoddFinderOutcome.Unreachable, refused.Outcome);
    }
}
