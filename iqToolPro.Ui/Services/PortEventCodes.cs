/*
 * Turns a 16-bit IO-Link event code into display text with an optional suggested action, and tests
 * a qualifier byte for whether the event came from the port. Describe looks for an exact match in
 * the code dictionary first, then scans the range table, and returns null when neither matches.
 * Both tables are static readonly lookups built once with the type, so decoding needs no I/O.
 */
namespace iqToolPro.Services;

/// <summary>Decoded meaning of a port event code (IO-Link spec table A.17).</summary>
public sealed record EventCodeText(string Definition, string? Action = null);

/// <summary>
/// Human-readable IO-Link event codes from the IO-Link spec table A.17. They are decoded
/// locally rather than fetched.
/// </summary>
public static class PortEventCodes
{
    /// <summary>Whether an event came from the port (as opposed to the device).</summary>
    public static bool IsFromPort(byte eventQualifier) => (eventQualifier & 0x08) != 0;

    /// <summary>
    /// Exact entries win over ranges, and a range hit carries only a definition with a null Action.
    /// For example, 0x1801 returns "Startup parametrization error" with "check parameter". 0x2A10
    /// falls in 0x2000–0x2FFF and yields "Safety extensions". 0x1808 is in neither table and yields
    /// null.
    /// </summary>
    public static EventCodeText? Describe(ushort code)
    {
        if (Codes.TryGetValue(code, out var known)) return known;
        // Both bounds are inclusive and ranges are tried in array order. The first hit wins,
        // although the listed ranges do not overlap. Each hit allocates a fresh record rather than
        // reusing one.
        foreach (var (from, to, text) in Ranges)
            if (code >= from && code <= to) return new EventCodeText(text);
        // Unknown codes are not an error here, so callers must handle a null description.
        return null;
    }

    // Exact codes from table A.17.
    private static readonly Dictionary<ushort, EventCodeText> Codes = new()
    {
        [0x1800] = new("No Device (communication)"),
        [0x1801] = new("Startup parametrization error", "check parameter"),
        [0x1802] = new("Incorrect VendorID", "Inspection Level mismatch"),
        [0x1803] = new("Incorrect DeviceID", "Inspection Level mismatch"),
        [0x1804] = new("Short circuit at C/Q", "check wire connection"),
        [0x1805] = new("Overtemperature", "check Master temperature and load"),
        [0x1806] = new("Short circuit at L+", "check wire connection"),
        [0x1807] = new("Overcurrent at L+", "check power supply (e.g. L1+)"),
        [0x1809] = new("Backup inconsistency", "memory out of range (2048 octets)"),
        [0x180A] = new("Backup inconsistency", "identity fault"),
        [0x180B] = new("Backup inconsistency", "Data Storage unspecific error"),
        [0x180C] = new("Backup inconsistency", "upload fault"),
        [0x180D] = new("Parameter inconsistency", "download fault"),
        [0x180E] = new("P24 (Class B) missing or undervoltage"),
        [0x180F] = new("Short circuit at P24 (Class B)", "check wire connection (e.g. L2+)"),
        [0x1810] = new("Short circuit at I/Q", "check wiring"),
        [0x1811] = new("Short circuit at C/Q (if digital output)", "check wiring"),
        [0x1812] = new("Overcurrent at I/Q", "check load"),
        [0x1813] = new("Overcurrent at C/Q (if digital output)", "check load"),
        [0x6000] = new("Invalid cycle time"),
        [0x6001] = new("Revision fault", "incompatible protocol version"),
        [0x6002] = new("ISDU batch failed", "parameter inconsistency?"),
        [0xFF21] = new("DL: Device plugged in (\"NEW_SLAVE\")", "PD stop"),
        [0xFF22] = new("Device communication lost (\"DEV_COM_LOST\")"),
        [0xFF23] = new("Data Storage identification mismatch (\"DS_IDENT_MISMATCH\")"),
        [0xFF24] = new("Data Storage buffer overflow (\"DS_BUFFER_OVERFLOW\")"),
        [0xFF25] = new("Data Storage parameter access denied (\"DS_ACCESS_DENIED\")"),
        [0xFF26] = new("Port status changed", "Use \"SMI_PortStatus\" service for Port status in detail."),
        [0xFF27] = new("Data Storage upload completed and new data object available"),
        [0xFF31] = new("DL: Incorrect Event signalling (\"EVENT\")"),
    };

    // Vendor / safety / wireless ranges from table A.17.
    private static readonly (ushort From, ushort To, string Text)[] Ranges =
    {
        (0x1F00, 0x1FFF, "Vendor specific"),
        (0x2000, 0x2FFF, "Safety extensions"),
        (0x3000, 0x3FFF, "Wireless extensions"),
    };
}
