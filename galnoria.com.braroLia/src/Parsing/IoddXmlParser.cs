/*
 * Converts IODD XML into the device model. The entry points load a stream or file into an
 * XDocument, turn any load failure into an IoddParseException, and check the root element's name
 * and namespace before reading anything else. Device parsing requires ProfileBody and
 * DeviceIdentity and treats DeviceFunction as optional, then passes each section to its own
 * parser. Those parsers mostly accept null elements and return empty, None or null results instead
 * of throwing. Element lookups go through Child/Children, which qualify names with N. Attributes
 * are read without a namespace except xsi:type and xml:lang, and all numbers are parsed with the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using galnoria.com.braroLia.Model;

namespace galnoria.com.braroLia.Parsing;

/// <summary>
/// Parses an IODD XML file (the schema of <c>device_1.1.1</c>) into the model in
/// <c>galnoria.com.braroLia.Model</c>. Namespace-aware: element and attribute names carry the
/// official namespace, so formatting, comments and other namespace prefixes do not matter.
/// </summary>
public static class IoddXmlParser
{
    /// <summary>Namespace of IODD 1.1 device descriptions (and of external texts).</summary>
    public const string Namespace = "http://www.io-link.com/IODD/2010/10";

    /// <summary>
    /// Implicitly converted from the string; Child and Children prepend it to every element name,
    /// so elements in any other namespace, or in none, are never found.
    /// </summary>
    internal static readonly XNamespace N = Namespace;
    /// <summary>
    /// Read only by XsiType, whose result chooses the datatype subclass in ParseDatatype and the
    /// connection kind in ParseConnection.
    /// </summary>
    internal static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    /// <summary>
    /// The predefined XML namespace, needed to read the xml:lang attribute on language blocks in
    /// ParseTexts.
    /// </summary>
    internal static readonly XNamespace Xml = "http://www.w3.org/XML/1998/namespace";

    // ------------------------------------------------------------------ entry points

    /// <summary>Parses an IODD device description from a stream.</summary>
    /// <exception cref="IoddParseException">The XML is malformed or violates the expected structure.</exception>
    public static IoddDocument Parse(Stream stream, string? sourcePath = null)
    {
        // Loaded up front so that load errors and structural errors are reported separately.
        XDocument doc;
        try
        {
            // LoadOptions.None keeps no insignificant whitespace and records no line information.
            doc = XDocument.Load(stream, LoadOptions.None);
        }
        catch (Exception ex)
        {
            // Every exception from Load, including a stream read failure, is reported with this
            // one message; the original stays available as the inner exception.
            throw new IoddParseException("Not well-formed XML.", ex) { SourcePath = sourcePath };
        }

        // The XDocument overload checks the root and attaches sourcePath to errors raised during
        // structural parsing.
        return Parse(doc, sourcePath);
    }

    /// <summary>Parses an IODD device description from a file.</summary>
    public static IoddDocument ParseFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // The file path becomes the SourcePath of any exception; the using declaration disposes
        // the stream once Parse returns.
        return Parse(stream, path);
    }

    /// <summary>
    /// Returns true when the XML is an IODD <i>device</i> description (root element
    /// <c>IODevice</c>) rather than an external text collection (root element
    /// <c>ExternalTextDocument</c>).
    /// </summary>
    public static bool IsDeviceDocument(XDocument doc) => doc.Root?.Name == N + "IODevice";

    /// <summary>Parses a standard external-text collection document.</summary>
    public static TextCollection ParseExternalTexts(Stream stream, string? sourcePath = null)
    {
        // Loaded with the same wrapping as Parse so that callers see one exception type for
        // malformed input.
        XDocument doc;
        try
        {
            // Same load settings as the device entry point.
            doc = XDocument.Load(stream, LoadOptions.None);
        }
        catch (Exception ex)
        {
            // The source path is attached here directly, because no outer handler adds it in this
            // method.
            throw new IoddParseException("Not well-formed XML.", ex) { SourcePath = sourcePath };
        }

        // Guards against a document without a root before the name check dereferences it.
        XElement? root = doc.Root
            ?? throw new IoddParseException("Empty document.") { SourcePath = sourcePath };
        // The comparison includes the namespace, so an IODevice root or an ExternalTextDocument in
        // another namespace is rejected.
        if (root.Name != N + "ExternalTextDocument")
            throw new IoddParseException(
                $"Expected <ExternalTextDocument>, found <{root.Name.LocalName}>.")
            { SourcePath = sourcePath };

        // The root element itself is passed as the container; ParseTexts scans its direct children
        // for PrimaryLanguage and Language blocks.
        return ParseTexts(root);
    }

    // ------------------------------------------------------------------- document

    /// <summary>Parses an already loaded XML document.</summary>
    public static IoddDocument Parse(XDocument doc, string? sourcePath = null)
    {
        // Exceptions thrown before the try block already carry sourcePath, so the catch filter
        // below skips them.
        XElement root = doc.Root ?? throw new IoddParseException("Empty document.") { SourcePath = sourcePath };
        // Both local name and namespace must match; the message names both so that a wrong
        // namespace is easy to tell from a wrong root.
        if (root.Name != N + "IODevice")
            throw new IoddParseException(
                $"Expected <IODevice> in namespace '{Namespace}', found <{root.Name.LocalName}> " +
                $"in '{root.Name.NamespaceName}'.")
            { SourcePath = sourcePath };

        // Re-thrown with the source path attached by the top-level call.
        try
        {
        // Exceptions from here on are created without SourcePath and are rewrapped by the catch
        // below.
        XElement profile = Child(root, "ProfileBody")
            ?? throw new IoddParseException("Missing <ProfileBody>.");
        XElement deviceIdEl = Child(profile, "DeviceIdentity")
            ?? throw new IoddParseException("Missing <DeviceIdentity>.");
        // May be null; every section parser that receives it or one of its children handles null
        // through Child/Children and returns an empty result.
        XElement? function = Child(profile, "DeviceFunction");

        // Initializers run in source order, so the first missing required attribute in any section
        // stops parsing with that section's message.
        return new IoddDocument
        {
            DocumentInfo = ParseDocumentInfo(Child(root, "DocumentInfo")),
            Identity     = ParseIdentity(deviceIdEl),
            Texts        = ParseTexts(Child(root, "ExternalTextCollection")),
            Features     = ParseFeatures(Child(function, "Features")),
            CommProfile  = ParseCommProfile(Child(root, "CommNetworkProfile")),
            Datatypes    = ParseDatatypeCollection(function),
            Variables    = ParseVariableCollection(function),
            ProcessData  = ParseProcessDataCollection(function),
            UserInterface        = ParseUserInterface(Child(function, "UserInterface")),
            Events               = ParseEvents(function),
            ErrorTypes           = ParseErrorTypes(function),
            StandardEventRefs    = ParseStdEventRefs(function),
            StandardErrorTypeRefs = ParseStdErrorTypeRefs(function),
            SourcePath           = sourcePath,
        };
        }
        catch (IoddParseException ex) when (ex.SourcePath is null)
        {
            // The when filter catches only exceptions that lack a path, so an exception already
            // rewrapped is not wrapped again; the original becomes the inner exception.
            throw new IoddParseException(ex.Message, ex) { SourcePath = sourcePath };
        }
    }

    /// <summary>
    /// CommNetworkProfile is read from the root element, not from ProfileBody.
    /// </summary>
    private static IoddCommProfile ParseCommProfile(XElement? profile)
    {
        // A device without CommNetworkProfile gets the shared None profile instead of an object
        // full of nulls.
        if (profile is null)
            return IoddCommProfile.None;

        // Child tolerates a null parent, so a missing TransportLayers gives a null physical, null
        // physical attributes and an empty connection list.
        XElement? physical = Child(Child(profile, "TransportLayers"), "PhysicalLayer");
        // Numeric and boolean attributes that are absent or unparsable stay null and are not
        // defaulted.
        return new IoddCommProfile
        {
            IoLinkRevision          = Attr(profile, "iolinkRevision"),
            Bitrate                 = Attr(physical, "bitrate"),
            MinCycleTimeMicroseconds = Int(physical, "minCycleTime"),
            SioSupported            = Bool(physical, "sioSupported"),
            MSequenceCapability     = Int(physical, "mSequenceCapability"),
            Connections             = physical?.Elements(N + "Connection").Select(ParseConnection).ToList()
                                      ?? new List<IoddConnection>(),
        };
    }

    /// <summary>
    /// Wire children are recognized by name, not by a fixed list: any element in N whose local name
    /// is "Wire" followed by digits becomes a wire with that number.
    /// </summary>
    private static IoddConnection ParseConnection(XElement el)
    {
        // Wire3 becomes number 3. A bare "Wire" or "WireA" fails TryParse, maps to null and is
        // dropped by OfType. NumberStyles.None also rejects signs and spaces, so "Wire+1" is
        // dropped. Wires are sorted by number, whatever their order in the document.
        List<IoddWire> wires = el.Elements()
            .Where(child => child.Name.Namespace == N && child.Name.LocalName.StartsWith("Wire", StringComparison.Ordinal))
            .Select(child => int.TryParse(child.Name.LocalName["Wire".Length..],
                NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                ? new IoddWire(number, Attr(child, "color"), Attr(child, "function"))
                : null)
            .OfType<IoddWire>()
            .OrderBy(wire => wire.Number)
            .ToList();
        // Without xsi:type the kind defaults to "Connection". ProductRef elements that lack
        // productId are removed by OfType<string>.
        return new IoddConnection(
            XsiType(el) ?? "Connection",
            Attr(el, "connectionSymbol"),
            el.Elements(N + "ProductRef").Select(product => Attr(product, "productId")).OfType<string>().ToList(),
            wires);
    }

    // ------------------------------------------------------------------ document info

    private static DocumentInfo ParseDocumentInfo(XElement? el) =>
        new(Attr(el, "version"), Attr(el, "releaseDate"), Attr(el, "copyright"));

    /// <summary>
    /// Absent Features yields the shared None value, whose flags are presumably the same false
    /// defaults used below.
    /// </summary>
    private static IoddFeatures ParseFeatures(XElement? el)
    {
        if (el is null)
            return IoddFeatures.None;

        // The attribute is a space-separated list; tokens that are not valid uint values are
        // dropped silently, e.g. "1 x 16385" gives [1, 16385].
        IReadOnlyList<uint> profiles = (Attr(el, "profileCharacteristic") ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => uint.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint v)
                ? (uint?)v : null)
            .OfType<uint>()
            .ToList();

        // Absent or unrecognized flag values count as false.
        return new IoddFeatures
        {
            BlockParameter = Bool(el, "blockParameter") ?? false,
            DataStorage = Bool(el, "dataStorage") ?? false,
            ProfileCharacteristics = profiles,
        };
    }

    /// <summary>
    /// The only section parser that requires a non-null element; Parse has already thrown if
    /// DeviceIdentity is missing.
    /// </summary>
    private static DeviceIdentity ParseIdentity(XElement el)
    {
        // A null separator array splits on any whitespace, including tabs and newlines, so this
        // list is more lenient than profileCharacteristic; invalid tokens are dropped.
        IReadOnlyList<uint> additional = (Attr(el, "additionalDeviceIds") ?? "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => uint.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint v) ? (uint?)v : null)
            .Where(v => v is not null).Cast<uint>().ToArray();
        // vendorId and deviceId are required: absent or non-numeric values throw. The other
        // identity fields are optional, and a missing vendorName or variant productId becomes an
        // empty string.
        return new DeviceIdentity
        {
            VendorId = (ushort)RequiredUInt(el, "vendorId"),
            VendorName = Attr(el, "vendorName") ?? "",
            DeviceId = RequiredUInt(el, "deviceId"),
            AdditionalDeviceIds = additional,
            VendorText = TextRefOf(Child(el, "VendorText")),
            VendorUrl = TextRefOf(Child(el, "VendorUrl")),
            VendorLogo = Attr(Child(el, "VendorLogo"), "name"),
            DeviceName = TextRefOf(Child(el, "DeviceName")),
            DeviceFamily = TextRefOf(Child(el, "DeviceFamily")),
            Variants = Children(Child(el, "DeviceVariantCollection"), "DeviceVariant")
                .Select(v => new DeviceVariant(Attr(v, "productId") ?? "",
                    TextRefOf(Child(v, "Name")), TextRefOf(Child(v, "Description")),
                    Attr(v, "deviceIcon"), Attr(v, "deviceSymbol")))
                .ToArray(),
        };
    }

    // ------------------------------------------------------------------ datatypes

    internal static IReadOnlyDictionary<string, IoddDatatype> ParseDatatypeCollection(XElement? container)
    {
        // Ids are compared ordinally and case-sensitively; with duplicate ids the later datatype
        // overwrites the earlier.
        var result = new Dictionary<string, IoddDatatype>(StringComparer.Ordinal);
        // Datatypes sit in DeviceFunction/DatatypeCollection; a null container yields an empty
        // dictionary.
        foreach (XElement el in Children(Child(container, "DatatypeCollection"), "Datatype"))
        {
            // Datatypes without an id cannot be referenced and are skipped.
            string? id = Attr(el, "id");
            if (id is not null)
                result[id] = ParseDatatype(el);
        }
        return result;
    }

    /// <summary>
    /// Returns null when no datatype child exists, leaving each caller to decide whether that is an
    /// error; Variable, RecordItem, ArrayT and process data items all throw.
    /// </summary>
    internal static IoddDatatype? ParseDatatypeChild(XElement parent)
    {
        // A concrete datatype element comes first; a DatatypeRef only as fallback.
        XElement? el = Child(parent, "Datatype") ?? Child(parent, "SimpleDatatype") ?? Child(parent, "DatatypeRef");
        // The chosen element is parsed recursively, so nested records and arrays go through
        // ParseDatatype again.
        return el is null ? null : ParseDatatype(el);
    }

    internal static IoddDatatype ParseDatatype(XElement el)
    {
        // References stay unresolved here; the id is kept and matched against the datatype
        // collection later, if at all.
        if (el.Name.LocalName == "DatatypeRef")
            return new IoddDatatypeRef(Required(el, "datatypeId"));

        // xsi:type is mandatory for concrete datatypes; XsiType strips any prefix, so
        // "x:UIntegerT" and "UIntegerT" select the same case.
        string type = XsiType(el)
            ?? throw new IoddParseException($"<{el.Name.LocalName}> has no xsi:type.");
        // The id is null for inline datatypes, which exist only inside a variable, record item or
        // array.
        string? id = Attr(el, "id");
        // Missing value attributes become empty strings instead of null.
        IoddSingleValue[] singles = Children(el, "SingleValue").Select(v => new IoddSingleValue(
            Attr(v, "value") ?? "", TextRefOf(Child(v, "Name")), TextRefOf(Child(v, "Description")))).ToArray();
        // Bounds are kept as strings because their meaning depends on the datatype chosen below.
        IoddValueRange[] ranges = Children(el, "ValueRange").Select(r => new IoddValueRange(
            Attr(r, "lowerValue") ?? "", Attr(r, "upperValue") ?? "",
            TextRefOf(Child(r, "Name")), TextRefOf(Child(r, "Description")))).ToArray();

        // Each case reads the size attribute its type needs: bitLength for integers and records,
        // fixedLength for strings, count for arrays. A missing size throws through RequiredInt,
        // and an unknown type name throws.
        return type switch
        {
            "BooleanT" => new IoddBooleanType { Id = id, SingleValues = singles, ValueRanges = ranges },
            "UIntegerT" => new IoddUIntegerType(RequiredInt(el, "bitLength")) { Id = id, SingleValues = singles, ValueRanges = ranges },
            "IntegerT" => new IoddIntegerType(RequiredInt(el, "bitLength")) { Id = id, SingleValues = singles, ValueRanges = ranges },
            "Float32T" => new IoddFloat32Type { Id = id, SingleValues = singles, ValueRanges = ranges },
            "StringT" => new IoddStringType(RequiredInt(el, "fixedLength"), ParseEncoding(Attr(el, "encoding")))
                { Id = id, SingleValues = singles, ValueRanges = ranges },
            "OctetStringT" => new IoddOctetStringType(RequiredInt(el, "fixedLength")) { Id = id, SingleValues = singles, ValueRanges = ranges },
            "TimeT" => new IoddTimeType { Id = id, SingleValues = singles, ValueRanges = ranges },
            "TimeSpanT" => new IoddTimeSpanType { Id = id, SingleValues = singles, ValueRanges = ranges },
            "RecordT" => new IoddRecordType(RequiredInt(el, "bitLength"),
                    Children(el, "RecordItem").Select(ParseRecordItem).ToArray())
                { Id = id, SubindexAccessSupported = Bool(el, "subindexAccessSupported") ?? true },
            "ArrayT" => new IoddArrayType(RequiredInt(el, "count"),
                    ParseDatatypeChild(el) ?? throw new IoddParseException("ArrayT has no element datatype."))
                { Id = id, SubindexAccessSupported = Bool(el, "subindexAccessSupported") ?? true },
            "ProcessDataInUnionT" => new IoddProcessDataUnionType(ProcessDataDirection.In) { Id = id },
            "ProcessDataOutUnionT" => new IoddProcessDataUnionType(ProcessDataDirection.Out) { Id = id },
            _ => throw new IoddParseException($"Unsupported datatype xsi:type '{type}'."),
        };
    }

    /// <summary>
    /// subindex and bitOffset are required; subindex is cast to byte.
    /// </summary>
    private static IoddRecordItem ParseRecordItem(XElement el) => new(
        (byte)RequiredInt(el, "subindex"),
        RequiredInt(el, "bitOffset"),
        ParseDatatypeChild(el) ?? throw new IoddParseException($"RecordItem subindex {Attr(el, "subindex")} has no datatype."),
        TextRefOf(Child(el, "Name")),
        TextRefOf(Child(el, "Description")));

    /// <summary>
    /// Any encoding containing "ascii" in any case selects Ascii, e.g. "US-ASCII"; "UTF-8", other
    /// values and a missing attribute select Utf8.
    /// </summary>
    private static StringEncoding ParseEncoding(string? value) =>
        value is not null && value.Contains("ascii", StringComparison.OrdinalIgnoreCase)
            ? StringEncoding.Ascii : StringEncoding.Utf8;

    // ------------------------------------------------------------------ variables

    internal static VariableCollection ParseVariableCollection(XElement? container)
    {
        // Unlike the datatype collection, a missing VariableCollection returns the shared Empty
        // instance.
        XElement? el = Child(container, "VariableCollection");
        if (el is null)
            return VariableCollection.Empty;
        // Variables and standard variable references are kept in separate lists, each in document
        // order.
        IoddVariable[] variables = Children(el, "Variable").Select(ParseVariable).ToArray();
        StdVariableRef[] refs = Children(el, "StdVariableRef").Select(ParseStdVariableRef).ToArray();
        return new VariableCollection(variables, refs);
    }

    /// <summary>
    /// id and index are required and a datatype is mandatory; a missing or unrecognized
    /// accessRights value falls back to ReadOnly, and absent flags default to false.
    /// </summary>
    internal static IoddVariable ParseVariable(XElement el) => new()
    {
        Id = Required(el, "id"),
        Index = (ushort)RequiredInt(el, "index"),
        AccessRights = ParseAccessRights(Attr(el, "accessRights")) ?? AccessRights.ReadOnly,
        Datatype = ParseDatatypeChild(el) ?? throw new IoddParseException($"Variable '{Attr(el, "id")}' has no datatype."),
        DefaultValue = Attr(el, "defaultValue"),
        Name = TextRefOf(Child(el, "Name")),
        Description = TextRefOf(Child(el, "Description")),
        Dynamic = Bool(el, "dynamic") ?? false,
        ModifiesOtherVariables = Bool(el, "modifiesOtherVariables") ?? false,
        Mandatory = Bool(el, "mandatory") ?? false,
        ExcludedFromDataStorage = Bool(el, "excludedFromDataStorage") ?? false,
        RecordItemInfos = Children(el, "RecordItemInfo").Select(ParseRecordItemInfo).ToArray(),
    };

    /// <summary>
    /// Only id is required, since the referenced standard variable supplies the rest; SingleValues
    /// here are added values, and StdSingleValueRef values name standard values to keep.
    /// </summary>
    private static StdVariableRef ParseStdVariableRef(XElement el) => new()
    {
        Id = Required(el, "id"),
        DefaultValue = Attr(el, "defaultValue"),
        FixedLengthRestriction = Int(el, "fixedLengthRestriction"),
        ExcludedFromDataStorage = Bool(el, "excludedFromDataStorage") ?? false,
        AddedSingleValues = Children(el, "SingleValue").Select(v => new IoddSingleValue(
            Attr(v, "value") ?? "", TextRefOf(Child(v, "Name")), TextRefOf(Child(v, "Description")))).ToArray(),
        KeptStdSingleValues = Children(el, "StdSingleValueRef")
            .Select(v => Attr(v, "value") ?? "").Where(v => v.Length > 0).ToArray(),
        RecordItemOverrides = Children(el, "StdRecordItemRef").Select(ParseRecordItemInfo).ToArray(),
    };

    /// <summary>
    /// Shared by Variable RecordItemInfo and StdRecordItemRef; subindex is required and cast to
    /// byte.
    /// </summary>
    private static IoddRecordItemInfo ParseRecordItemInfo(XElement el) => new(
        (byte)RequiredInt(el, "subindex"),
        Attr(el, "defaultValue"),
        Bool(el, "excludedFromDataStorage") ?? false);

    /// <summary>
    /// Matches exact lowercase tokens only; "RO" or a missing value gives null, which ParseVariable
    /// turns into ReadOnly and menu items keep as null.
    /// </summary>
    private static AccessRights? ParseAccessRights(string? value) => value switch
    {
        "ro" => AccessRights.ReadOnly,
        "wo" => AccessRights.WriteOnly,
        "rw" => AccessRights.ReadWrite,
        _ => null,
    };

    // ------------------------------------------------------------------ process data

    private static IReadOnlyList<IoddProcessData> ParseProcessDataCollection(XElement? container) =>
        Children(Child(container, "ProcessDataCollection"), "ProcessData")
            .Select(pd => new IoddProcessData(
                Attr(pd, "id"),
                ParseProcessDataItem(Child(pd, "ProcessDataIn")),
                ParseProcessDataItem(Child(pd, "ProcessDataOut")),
                ParseCondition(Child(pd, "Condition"))))
            .ToArray();

    /// <summary>
    /// A ProcessData entry may lack either direction; the missing side becomes null.
    /// </summary>
    private static IoddProcessDataItem? ParseProcessDataItem(XElement? el)
    {
        // Returning null here lets ProcessData with only inputs or only outputs parse.
        if (el is null)
            return null;
        // A missing bitLength becomes 0; a missing datatype throws, naming the element and its id.
        return new IoddProcessDataItem(
            Attr(el, "id"),
            Int(el, "bitLength") ?? 0,
            ParseDatatypeChild(el) ?? throw new IoddParseException($"<{el.Name.LocalName}> '{Attr(el, "id")}' has no datatype."),
            TextRefOf(Child(el, "Name")),
            TextRefOf(Child(el, "Description")));
    }

    // ------------------------------------------------------------------ user interface

    private static IoddUserInterface ParseUserInterface(XElement? el)
    {
        // Without a UserInterface the shared Empty instance is used.
        if (el is null)
            return IoddUserInterface.Empty;
        // Menus without an id get an empty string; their items come from ParseMenuItems in
        // document order.
        IoddMenu[] menus = Children(Child(el, "MenuCollection"), "Menu").Select(m => new IoddMenu(
            Attr(m, "id") ?? "",
            TextRefOf(Child(m, "Name")),
            ParseMenuItems(m))).ToArray();
        // Per-process-data display settings, parsed by ParseProcessDataDisplay.
        ProcessDataDisplay[] processData = Children(Child(el, "ProcessDataRefCollection"), "ProcessDataRef")
            .Select(ParseProcessDataDisplay).ToArray();
        // Role menu sets that are not present stay null.
        return new IoddUserInterface(
            menus, processData,
            ParseRoleMenuSet(Child(el, "ObserverRoleMenuSet")),
            ParseRoleMenuSet(Child(el, "MaintenanceRoleMenuSet")),
            ParseRoleMenuSet(Child(el, "SpecialistRoleMenuSet")));
    }

    /// <summary>
    /// Walks every child of the menu in order and matches by local name only; children that are not
    /// item references, such as Name, fall through the switch and are ignored.
    /// </summary>
    private static IReadOnlyList<IoddMenuItem> ParseMenuItems(XElement menu)
    {
        var result = new List<IoddMenuItem>();
        foreach (XElement el in menu.Elements())
        {
            // Parsed for every child, including ignored ones, so each item case can attach it.
            IoddCondition? condition = ParseCondition(Child(el, "Condition"));
            switch (el.Name.LocalName)
            {
                // A VariableRef takes one of three forms: nested Button elements become one
                // MenuButton each; a buttonValue attribute becomes a single button; otherwise it
                // is a plain variable reference with display info.
                case "VariableRef":
                    {
                        string variableId = Attr(el, "variableId") ?? "";
                        XElement[] buttons = Children(el, "Button").ToArray();
                        if (buttons.Length > 0)
                        {
                            // A button's own Condition overrides the one on its VariableRef.
                            foreach (XElement button in buttons)
                                result.Add(new MenuButton(variableId, Attr(button, "buttonValue") ?? "")
                                {
                                    Description = TextRefOf(Child(button, "Description")),
                                    ActionStartedMessage = TextRefOf(Child(button, "ActionStartedMessage")),
                                    Condition = ParseCondition(Child(button, "Condition")) ?? condition,
                                });
                        }
                        else if (Attr(el, "buttonValue") is string shortButton)
                        {
                            // The short form has no description or started message, only the
                            // shared condition.
                            result.Add(new MenuButton(variableId, shortButton) { Condition = condition });
                        }
                        else
                        {
                            // Display info that is empty collapses to DisplayInfo.None in
                            // ParseDisplayInfo.
                            result.Add(new MenuVariableRef(variableId)
                            {
                                Display = ParseDisplayInfo(el),
                                AccessRightRestriction = ParseAccessRights(Attr(el, "accessRightRestriction")),
                                Condition = condition,
                            });
                        }
                        break;
                    }
                case "RecordItemRef":
                    // A missing or non-numeric subindex becomes 0; a missing variableId becomes an
                    // empty string.
                    result.Add(new MenuRecordItemRef(Attr(el, "variableId") ?? "", (byte)(Int(el, "subindex") ?? 0))
                    {
                        Display = ParseDisplayInfo(el),
                        AccessRightRestriction = ParseAccessRights(Attr(el, "accessRightRestriction")),
                        Condition = condition,
                    });
                    break;
                case "MenuRef":
                    // Submenu references keep only the target id; no check is made here that the
                    // menu exists.
                    result.Add(new MenuSubmenuRef(Attr(el, "menuId") ?? "") { Condition = condition });
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Builds display settings keyed by record subindex, plus optional settings for the whole item.
    /// </summary>
    private static ProcessDataDisplay ParseProcessDataDisplay(XElement el)
    {
        var infos = new Dictionary<byte, DisplayInfo>();
        foreach (XElement info in Children(el, "ProcessDataRecordItemInfo"))
        {
            // Entries without a numeric subindex are skipped; a repeated subindex overwrites the
            // earlier entry.
            if (Int(info, "subindex") is int sub)
                infos[(byte)sub] = ParseDisplayInfo(info);
        }
        XElement? itemInfo = Child(el, "ProcessDataItemInfo");
        return new ProcessDataDisplay(
            Attr(el, "processDataId") ?? "",
            infos,
            itemInfo is null ? null : ParseDisplayInfo(itemInfo));
    }

    /// <summary>
    /// Each of the four menu ids is read independently and is null when its element is absent.
    /// </summary>
    private static RoleMenuSet? ParseRoleMenuSet(XElement? el)
    {
        if (el is null)
            return null;
        return new RoleMenuSet(
            Attr(Child(el, "IdentificationMenu"), "menuId"),
            Attr(Child(el, "ParameterMenu"), "menuId"),
            Attr(Child(el, "ObservationMenu"), "menuId"),
            Attr(Child(el, "DiagnosisMenu"), "menuId"));
    }

    /// <summary>
    /// All four values are optional; when IsEmpty reports true, the shared DisplayInfo.None is
    /// returned instead of a new instance.
    /// </summary>
    private static DisplayInfo ParseDisplayInfo(XElement? el)
    {
        var info = new DisplayInfo(Double(el, "gradient"), Double(el, "offset"), Int(el, "unitCode"), Attr(el, "displayFormat"));
        return info.IsEmpty ? DisplayInfo.None : info;
    }

    /// <summary>
    /// Missing variableId or value become empty strings; subindex stays null when absent.
    /// </summary>
    private static IoddCondition? ParseCondition(XElement? el) => el is null
        ? null
        : new IoddCondition(Attr(el, "variableId") ?? "", Attr(el, "value") ?? "", (byte?)Int(el, "subindex"));

    // ------------------------------------------------------------------ events / errors

    internal static IReadOnlyList<IoddEvent> ParseEvents(XElement? container) =>
        Children(Child(container, "EventCollection"), "Event")
            .Select(e => new IoddEvent(
                (ushort)RequiredInt(e, "code"),
                ParseEventType(Attr(e, "type")),
                TextRefOf(Child(e, "Name")),
                TextRefOf(Child(e, "Description"))))
            .ToArray();

    /// <summary>
    /// A missing code defaults to 128 and a missing additionalCode to 0; both are cast to byte.
    /// </summary>
    internal static IReadOnlyList<IoddErrorType> ParseErrorTypes(XElement? container) =>
        Children(Child(container, "ErrorTypeCollection"), "ErrorType")
            .Select(e => new IoddErrorType(
                (byte)(Int(e, "code") ?? 128),
                (byte)(Int(e, "additionalCode") ?? 0),
                TextRefOf(Child(e, "Name")),
                TextRefOf(Child(e, "Description"))))
            .ToArray();

    /// <summary>
    /// Standard event references with a missing or non-numeric code are dropped, while a custom
    /// Event without a code throws.
    /// </summary>
    private static IReadOnlyList<ushort> ParseStdEventRefs(XElement? container) =>
        Children(Child(container, "EventCollection"), "StdEventRef")
            .Select(e => Int(e, "code"))
            .Where(c => c.HasValue)
            .Select(c => (ushort)c!.Value)
            .ToArray();

    /// <summary>
    /// Uses the same 128/0 defaults as ParseErrorTypes.
    /// </summary>
    private static IReadOnlyList<(byte Code, byte AdditionalCode)> ParseStdErrorTypeRefs(XElement? container) =>
        Children(Child(container, "ErrorTypeCollection"), "StdErrorTypeRef")
            .Select(e => ((byte)(Int(e, "code") ?? 128), (byte)(Int(e, "additionalCode") ?? 0)))
            .ToArray();

    /// <summary>
    /// A missing or unrecognized type counts as Notification, as does "Notification" itself.
    /// </summary>
    private static EventType ParseEventType(string? value) => value switch
    {
        "Error" => EventType.Error,
        "Warning" => EventType.Warning,
        "Notification" => EventType.Notification,
        _ => EventType.Notification,
    };

    // ------------------------------------------------------------------ texts

    /// <summary>
    /// Parses an <c>ExternalTextCollection</c> element (in a device description)
    /// or the text part of an <c>ExternalTextDocument</c>.
    /// </summary>
    internal static TextCollection ParseTexts(XElement? el)
    {
        // Missing text collections yield the shared Empty instance.
        if (el is null)
            return TextCollection.Empty;
        // Language keys ignore case, so blocks tagged "en" and "EN" share one entry and the later
        // block replaces the earlier.
        var languages = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // Stays "en" when no PrimaryLanguage block is present.
        string primary = "en";
        foreach (XElement block in el.Elements())
        {
            // Blocks are matched by local name only, so these two elements are accepted in any
            // namespace.
            bool isBlock =
                block.Name.LocalName is "PrimaryLanguage" or "Language";
            if (!isBlock)
                continue;
            // A block without xml:lang is treated as English, and a Language block without it can
            // replace the primary English texts.
            string lang = block.Attribute(Xml + "lang")?.Value ?? "en";
            if (block.Name.LocalName == "PrimaryLanguage")
                primary = lang;
            // Text ids are case-sensitive within a language.
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XElement text in Children(block, "Text"))
            {
                string? id = Attr(text, "id");
                if (id is not null)
                    entries.TryAdd(id, Attr(text, "value") ?? "");
            }
            // Each language maps text ids to values; a missing value becomes an empty string.
            languages[lang] = entries;
        }
        return new TextCollection(primary, languages);
    }

    // ------------------------------------------------------------------ xml helpers (namespace aware)

    internal static XElement? Child(XElement? parent, string name) =>
        parent?.Element(N + name);

    /// <summary>
    /// A null parent yields an empty sequence, which lets callers chain through optional elements
    /// without null checks.
    /// </summary>
    internal static IEnumerable<XElement> Children(XElement? parent, string name) =>
        parent?.Elements(N + name) ?? Array.Empty<XElement>();

    /// <summary>
    /// Reads the unqualified textId attribute; missing or empty ids give null, so an absent Name
    /// and an empty reference look the same.
    /// </summary>
    private static TextRef? TextRefOf(XElement? el)
    {
        string? id = el?.Attribute("textId")?.Value;
        return id is { Length: > 0 } ? new TextRef(id) : null;
    }

    /// <summary>
    /// Returns the local part of an xsi:type value, e.g. "x:RecordT" becomes "RecordT"; the prefix
    /// is not resolved to a namespace.
    /// </summary>
    private static string? XsiType(XElement el)
    {
        string? raw = el.Attribute(Xsi + "type")?.Value;
        if (raw is null)
            return null;
        int colon = raw.IndexOf(':');
        return colon < 0 ? raw : raw[(colon + 1)..];
    }

    /// <summary>
    /// Attribute names are unqualified here; only xsi:type and xml:lang need a namespace and are
    /// read elsewhere.
    /// </summary>
    private static string? Attr(XElement? el, string name) => el?.Attribute(name)?.Value;

    /// <summary>
    /// Throws when the attribute is absent; an empty string is still accepted.
    /// </summary>
    private static string Required(XElement el, string name) =>
        Attr(el, name) ?? throw new IoddParseException($"<{el.Name.LocalName}> is missing required '{name}'.");

    /// <summary>
    /// Null, absent or non-numeric input gives null. NumberStyles.Integer allows surrounding
    /// whitespace and a leading sign, so " -5 " parses as -5, but hex and decimal points do not
    /// parse.
    /// </summary>
    private static int? Int(XElement? el, string name) =>
        int.TryParse(Attr(el, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;

    /// <summary>
    /// Parsing failures and missing attributes throw with the same message.
    /// </summary>
    private static int RequiredInt(XElement el, string name) =>
        Int(el, name) ?? throw new IoddParseException($"<{el.Name.LocalName}> is missing required numeric '{name}'.");

    /// <summary>
    /// Separate from RequiredInt so that values above int.MaxValue can still parse; negative values
    /// fail.
    /// </summary>
    private static uint RequiredUInt(XElement el, string name) =>
        uint.TryParse(Attr(el, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint v)
            ? v : throw new IoddParseException($"<{el.Name.LocalName}> is missing required numeric '{name}'.");

    /// <summary>
    /// Invariant culture fixes the decimal point: "0.5" parses, "0,5" does not and gives null;
    /// exponents such as "1e-3" are allowed.
    /// </summary>
    private static double? Double(XElement? el, string name) =>
        double.TryParse(Attr(el, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;

    /// <summary>
    /// Only the four lowercase literal forms are recognized; "True" or "yes" gives null, which
    /// callers usually replace with a default.
    /// </summary>
    private static bool? Bool(XElement? el, string name) => Attr(el, name) switch
    {
        "true" or "1" => true,
        "false" or "0" => false,
        _ => null,
    };
}
