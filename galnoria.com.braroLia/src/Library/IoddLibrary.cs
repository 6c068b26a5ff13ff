using System.Collections.Generic;
using System.Linq;

using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Parsing;
using galnoria.com.braroLia.Resolution;
using galnoria.com.braroLia.Standard;

namespace galnoria.com.braroLia.Library;

/// <summary>
/// The device catalogue a host serves. Devices are found by the layout manufacturer archives use -
/// a folder per Vendor ID, one per Device ID, the .xml inside - so the first index only lists file
/// paths and reads no document.
///
/// A request for a Device ID first uses its own folder. Only when that yields nothing is every
/// device document in the library parsed, since a document may announce an ID other than the one
/// in its folder name, or further Device IDs besides.
/// </summary>
public sealed class IoddLibrary
{
    /// <summary>
    /// One lock guards both indexes, so a refresh can never land halfway through a build and leave
    /// one index stale while the other is rebuilt.
    /// </summary>
    readonly Lock _gate = new();
    /// <summary>
    /// Keyed by the Vendor ID and Device ID read from folder names; a device file whose folders do
    /// not parse as numbers is left out.
    /// </summary>
    Dictionary<(ushort Vendor, uint Device), List<IoddLibraryEntry>>? _byFolder;
    /// <summary>
    /// Keyed by the IDs each document declares, with one entry under every additional Device ID
    /// too; it is built only on a folder miss.
    /// </summary>
    Dictionary<(ushort Vendor, uint Device), List<IoddLibraryEntry>>? _deep;

    public IoddLibrary(string root)
    {
        Root = root;
    }

    /// <summary>The folder the library is served from - relative paths are relative to it.</summary>
    public string Root { get; }

    public bool IsAvailable => Directory.Exists(Root);

    /// <summary>How many device files the library holds in its folder layout.</summary>
    public int Count => FolderIndex().Values.Sum(v => v.Count);

    /// <summary>Drops the index, so the next request reads the folder tree afresh.</summary>
    public void Refresh()
    {
        lock (_gate)
        {
            _byFolder = null;
            _deep = null;
        }
    }

    /// <summary>
    /// Every device the library describes under that Vendor ID and Device ID, newest revision first:
    /// by the release date that the file name carries before -IODD1.1.xml.
    /// </summary>
    public IReadOnlyList<IoddLibraryEntry> Find(ushort vendorId, uint deviceId) =>
        (FolderIndex().TryGetValue((vendorId, deviceId), out var atFolder) && atFolder.Count > 0
            ? atFolder
            : DeepIndex().TryGetValue((vendorId, deviceId), out var anywhere)
                ? anywhere
                : [])
            .OrderByDescending(e => e.FileName[..^"-IODD1.1.xml".Length].Split('-')[^1], StringComparer.Ordinal)
            .ToList();

    /// <summary>Every device in the library, in manufacturer order.</summary>
    public IEnumerable<IoddLibraryEntry> All() =>
        FolderIndex().Values.SelectMany(v => v).OrderBy(e => e.VendorId).ThenBy(e => e.DeviceId);

    /// <summary>Reads one library device in full, for serving - its resolved config, roots, menus and texts.</summary>
    public static ResolvedDevice Load(
        IoddLibraryEntry entry,
        string? language = null,
        StandardDefinitions? standard = null) =>
        IoddResolver.Resolve(IoddFileLoader.Load(entry.FilePath), standard, language);

    // Manufacturer folder (Vendor ID) → device folder (Device ID) → device file.
    Dictionary<(ushort, uint), List<IoddLibraryEntry>> FolderIndex()
    {
        lock (_gate)
        {
            // The index is built once and then reused until Refresh clears it.
            if (_byFolder is not null)
            {
                return _byFolder;
            }

            var index = new Dictionary<(ushort, uint), List<IoddLibraryEntry>>();

            if (!IsAvailable)
            {
                // A missing root still caches an empty index, so until Refresh a folder created
                // later goes unseen.
                return _byFolder = index;
            }

            foreach (var file in EnumerateDeviceFiles())
            {
                var deviceFolder = Path.GetFileName(Path.GetDirectoryName(file));

                if (ushort.TryParse(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file))), out var vendor)
                    && uint.TryParse(deviceFolder, out var device))
                {
                    Add(index, vendor, device, new IoddLibraryEntry(vendor, device, file));
                }
            }

            return _byFolder = index;
        }
    }

    // Every file under each Device ID the announcement names, for a request the naming did not answer.
    Dictionary<(ushort, uint), List<IoddLibraryEntry>> DeepIndex()
    {
        lock (_gate)
        {
            if (_deep is not null)
            {
                return _deep;
            }

            var index = new Dictionary<(ushort, uint), List<IoddLibraryEntry>>();

            if (!IsAvailable)
            {
                return _deep = index;
            }

            foreach (var file in EnumerateDeviceFiles())
            {
                DeviceIdentity identity;

                // A document that fails to parse drops out of the deep index rather than failing
                // the whole lookup.
                try
                {
                    identity = IoddXmlParser.ParseFile(file).Identity;
                }
                catch (Exception)
                {
                    continue;
                }

                var entry = new IoddLibraryEntry(identity.VendorId, identity.DeviceId, file)
                {
                    VendorName = identity.VendorName,
                    ProductId = identity.Variants.FirstOrDefault()?.ProductId,
                };

                Add(index, identity.VendorId, identity.DeviceId, entry);

                foreach (var alias in identity.AdditionalDeviceIds)
                {
                    Add(index, identity.VendorId, alias, entry);
                }
            }

            return _deep = index;
        }
    }

    IEnumerable<string> EnumerateDeviceFiles()
    {
        IEnumerable<string> files;

        try
        {
            // Only files ending in -IODD1.1.xml count as device documents, so language files
            // beside them are not indexed.
            files = Directory.EnumerateFiles(Root, "*-IODD1.1.xml", SearchOption.AllDirectories);
        }
        catch (Exception)
        {
            // An unreadable root yields no files instead of an exception. An error raised later,
            // while enumerating, is not caught here.
            yield break;
        }

        foreach (var file in files)
        {
            yield return file;
        }
    }

    static void Add(
        Dictionary<(ushort, uint), List<IoddLibraryEntry>> index,
        ushort vendorId,
        uint deviceId,
        IoddLibraryEntry entry)
    {
        var key = (vendorId, deviceId);

        if (!index.TryGetValue(key, out var list))
        {
            index[key] = list = [];
        }

        // Duplicate paths are compared without case, so the same file is not listed twice under
        // one key.
        if (!list.Any(e => string.Equals(e.FilePath, entry.FilePath, StringComparison.OrdinalIgnoreCase)))
        {
            list.Add(entry);
        }
    }
}
