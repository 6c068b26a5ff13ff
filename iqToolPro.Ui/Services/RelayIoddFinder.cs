using System.Net;

namespace iqToolPro.Services;

// Client of the IODDfinder relay: fetches the IODD file for a device. A missing file, a rejected
// relay key, a refusal or an unreachable relay come back as an outcome; network failures and
// timeouts are reported as Unreachable.
public sealed class RelayIoddFinder : IIoddFinder
{
    private readonly HttpClient _http;
    private readonly AppLogService _log;

    public const string KeyRejectedText = "relay key rejected";

    public RelayIoddFinder( HttpClient http, AppLogService log )
    {
        _http = http;
        _log = log;
    }

    public async Task<IoddFinderResult> DownloadAsync( ushort vendorId, uint deviceId, string revision, CancellationToken ct = default )
    {
        // The revision is escaped because it is free text; vendor and device ids are plain numbers
        // and go in as they are.
        string query = $"?vendorId={vendorId}&deviceId={deviceId}&ioLinkRev={Uri.EscapeDataString( revision )}";

        try
        {
            using HttpResponseMessage response = await _http.GetAsync( query, ct );
            if ( response.StatusCode == HttpStatusCode.NotFound )
                return new IoddFinderResult( IoddFinderOutcome.NotPublished, default(byte[] ) );

            //  On failure the body's first line is the reason passed on to the caller.
            if ( !response.IsSuccessStatusCode )
            {
                string detail = await response.Content.ReadAsStringAsync( ct );
                // A 502 carrying exactly the key-rejected text means the relay's own key was
                // refused; any other 502 falls through to Unreachable with its HTTP status.
                if ( response.StatusCode == HttpStatusCode.BadGateway && detail.Trim() == RelayIoddFinder.KeyRejectedText )
                {
                    _log.LogError( "IODDfinder rejected the relay's API key. The key set in the relay (Cloudflare secret IODDFINDER_KEY) is not valid for the portal." );
                    return new IoddFinderResult( IoddFinderOutcome.KeyRejected, default(byte[] ) );
                }
                else if ( response.StatusCode == HttpStatusCode.TooManyRequests )
                    return new IoddFinderResult( IoddFinderOutcome.Refused, default(byte[] ), FirstLine( detail ) );
                else
                    return new IoddFinderResult( IoddFinderOutcome.Unreachable, default(byte[] ), $"relay: HTTP {(int) response.StatusCode} {FirstLine( detail )}".TrimEnd() );
            }

            byte[] file = await response.Content.ReadAsByteArrayAsync( ct );
            // An empty success body is treated like a 404, so Downloaded always carries a
            // non-empty file.
            return file.Length == 0 ? new IoddFinderResult( IoddFinderOutcome.NotPublished, default(byte[] ) ) : new IoddFinderResult( IoddFinderOutcome.Downloaded, file );
        }
        catch ( OperationCanceledException ) when ( !ct.IsCancellationRequested )
        {
            return new IoddFinderResult( IoddFinderOutcome.Unreachable, default(byte[] ), "relay timed out" );
        }
        catch ( HttpRequestException e )
        {
            return new IoddFinderResult( IoddFinderOutcome.Unreachable, default(byte[] ), $"relay: {e.Message}" );
        }
    }

    //  The first line of an error body, bounded to 200 characters.
    private static string FirstLine( string text )
    {
        string line = text.Split( '\n' )[ 0 ].Trim();
        // Cuts at 200 characters and appends an ellipsis, so a longer line comes back as 201
        // characters.
        return line.Length > 200 ? line[ ..200 ] + "…" : line;
    }
}
