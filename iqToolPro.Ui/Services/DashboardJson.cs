/*
 * Reads and writes DashboardLayout as camel-case, indented UTF-8 JSON with enums written by name
 * and null properties omitted. Deserialize turns a parse failure, a zero VendorId or a newer
 * format version into InvalidDataException.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace iqToolPro.Services;

public static class DashboardJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Unset values are left out of the file.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The layout as indented UTF-8 JSON.</summary>
    public static byte[] Serialize(DashboardLayout layout) => System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(layout, Options));

    public static DashboardLayout Deserialize(byte[] bytes)
    {
        DashboardLayout? layout;
        try { layout = JsonSerializer.Deserialize<DashboardLayout>(bytes, Options); }
        catch (JsonException ex) { throw new InvalidDataException($"Not a dashboard file: {ex.Message}", ex); }
        // A zero VendorId counts as naming no device, so valid JSON lacking the field is refused.
        if (layout is null || layout.VendorId == 0)
            throw new InvalidDataException("Not a dashboard file: it names no device type.");
        if (layout.Version > DashboardLayout.CurrentVersion)
            throw new InvalidDataException($"The dashboard was written in format {layout.Version}; this iqToolPro reads up to {DashboardLayout.CurrentVersion}. Update iqToolPro to open it.");
        return layout;
    }

    /// <summary>
    /// Round-trips through JSON to give a separate copy.
    /// </summary>
    public static DashboardLayout Clone(DashboardLayout layout) => Deserialize(Serialize(layout));
}
