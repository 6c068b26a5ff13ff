using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Standard;

namespace iqToolPro.Services;

/// <summary>
/// Looks up the device event behind a diagnosis event number.
/// </summary>
/// <remarks>
/// <para>The event's name and description are read from the standard IODD's event
/// catalogue in <see cref="StandardDefinitions"/>.</para>
/// <para>Codes the catalogue does not define fall back to a short list of named codes,
/// then to the reserved code ranges.</para>
/// </remarks>
public static class DeviceEventCodes
{
    /// <summary>
    /// Named, but not defined by the standard IODD, so it can only be told apart by the
    /// code itself.
    /// </summary>
    private static readonly Dictionary<ushort, EventCodeText> SpecificationOnly = new()
    {
        [0xFF91] = new EventCodeText(Definition: "Data Storage upload request (\"DS_UPLOAD_REQ\")",
            Action: "internal, not visible to user"),
    };

    /// <summary>
    /// The event whose name and description are the text to show; an event not in the
    /// catalogue falls back to its range when the code lies in one.
    /// </summary>
    public static EventCodeText? Describe(ushort code, string? language = null)
    {
        var definitions = StandardDefinitions.Default;
        // The catalogue is checked first, so a code it defines is never answered from the named
        // list or the ranges.
        var found = definitions.Event(code);
        if (found is not null)
        {
            var name = definitions.Texts.Get(found.Name, language);
            // If the name has no text for the language, the event counts as unknown and the
            // fallbacks are tried. A found name may still come with a null description.
            if (name is not null)
            {
                var description = definitions.Texts.Get(found.Description, language);
                return new EventCodeText(Definition: name, Action: description);
            }
        }

        if (SpecificationOnly.TryGetValue(code, out var specification))
            return specification;

        foreach (var (low, high, text) in Ranges)
        {
            // Both bounds are inclusive: 0x18FF matches the first range and 0x1900 matches none.
            // The ranges do not overlap, so their order does not change the result.
            if (code < low || code > high)
                continue;
            return text;
        }

        // Null means the code is not in the catalogue, not in the named list and not in any range.
        // Callers must handle it.
        return null;
    }

    private static readonly (ushort Low, ushort High, EventCodeText Text)[] Ranges =
    [
        (0x1800, 0x18FF, new EventCodeText(Definition: "Vendor specific", Action: "described in the device's IODD")),
        (0x8CA0, 0x8DFF, new EventCodeText(Definition: "Vendor specific", Action: "described in the device's IODD")),
        (0xB000, 0xB0FF, new EventCodeText(Definition: "Reserved for Safety extensions", Action: null)),
        (0xB100, 0xBFFF, new EventCodeText(Definition: "Reserved for profiles", Action: null)),
        (0xFFB0, 0xFFB7, new EventCodeText(Definition: "Reserved for Wireless extensions", Action: null)),
    ];
}
