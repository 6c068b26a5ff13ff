using System.IO;
using System.Xml.Linq;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Parsing;

namespace galnoria.com.braroLia.Standard;

/// <summary>A unit of measurement, as referenced by process-data units and offsets.</summary>
public sealed record IoddUnit(int Code, string Abbreviation, TextRef? Name = null);

/// <summary>
/// The bundled unit-definitions library, used to look up unit abbreviations by code.
/// </summary>
public sealed class UnitDefinitions
{
    private readonly IReadOnlyDictionary<int, IoddUnit> _byCode;

    private UnitDefinitions(IReadOnlyDictionary<int, IoddUnit> byCode, TextCollection texts)
    {
        _byCode = byCode;
        Texts = texts;
    }

    public TextCollection Texts { get; }

    public int Count => _byCode.Count;

    /// <summary>Unit abbreviation ("" for none) for a code; null if the code is unknown.</summary>
    public string? Symbol(int? code) =>
        code is { } value && _byCode.TryGetValue(value, out var unit) ? unit.Abbreviation : null;

    public IoddUnit? Unit(int code) => _byCode.GetValueOrDefault(code);

    /// <summary>
    /// Parse the IODD standard unit definitions XML document.
    /// </summary>
    public static UnitDefinitions Parse(Stream stream)
    {
        // An empty document is an error, but a document without units just yields an empty
        // library.
        var root = XDocument.Load(stream).Root
            ?? throw new IoddParseException("Empty unit definitions document.");

        var byCode = new Dictionary<int, IoddUnit>();
        var collection = IoddXmlParser.Child(root, "UnitCollection");
        foreach (var element in IoddXmlParser.Children(collection, "Unit"))
        {
            // Units with a missing or non-integer code are skipped rather than failing the parse.
            if (!int.TryParse(element.Attribute("code")?.Value, out var code))
            {
                continue;
            }
            var textId = element.Attribute("textId")?.Value;
            // A repeated code overwrites the earlier entry, so the last one in the document wins.
            byCode[code] = new IoddUnit(
                Code: code,
                Abbreviation: element.Attribute("abbr")?.Value ?? "",
                Name: textId is { Length: > 0 } ? new TextRef(textId) : null);
        }

        return new UnitDefinitions(byCode, IoddXmlParser.ParseTexts(IoddXmlParser.Child(root, "ExternalTextCollection")));
    }
}
