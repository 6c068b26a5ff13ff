/*
 * Fetches an IODD file for a vendor, device and IO-Link revision through a relay with one GET,
 * folding every HTTP result into an IoddFinderResult outcome. A 404 or an empty success body means
 * not published, and a 502 whose body equals KeyRejectedText is logged and reported as a rejected
 * key. A 429 means refused, while other failures, timeouts and transport errors become Unreachable
 * with a short message. The query is a relative URI, so the injected HttpClient must already carry
 * the relay's base address.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using galnoria.com.braroLia;

namespace iqToolPro.Services;

/// <summary>
/// The online IODD source, through a relay. A download is a single GET; the relay handles
/// the portal login.
/// </summary>
public sealed class RelayIoddFinder : IIoddFinder
{
    private HttpClient _http; private AppLogService _log;

    /// <summary>The relay's answer, verbatim, when the portal refused its key.</summary>
    public const string KeyRejectedText = "relay key rejected";

    public RelayIoddFinder(HttpClient http, AppLogService log)
    {
        _http = http;
        _log = log;
    }

    public async Task<IoddFinderResult> DownloadAsync(ushort vendorId, uint deviceId,
        string revision, CancellationToken ct = default)
    {
        // Only the revision needs escaping because the ids format as plain decimal digits. For
        // example, 310, 1234 and "1.1" give "?vendorId=310&deviceId=1234&ioLinkRev=1.1".
        var path = $"?vendorId={vendorId}&deviceId={deviceId}&ioLinkRev={Uri.EscapeDataString(revision)}";
        try
        {
            using var response = await _http.GetAsync(path, ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new(IoddFinderOutcome.NotPublished);

            if (!response.IsSuccessStatusCode)
            {
                // The body is read for every non-success status, because both the key-rejection
                // marker and the error message come from it.
                var text = await response.Content.ReadAsStringAsync(ct);
                // 502 with the marker means the portal refused the relay's own key.
                if (response.StatusCode == HttpStatusCode.BadGateway && text.Trim() == KeyRejectedText)
                {
                    _log.LogError("IODDfinder rejected the relay's API key. The key set in the "
                        + "relay (Cloudflare secret IODDFINDER_KEY) is not valid for the portal.");
                    return new(IoddFinderOutcome.KeyRejected);
                }
                // 429: the relay refused the request for now.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    return new(IoddFinderOutcome.Refused, Message: FirstLine(text));
                // TrimEnd drops the trailing space when the body is empty, so a bare 500 reads
                // "relay: HTTP 500".
                return new(IoddFinderOutcome.Unreachable,
                    Message: $"relay: HTTP {(int)response.StatusCode} {FirstLine(text)}".TrimEnd());
            }

            // A success status with zero bytes is treated the same as a 404.
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            return bytes.Length == 0
                ? new(IoddFinderOutcome.NotPublished)
                : new(IoddFinderOutcome.Downloaded, bytes);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter lets a cancellation requested by the caller propagate, while a
            // cancellation from the client's own timeout is reported as Unreachable.
            return new(IoddFinderOutcome.Unreachable, Message: "relay timed out");
        }
        catch (HttpRequestException e)
        {
            return new(IoddFinderOutcome.Unreachable, Message: "relay: " + e.Message);
        }
    }

    private static string FirstLine(string text)
    {
        var line = text.Split('\n')[0].Trim();
        // A 250-character first line becomes its first 200 characters plus "…".
        return line.Length > 200 ? line[..200] + "…" : line;
    }
}
