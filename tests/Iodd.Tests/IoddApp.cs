using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace Iodd.Tests;

/// <summary>The app as Program starts it, with the given settings over its own.</summary>
static class IoddApp
{
    /// <summary>The stand-in device's IODD, copied beside the tests by the master stand-in's project.</summary>
    public static readonly string DeviceIodd = Path.Combine(AppContext.BaseDirectory, "Fictronic-FXDS300-20250115-IODD1.1.xml");

    public static WebApplicationFactory<Program> Start(Dictionary<string, string?> settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(host =>
            host.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(settings)));

    public static string NewFolder() => Directory.CreateTempSubdirectory("iodd-tests-").FullName;

    public static byte[] Zip(string file)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            archive.CreateEntryFromFile(file, Path.GetFileName(file));
        return zip.ToArray();
    }
}

/// <summary>
/// A local HTTP server in the portal's place: it lists two drivers of the device 888/66051, of
/// which only the newest (ioddId 2) has a zip, and wants the key <see cref="Key"/>. A status other
/// than OK answers every call that carries the key; a delay holds every answer back.
/// </summary>
sealed class Portal : IDisposable
{
    public const string Key = "portal-key";
    private readonly HttpListener _listener = new();
    private readonly byte[]? _zip;
    private readonly HttpStatusCode _status;

    public Portal(byte[]? zip, HttpStatusCode status = HttpStatusCode.OK, TimeSpan delay = default)
    {
        (_zip, _status) = (zip, status);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Requests.Add(context.Request.Url!.PathAndQuery);
                await Task.Delay(delay);
                var (code, body) = Answer(context.Request);
                try
                {
                    context.Response.StatusCode = (int)code;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch (Exception) { }  // the client gave up waiting
            }
        });
    }

    public string Url { get; }
    public List<string> Requests { get; } = [];

    private (HttpStatusCode, byte[]) Answer(HttpListenerRequest request)
    {
        if (request.Headers["X-API-KEY"] != Key)
            return (HttpStatusCode.Forbidden, []);
        if (_status != HttpStatusCode.OK)
            return (_status, []);
        if (request.Url!.AbsolutePath == "/api/drivers")
            return (HttpStatusCode.OK, Encoding.UTF8.GetBytes(_zip is null ? """{"content":[]}""" :
                """{"content":[{"ioddId":1,"vendorId":888,"deviceId":66051,"ioLinkRev":"1.1","releaseDate":"2024-01-01"},""" +
                """{"ioddId":2,"vendorId":888,"deviceId":66051,"ioLinkRev":"1.1","releaseDate":"2025-01-15"}]}"""));
        return request.Url.AbsolutePath == "/api/vendors/888/iodds/2/files/zip/rated" && _zip is not null
            ? (HttpStatusCode.OK, _zip) : (HttpStatusCode.NotFound, []);
    }

    public void Dispose() => _listener.Close();
}
