/*
 * Loads the embedded standard IODD documents once, on the first read of Default, and indexes them:
 * variables by id with their datatypes resolved, events by code, error types by a combined code,
 * texts merged with the language sidecars, and units. TryMerge copies a shared variable and layers
 * a device reference's overrides onto it through ApplyRestrictions. Because the Lazy uses
 * ExecutionAndPublication, only one thread runs LoadEmbedded, and an exception thrown while
 * loading is cached and rethrown on every later read of Default.
 */
using System.Reflection;
using System.Xml.Linq;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Parsing;
using galnoria.com.braroLia.Resolution;

namespace galnoria.com.braroLia.Standard;

/// <summary>
/// The IODD standard definitions, embedded in the assembly as plain IODD documents parsed
/// by the ordinary parser. Device definitions that reference standard ids are merged
/// with these shared definitions.
/// </summary>
public sealed class StandardDefinitions
{
    private const string MainResource = "IODD-StandardDefinitions1.1.xml";
    private const string UnitsResource = "IODD-StandardUnitDefinitions1.1.xml";

    /// <summary>Languages whose text sidecar documents are merged into the standard texts.</summary>
    private static readonly string[] LocalizedTags = ["de", "es", "fr", "it", "ja", "ko", "pt", "ru", "zh"];

    private static readonly Lazy<StandardDefinitions> LazyDefault =
        new(LoadEmbedded, LazyThreadSafetyMode.ExecutionAndPublication);

    private readonly IReadOnlyDictionary<string, IoddVariable> _variables;
    private readonly IReadOnlyDictionary<ushort, IoddEvent> _events;
    private readonly IReadOnlyDictionary<ushort, IoddErrorType> _errorTypes;

    private StandardDefinitions(IReadOnlyDictionary<string, IoddVariable> variables,
        IReadOnlyDictionary<ushort, IoddEvent> events, IReadOnlyDictionary<ushort, IoddErrorType> errorTypes,
        TextCollection texts, UnitDefinitions units)
    {
        _variables = variables;
        _events = events;
        _errorTypes = errorTypes;
        Texts = texts;
        Units = units;
    }

    /// <summary>The shared, immutable standard definitions (loaded lazily, thread-safe).</summary>
    public static StandardDefinitions Default => LazyDefault.Value;

    public TextCollection Texts { get; }

    public UnitDefinitions Units { get; }

    /// <summary>Number of shared standard variables.</summary>
    public int VariableCount => _variables.Count;

    /// <summary>Number of shared standard events.</summary>
    public int EventCount => _events.Count;

    /// <summary>Number of shared standard error types.</summary>
    public int ErrorTypeCount => _errorTypes.Count;

    public IoddVariable? Variable(string id) => _variables.GetValueOrDefault(id);

    public IoddEvent? Event(ushort code) => _events.GetValueOrDefault(code);

    /// <summary>Resolve an error type by its {code, additionalCode} pair.</summary>
    public IoddErrorType? ErrorType(byte code, byte additionalCode) =>
        _errorTypes.GetValueOrDefault((ushort)((code << 8) | additionalCode));

    /// <summary>Merge a device reference with the shared definition (reference overrides).</summary>
    public bool TryMerge(StdVariableRef reference, out IoddVariable merged)
    {
        // An unknown id yields false with merged set to null, so callers must check the return
        // value before using merged.
        if (Variable(reference.Id) is not { } standard)
        {
            merged = null!;
            return false;
        }
        // The reference's DefaultValue wins only when it is non-null, and the variable is excluded
        // from data storage if either side says so. RecordItemInfos is replaced wholesale whenever
        // the reference has any overrides; it is not merged item by item.
        merged = standard with
        {
            Datatype = ApplyRestrictions(standard.Datatype, reference),
            DefaultValue = reference.DefaultValue ?? standard.DefaultValue,
            ExcludedFromDataStorage = reference.ExcludedFromDataStorage || standard.ExcludedFromDataStorage,
            RecordItemInfos = reference.RecordItemOverrides.Count > 0
                ? reference.RecordItemOverrides
                : standard.RecordItemInfos
        };
        return true;
    }

    // Single-value subsets and length restrictions of a standardRef override the shared shape.
    private static IoddDatatype ApplyRestrictions(IoddDatatype datatype, StdVariableRef reference)
    {
        // Only simple datatypes get single-value edits; records, arrays and other shapes skip
        // straight to the length step.
        if (datatype is IoddSimpleDatatype simple
            && (reference.KeptStdSingleValues.Count > 0 || reference.AddedSingleValues.Count > 0))
        {
            // Example: standard values {0,1,2} with kept {1} and added {5} give {1,5} and no
            // ranges. With no kept values but added {5}, the result is {0,1,2,5} and the standard
            // ranges stay.
            var values = reference.KeptStdSingleValues.Count > 0
                ? simple.SingleValues.Where(v => reference.KeptStdSingleValues.Contains(v.Value)).ToList()
                : simple.SingleValues.ToList();
            values.AddRange(reference.AddedSingleValues);
            datatype = simple with
            {
                SingleValues = values,
                // A subset listing drops the value ranges.
                ValueRanges = reference.KeptStdSingleValues.Count > 0
                    ? Array.Empty<IoddValueRange>()
                    : simple.ValueRanges
            };
        }
        // This runs after the single-value step, so both kinds of restriction can apply to the
        // same datatype. Types not listed keep their shape and ignore the length.
        if (reference.FixedLengthRestriction is { } length)
        {
            datatype = datatype switch
            {
                IoddStringType text => text with { FixedLength = length, ExactLength = true },
                IoddOctetStringType octets => octets with { FixedLength = length },
                IoddArrayType array => array with { Count = length },
                _ => datatype
            };
        }
        return datatype;
    }

    private static StandardDefinitions LoadEmbedded()
    {
        var assembly = typeof(StandardDefinitions).Assembly;
        // Both streams stay open until the method returns, after all parsing is done, and
        // OpenResource throws if either resource is absent.
        using var mainStream = OpenResource(assembly, MainResource);
        using var unitsStream = OpenResource(assembly, UnitsResource);

        var root = XDocument.Load(mainStream).Root
            ?? throw new IoddParseException($"'{MainResource}' is empty.");

        // Datatypes too: standard references store datatypes as {DatatypeRef} leaves.
        var datatypes = IoddXmlParser.ParseDatatypeCollection(root);

        // ToDictionary throws on a duplicate variable id. Resolve is called without a callback, so
        // unresolved references stay as {DatatypeRef} leaves without notice, while a cyclic or
        // overly deep chain throws.
        var variables = IoddXmlParser.ParseVariableCollection(root).Variables
            .ToDictionary(v => v.Id, v => v with
            {
                Datatype = DatatypeResolution.Resolve(v.Datatype, datatypes)
            }, StringComparer.Ordinal);
        // Duplicate event codes keep the first parsed entry instead of throwing; error types below
        // are deduplicated the same way.
        var events = IoddXmlParser.ParseEvents(root)
            .GroupBy(e => e.Code)
            .ToDictionary(g => g.Key, g => g.First());
        var errorTypes = IoddXmlParser.ParseErrorTypes(root)
            .GroupBy(e => e.Combined)
            .ToDictionary(g => g.Key, g => g.First());

        var texts = LoadTexts(assembly, root);
        var units = UnitDefinitions.Parse(unitsStream);
        return new StandardDefinitions(variables, events, errorTypes, texts, units);
    }

    /// <summary>
    /// Standard texts: the main document's texts are primary; the language
    /// sidecars merge in, sidecar values over the primary ones.
    /// </summary>
    private static TextCollection LoadTexts(Assembly assembly, XElement mainRoot)
    {
        var primary = IoddXmlParser.ParseTexts(IoddXmlParser.Child(mainRoot, "ExternalTextCollection"));
        // The copy is keyed case-insensitively, so a sidecar's language key replaces the primary
        // entry even when the letter case differs.
        var byLanguage = primary.ByLanguage
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

        foreach (var tag in LocalizedTags)
        {
            var fileName = $"IODD-StandardDefinitions1.1-{tag}.xml";
            // Sidecars are optional: a missing resource or a document without a root is skipped.
            using var stream = TryOpenResource(assembly, fileName);
            if (stream is null)
            {
                continue;
            }
            if (XDocument.Load(stream).Root is not { } root)
            {
                continue;
            }
            foreach (var pair in IoddXmlParser.ParseTexts(root).ByLanguage)
            {
                // The assignment replaces the whole entry for that language, and a later tag in
                // LocalizedTags overwrites an earlier one that used the same key.
                byLanguage[pair.Key] = pair.Value;
            }
        }
        // The primary language always comes from the main document, whatever the sidecars contain.
        return new TextCollection(primary.PrimaryLanguage, byLanguage);
    }

    private static Stream OpenResource(Assembly assembly, string fileName) =>
        TryOpenResource(assembly, fileName)
            ?? throw new InvalidOperationException(
                $"Embedded resource '{fileName}' is missing from {assembly.GetName().Name}. " +
                "It should be under StandardDefinitions/Resources and included as an EmbeddedResource.");

    private static Stream? TryOpenResource(Assembly assembly, string fileName)
    {
        // Matching is by an ordinal, case-sensitive suffix, because manifest resource names carry
        // a namespace and folder prefix. The first name that matches is used, so two resources
        // ending in the same file name would make the choice depend on the order of the names.
        var name = Array.Find(assembly.GetManifestResourceNames(),
            n => n.EndsWith(fileName, StringComparison.Ordinal));
        return name is null ? null : assembly.GetManifestResourceStream(name);
    }
}
