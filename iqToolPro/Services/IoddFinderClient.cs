using System.Net;
using System.Net.Http.Json;

namespace iqToolPro.Services;

/// <summary>
/// The IODDfinder portal, through the named HttpClient "ioddfinder" (base address, timeout and
/// X-API-KEY header are set in Program.cs): the device's drivers are listed, and the newest one
/// is fetched as a zip.
/// </summary>
public sealed class IoddFinderClient(IHttpClientFactory clients, IoddFinderKeyProvider key) : IIoddFinder
{
    public async Task<IoddFinderResult> DownloadAsync(
        ushort vendorId, uint deviceId, string? revision, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(key.Value))
            return new(IoddFinderOutcome.NotConfigured);

        var http = clients.CreateClient("ioddfinder");
        try
        {
            var query = $"api/drivers?vendorId={vendorId}&deviceId={deviceId}"
                + (revision is null ? "" : $"&ioLinkRev={Uri.EscapeDataString(revision)}");
            using var list = await http.GetAsync(query, ct);
            if (Failed(list) is { } listFailure)
                return listFailure;

            var drivers = await list.Content.ReadFromJsonAsync<DriverList>(ct);
            var newest = drivers?.Content?.MaxBy(driver => driver.ReleaseDate);
            if (newest is null)
                return new(IoddFinderOutcome.NotPublished);

            using var zip = await http.GetAsync($"api/vendors/{vendorId}/iodds/{newest.IoddId}/files/zip/rated", ct);
            if (Failed(zip) is { } zipFailure)
                return zipFailure;

            var archive = await zip.Content.ReadAsByteArrayAsync(ct);
            return archive.Length == 0 ? new(IoddFinderOutcome.NotPublished) : new(IoddFinderOutcome.Downloaded, archive);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller did not cancel, so the HttpClient's timeout did.
            return new(IoddFinderOutcome.Unreachable, Detail: "IODDfinder timed out");
        }
        catch (HttpRequestException e)
        {
            return new(IoddFinderOutcome.Unreachable, Detail: e.Message);
        }
    }

    // Null for a success; 404 is no IODD, 403 a rejected key, anything else a refusal.
    private static IoddFinderResult? Failed(HttpResponseMessage response) => response.StatusCode switch
    {
        _ when response.IsSuccessStatusCode => null,
        HttpStatusCode.NotFound => new(IoddFinderOutcome.NotPublished),
        HttpStatusCode.Forbidden => new(IoddFinderOutcome.KeyRejected),
        _ => new(IoddFinderOutcome.Refused, Detail: $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}".TrimEnd()),
    };

    private sealed record DriverList(List<Driver>? Content);

    private sealed record Driver(long IoddId, string? ReleaseDate);
}
