using System.Linq;
using System.Collections.Generic;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Standard;

namespace galnoria.com.braroLia.Resolution;

/// <summary>
/// Fully resolved view of a device description, ready for the UI.
///
/// Bundles the document, the standard definitions, a language and convenience lookups
/// (variables by id and by Index, menus by id, texts by language).
/// </summary>
public sealed class ResolvedDevice
{
    private readonly TextCollection _deviceTexts;
    private readonly StandardDefinitions _standard;

    internal ResolvedDevice(
        DeviceIdentity identity,
        DocumentInfo documentInfo,
        IReadOnlyDictionary<string, IoddVariable> variablesById,
        IReadOnlyDictionary<ushort, IoddVariable> variablesByIndex,
        IReadOnlyList<IoddProcessData> processData,
        IoddUserInterface userInterface,
        IReadOnlyDictionary<ushort, IoddEvent> events,
        IReadOnlyDictionary<ushort, IoddErrorType> errorTypes,
        TextCollection deviceTexts,
        StandardDefinitions standard,
        IReadOnlyList<string> warnings,
        string? sourcePath)
    {
        Identity = identity;
        DocumentInfo = documentInfo;
        VariablesById = variablesById;
        VariablesByIndex = variablesByIndex;
        ProcessData = processData;
        UserInterface = userInterface;
        Events = events;
        ErrorTypes = errorTypes;
        Warnings = warnings;
        SourcePath = sourcePath;
        _deviceTexts = deviceTexts;
        _standard = standard;
    }

    public DeviceIdentity Identity { get; }
    public DocumentInfo DocumentInfo { get; }
    public string? SourcePath { get; }

    public IReadOnlyDictionary<string, IoddVariable> VariablesById { get; }
    public IReadOnlyDictionary<ushort, IoddVariable> VariablesByIndex { get; }
    public IReadOnlyList<IoddProcessData> ProcessData { get; }
    public IoddUserInterface UserInterface { get; }
    public IReadOnlyDictionary<ushort, IoddEvent> Events { get; }
    public IReadOnlyDictionary<ushort, IoddErrorType> ErrorTypes { get; }

    /// <summary>Warnings produced while resolving — unresolved refs, unknown menus. Best effort, not fatal.</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>Feature flags of the device.</summary>
    public IoddFeatures Features { get; init; } = IoddFeatures.None;

    /// <summary>Communication profile of the device.</summary>
    public IoddCommProfile CommProfile { get; init; } = IoddCommProfile.None;

    /// <summary>The selected language used for text resolution.</summary>
    public string? Language { get; set; }

    /// <summary>All available language codes of the device texts.</summary>
    public IEnumerable<string> AvailableLanguages => _deviceTexts.Languages;

    /// <summary>Resolves a <c>TextRef</c> to the selected language, falling back to the standard texts.</summary>
    public string? Text(TextRef? reference)
    {
        if (reference is null) return null;
        // The fallback order is device texts, then standard texts, then the raw TextId, so a
        // non-null reference never yields null unless TextId is null.
        return _deviceTexts.Get(reference, Language) ?? _standard.Texts.Get(reference, Language) ?? reference.TextId;
    }

    public string? UnitSymbol(int? unitCode) => _standard.Units.Symbol(unitCode);

    public IoddVariable? Variable(string id) => VariablesById.GetValueOrDefault(id);
    /// <summary>
    /// Indexes shared by several variables map to the first one indexed, as kept by the resolver.
    /// </summary>
    public IoddVariable? Variable(ushort index) => VariablesByIndex.GetValueOrDefault(index);

    /// <summary>
    /// This is a linear scan on every call. With duplicate menu ids the first one in list order is
    /// returned.
    /// </summary>
    public IoddMenu? Menu(string id) => UserInterface.Menus.FirstOrDefault(m => m.Id == id);

    public IoddEvent? Event(ushort code) => Events.GetValueOrDefault(code);
    /// <summary>
    /// The key layout must stay identical to the combined code built in IoddResolver.
    /// </summary>
    public IoddErrorType? ErrorType(byte code, byte additionalCode) => ErrorTypes.GetValueOrDefault((ushort)((code << 8) | additionalCode));

    /// <summary>Optional colour rendering and unit for a Process Data value, looked up by ProcessData id.</summary>
    public ProcessDataDisplay? DisplayFor(string? processDataId)
        => processDataId is null ? null : UserInterface.ProcessDataDisplays.FirstOrDefault(d => d.ProcessDataId == processDataId);

    /// <summary>Display name of the device in the selected language.</summary>
    public string DisplayName =>
        Text(Identity.DeviceName)
        ?? Identity.Variants.Select(v => v.ProductId).FirstOrDefault(p => p.Length > 0)
        ?? $"Device 0x{Identity.DeviceId:X}";
}
