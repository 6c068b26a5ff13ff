/*
 * Turns a parsed IODD into a ResolvedDevice. Variable and process data datatypes are resolved
 * against the document's datatype scope, standard variable refs are merged in, and device-defined
 * events and error types are combined with standard ones. Menu references are checked last. Every
 * problem goes into one warnings list, shared by the local Index function, the datatype callbacks,
 * ResolveItem and ValidateMenus, and then handed to the result. Inline variables are indexed
 * before standard refs, so an inline definition wins an id clash.
 */
using System.Linq;
using System.Collections.Generic;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Standard;

namespace galnoria.com.braroLia.Resolution;

/// <summary>
/// Resolves a parsed <see cref="IoddDocument"/> into a <see cref="ResolvedDevice"/>: resolves
/// <c>xsi:type</c> datatype references, merges StdVariableRefs and looks up Std references
/// through a <see cref="StandardDefinitions"/> set.
///
/// Unresolvable references produce <b>warnings, not exceptions</b> — real IODDs are sloppy and
/// every consumer downstream needs a best-effort tree anyway.
/// </summary>
public static class IoddResolver
{
    public static ResolvedDevice Resolve(
        IoddDocument document,
        StandardDefinitions? standard = null,
        string? language = null)
    {
        // A null argument falls back to the shared default set, so later standard lookups never
        // see null.
        standard ??= StandardDefinitions.Default;
        var warnings = new List<string>();

        // ---- Variables: inline, then StdVariableRef merged in.
        var scope = document.Datatypes;
        // Ordinal comparison makes variable ids case-sensitive, and the UI lookups by id use the
        // same rule.
        var byId = new Dictionary<string, IoddVariable>(System.StringComparer.Ordinal);
        var byIndex = new Dictionary<ushort, IoddVariable>();

        void Index(IoddVariable variable)
        {
            // The first definition of an id wins. A duplicate is reported and also kept out of
            // byIndex, so both maps agree on which definition is used.
            if (!byId.TryAdd(variable.Id, variable))
            {
                warnings.Add($"Duplicate variable id '{variable.Id}'; the first definition is used.");
                return;
            }
            // A second variable with a new id but an Index already taken stays reachable by id
            // only, and no warning is raised.
            byIndex.TryAdd(variable.Index, variable);
        }

        foreach (var variable in document.Variables.Variables)
        {
            // The record copy replaces only Datatype. The callback adds one warning for each
            // unknown datatype id that the resolver reports.
            var resolved = variable with
            {
                Datatype = DatatypeResolution.Resolve(variable.Datatype, scope,
                    id => warnings.Add($"Variable '{variable.Id}' references unknown datatype '{id}'.")),
            };
            Index(resolved);
        }

        foreach (var stdRef in document.Variables.StandardRefs)
        {
            // A failed merge means the id is not a known standard variable, so the reference is
            // dropped and a warning is added.
            if (standard.TryMerge(stdRef, out var variable))
                Index(variable);
            else
                warnings.Add($"StdVariableRef '{stdRef.Id}' is not a standard variable.");
        }

        // ---- Process data.
        var processData = document.ProcessData.Select(pd => pd with
        {
            In = ResolveItem(pd.In, scope, warnings),
            Out = ResolveItem(pd.Out, scope, warnings),
        }).ToArray();

        // ---- Events.
        var events = new Dictionary<ushort, IoddEvent>();
        // Device-defined events are keyed by code, and a later entry with the same code overwrites
        // an earlier one.
        foreach (var @event in document.Events)
            events[@event.Code] = @event;
        foreach (var code in document.StandardEventRefs)
        {
            var standardEvent = standard.Event(code);
            // TryAdd lets a device-defined event take precedence over the standard event with the
            // same code.
            if (standardEvent is not null)
                events.TryAdd(code, standardEvent);
            else
                warnings.Add($"StdEventRef code {code} (0x{code:X4}) is not a standard event.");
        }

        // ---- Application-specific E-codes.
        var errorTypes = new Dictionary<ushort, IoddErrorType>();
        foreach (var errorType in document.ErrorTypes)
            errorTypes[errorType.Combined] = errorType;
        foreach (var (Code, AddCode) in document.StandardErrorTypeRefs)
        {
            // Packs the code into the high byte and the additional code into the low byte, for
            // example 0x80 and 0x11 give 0x8011. ResolvedDevice.ErrorType builds its lookup key
            // the same way.
            var combined = (ushort)((Code << 8) | AddCode);
            if (standard.ErrorType(Code, AddCode) is { } standardError)
                errorTypes.TryAdd(combined, standardError);
            else
                warnings.Add($"StdErrorTypeRef 0x{combined:X4} is not a standard error type.");
        }

        // ---- UI menu references that do not resolve to anything.
        ValidateMenus(document.UserInterface, byId, warnings);

        return new ResolvedDevice(
            document.Identity,
            document.DocumentInfo,
            byId,
            byIndex,
            processData,
            document.UserInterface,
            events,
            errorTypes,
            document.Texts,
            standard,
            warnings,
            document.SourcePath)
        {
            Language = language,
            Features = document.Features,
            CommProfile = document.CommProfile,
        };
    }
    /// <summary>
    /// A null In or Out passes through as null, and no warning is added for it.
    /// </summary>
    private static IoddProcessDataItem? ResolveItem(
        IoddProcessDataItem? item,
        IReadOnlyDictionary<string, IoddDatatype> scope,
        List<string> warnings) =>
        item is null
            ? null
            : item with
            {
                Datatype = DatatypeResolution.Resolve(item.Datatype, scope,
                    id => warnings.Add($"ProcessData '{item.Id}' references unknown datatype '{id}'.")),
            };

    private static void ValidateMenus(
        IoddUserInterface ui,
        IReadOnlyDictionary<string, IoddVariable> variables,
        List<string> warnings)
    {
        // Submenu refs and role menu sets are checked against this id set, not against variables.
        var menuIds = ui.Menus.Select(m => m.Id).ToHashSet(System.StringComparer.Ordinal);
        foreach (var menu in ui.Menus)
        foreach (var item in menu.Items)
        {
            switch (item)
            {
                // Only missing targets match these cases. Items that resolve fall through the
                // switch silently, and so do item kinds not listed here.
                case MenuVariableRef v when !variables.ContainsKey(v.VariableId):
                    warnings.Add($"Menu '{menu.Id}' references unknown variable '{v.VariableId}'.");
                    break;
                case MenuRecordItemRef r when !variables.ContainsKey(r.VariableId):
                    warnings.Add($"Menu '{menu.Id}' references unknown variable '{r.VariableId}'.");
                    break;
                case MenuButton b when !variables.ContainsKey(b.VariableId):
                    warnings.Add($"Menu '{menu.Id}' has a button on unknown variable '{b.VariableId}'.");
                    break;
                case MenuSubmenuRef m when !menuIds.Contains(m.MenuId):
                    warnings.Add($"Menu '{menu.Id}' references unknown submenu '{m.MenuId}'.");
                    break;
            }
        }

        // A role with no menu set is skipped, and so is any menu slot left null within a set.
        foreach (var role in new[] { UserRole.Observer, UserRole.Maintenance, UserRole.Specialist })
        {
            var set = ui.For(role);
            if (set is null) continue;
            foreach (var id in new[] { set.IdentificationMenuId, set.ParameterMenuId, set.ObservationMenuId, set.DiagnosisMenuId })
                if (id is not null && !menuIds.Contains(id))
                    warnings.Add($"{role} role menu set references unknown menu '{id}'.");
        }
    }
}
