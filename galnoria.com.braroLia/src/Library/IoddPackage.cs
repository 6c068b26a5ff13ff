using System.IO.Compression;

using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Parsing;

namespace galnoria.com.braroLia.Library;

/// <summary>
/// An IODD document together with the byte streams it references - its device icons, so far.
/// </summary>
public sealed record IoddPackage(IoddDocument Document, IReadOnlyDictionary<string, byte[]> Images)
{
    /// <summary>The bytes behind an <see cref="IoddImage.Name"/>, or <see langword="null"/> when the package carries none.</summary>
    public byte[]? Image(string? name) =>
        name is null ? null : Images.GetValueOrDefault(name);
}

/// <summary>
/// Opens either form a device description comes in - the bare device XML as its manufacturer
/// publishes it, or a zip container holding it together with its language files and icons.
///
/// The container is recognised by content, never by file name.
/// </summary>
public static class IoddPackageReader
{
    /// <summary>What identifies the device document itself inside a container, among its other XML.</summary>
    const string DeviceSuffix = "-IODD1.1.xml";

    /// <summary>Reads a package, whether it arrived as a bare device XML or as a container.</summary>
    public static IoddPackage Read(Stream stream, string? fileName = null)
    {
        // A container is read by random access into its directory, which non-seekable streams cannot give.
        using var seekable = new MemoryStream();
        // Copying buffers the whole input, so a large container is held in memory in full.
        stream.CopyTo(seekable);
        seekable.Position = 0;

        return LooksLikeZip(seekable)
            ? ReadZip(seekable, fileName)
            : ReadXml(seekable, fileName);
    }

    // =============================== IoddPackageReader.Bare ===============================

    static bool LooksLikeZip(MemoryStream stream)
    {
        if (stream.Length < 4)
        {
            return false;
        }

        // Local file header "PK\x03\x04" - a device document is XML, so it cannot begin with one.
        var data = stream.GetBuffer();
        // GetBuffer avoids copying the data. The length check above keeps these four reads inside
        // the written bytes.
        var isZip = data[0] == 0x50 && data[1] == 0x4B && data[2] == 0x03 && data[3] == 0x04;
        stream.Position = 0;
        return isZip;
    }

    static IoddPackage ReadXml(MemoryStream stream, string? fileName)
    {
        stream.Position = 0;
        // A bare document comes without its container, so it carries no icons.
        return new IoddPackage(IoddXmlParser.Parse(stream, fileName), new Dictionary<string, byte[]>());
    }

    // =============================== IoddPackageReader.Container ===============================

    static IoddPackage ReadZip(MemoryStream stream, string? fileName)
    {
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

        // <Manufacturer>/<DeviceID>/<Manufacturer>-<DeviceID>-IODD1.1.xml
        var entry = archive.Entries.FirstOrDefault(e =>
                        e.Name.EndsWith(DeviceSuffix, StringComparison.OrdinalIgnoreCase))
                    ?? archive.Entries.FirstOrDefault(e =>
                        e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                        && !e.Name.Contains("-IODD1.1-", StringComparison.OrdinalIgnoreCase))
                    ?? throw new IoddParseException("The archive contains no IODD XML.") { SourcePath = fileName };

        IoddDocument document;

        // The entry stream is closed before the sidecars are opened.
        using (var text = entry.Open())
        {
            document = IoddXmlParser.Parse(text, entry.Name);
        }

        // Language files shipped beside the device document (<prefix>-IODD1.1-<language>.xml) add
        // their texts to the document's own; one that cannot be parsed is skipped.
        var devicePrefix = entry.Name.EndsWith(DeviceSuffix, StringComparison.OrdinalIgnoreCase)
            ? entry.Name[..^DeviceSuffix.Length]
            : null;

        if (devicePrefix is not null)
        {
            foreach (var sidecar in archive.Entries)
            {
                if (!sidecar.Name.StartsWith(devicePrefix + "-IODD1.1-", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    using var side = sidecar.Open();

                    // Each sidecar is merged in archive order onto the running result.
                    document = document with
                    {
                        Texts = document.Texts.MergedWith(IoddXmlParser.ParseExternalTexts(side, sidecar.Name)),
                    };
                }
                catch (IoddParseException)
                {
                    // Language support this host does not read; the strings it would have answered
                    // stay unanswered if nothing else does.
                }
            }
        }

        // Icons are keyed by bare entry name, without case, so icons that share a name in
        // different folders overwrite one another and the last one wins.
        var images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var image in archive.Entries)
        {
            if (!image.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using var source = image.Open();
            using var bytes = new MemoryStream();
            source.CopyTo(bytes);
            images[image.Name] = bytes.ToArray();
        }

        // The package path replaces whatever path the parser recorded from the entry name.
        return new IoddPackage(document with { SourcePath = fileName }, images);
    }
}
