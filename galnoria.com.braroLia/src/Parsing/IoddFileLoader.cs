using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using galnoria.com.braroLia.Model;

namespace galnoria.com.braroLia.Parsing;

/// <summary>
/// Loads an IODD from the file system. Finds sidecar text files (<c>…-IODD1.1-LanguageCode.xml</c>)
/// and merges their texts with the device file.
/// </summary>
public static class IoddFileLoader
{
    /// <summary>File name suffix that denotes the device description file (as opposed to sidecars).</summary>
    private const string DeviceSuffix = "-IODD1.1.xml";

    /// <summary>Pure device files only — not <c>-LanguageCode.xml</c>.</summary>
    public static bool IsDeviceFile(string path) =>
        path.EndsWith(DeviceSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All existing sidecar text files for a device file:
    /// <c>XXXX-IODD1.1-Language.xml</c>. Empty list for non-device files.
    /// </summary>
    public static IEnumerable<string> FindTextSidecars(string deviceFile)
    {
        // The suffix check guarantees that the slice below cuts exactly "-IODD1.1.xml" and cannot
        // go out of range.
        if (!IsDeviceFile(deviceFile)) return [];
        var directory = Path.GetDirectoryName(deviceFile);
        if (directory == string.Empty) directory = ".";
        if (directory is null || !Directory.Exists(directory)) return [];

        var fileName = Path.GetFileName(deviceFile);
        var baseName = fileName[..^DeviceSuffix.Length];

        // The pattern requires the extra "-" after IODD1.1, so the device file itself never
        // matches as its own sidecar. Matching of file names is case-sensitive or not depending on
        // the file system.
        return Directory.EnumerateFiles(directory, baseName + "-IODD1.1-*.xml");
    }

    /// <summary>
    /// Parses the device file and merges in texts from sidecars. Sidecar files with a
    /// parse error are skipped.
    /// </summary>
    public static IoddDocument Load(string deviceFile)
    {
        // Parse errors in the device file propagate; only sidecar failures are swallowed.
        var document = IoddXmlParser.ParseFile(deviceFile);
        var merged = document.Texts;

        foreach (var sidecar in FindTextSidecars(deviceFile))
        {
            try
            {
                using var stream = File.OpenRead(sidecar);
                var external = IoddXmlParser.ParseExternalTexts(stream, sidecar);
                // Texts are merged in enumeration order, which the file system decides. When
                // sidecars overlap, the result depends on how MergedWith resolves conflicts.
                merged = merged.MergedWith(external);
            }
            catch (IoddParseException)
            {
                // Sidecar error never makes a usable device description worthless:
                // the device file alone is a valid IODD.
            }
        }

        // Only Texts is replaced; every other part of the parsed document is kept as is.
        return document with { Texts = merged };
    }
}
