// Stand-in for the IODDfinder portal, which can't be reached here; not the portal's own code.
// It answers the two calls the app's IoddFinderClient makes, from a folder of IODD zips:
//   GET api/drivers?vendorId=V&deviceId=D&ioLinkRev=R          -> {"content":[{ioddId, vendorId, deviceId, ioLinkRev, version, releaseDate}]}
//   GET api/vendors/{vendorId}/iodds/{ioddId}/files/zip/rated  -> the zip
// Every call needs the X-API-KEY header with the key given at start (403 without it or with another).
// Usage: dotnet IoddFinderStandIn.dll --folder DIR --key KEY --urls http://127.0.0.1:5090
using System.IO.Compression;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
var folder = builder.Configuration["folder"] ?? throw new ArgumentException("--folder DIR is required.");
var key = builder.Configuration["key"] ?? throw new ArgumentException("--key KEY is required.");
var app = builder.Build();

// One entry a zip, numbered in file name order; the IODD's main XML gives its identity.
var drivers = Directory.GetFiles(folder, "*.zip").Order().Select((path, i) => Describe(path, i + 1)).ToList();

app.Use(async (context, next) =>
{
    if (context.Request.Headers["X-API-KEY"] != key)
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
    else
        await next();
});

app.MapGet("/api/drivers", (int vendorId, long deviceId, string? ioLinkRev) => Results.Json(new
{
    content = drivers.Where(d => d.vendorId == vendorId && d.deviceId == deviceId
                                 && (ioLinkRev is null || d.ioLinkRev == ioLinkRev))
                     .Select(d => new { d.ioddId, d.vendorId, d.deviceId, d.ioLinkRev, d.version, d.releaseDate })
}));

app.MapGet("/api/vendors/{vendorId:int}/iodds/{ioddId:int}/files/zip/rated", (int vendorId, int ioddId) =>
    drivers.FirstOrDefault(d => d.ioddId == ioddId && d.vendorId == vendorId) is { } driver
        ? Results.File(driver.path, "application/zip")
        : Results.NotFound());

app.Run();

static Driver Describe(string path, int ioddId)
{
    using var zip = ZipFile.OpenRead(path);
    // Language sidecars (…-de.xml) hold no identity; the first XML with a DeviceIdentity is the IODD.
    foreach (var entry in zip.Entries.Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
    {
        using var stream = entry.Open();
        var root = XDocument.Load(stream).Root!;
        var identity = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "DeviceIdentity");
        if (identity is null)
            continue;
        var info = root.Descendants().First(e => e.Name.LocalName == "DocumentInfo");
        var revision = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "ProfileRevision")?.Value ?? "1.0";
        return new Driver(ioddId, (int)identity.Attribute("vendorId")!, (long)identity.Attribute("deviceId")!,
            revision, (string?)info.Attribute("version"), (string?)info.Attribute("releaseDate"), path);
    }
    throw new InvalidDataException($"{path} holds no IODD.");
}

record Driver(int ioddId, int vendorId, long deviceId, string ioLinkRev, string? version, string? releaseDate, string path);
