using System;
using System.Collections.Generic;

namespace galnoria.com.braroLia.Model;

/// <summary>An event declared by the device description.</summary>
/// <remarks>
/// <see cref="Code"/> is the raw 16-bit event code. This type is kept unrelated to
/// <see cref="IoddErrorType"/>, so mixing the two is a compile error.
/// </remarks>
public sealed record IoddEvent(ushort Code, EventType Type, TextRef? Name = null, TextRef? Description = null);

/// <remarks>
/// An error type made of an 8-bit code and an 8-bit additional code. <see cref="Combined"/> gives
/// the 16-bit form. This type is kept distinct from <see cref="IoddEvent"/>.
/// </remarks>
public sealed record IoddErrorType(byte Code, byte AdditionalCode, TextRef? Name = null, TextRef? Description = null)
{
    /// <summary>
    /// Code fills the high byte and AdditionalCode the low byte, so Code 0x80 with AdditionalCode
    /// 0x11 gives 0x8011. The int shift cannot overflow because both inputs are bytes.
    /// </summary>
    public ushort Combined => (ushort)((Code << 8) | AdditionalCode);
}

/// <summary>Vendor/release metadata from an IODD file's <c>DocumentInfo</c> element.</summary>
/// <param name="Version">Schema VERSION attribute, e.g. <c>"1.1.5"</c>.</param>
/// <param name="ReleaseDate">ISO date string, e.g. <c>"2024-04-16"</c>.</param>
/// <param name="Copyright">Copyright line.</param>
public sealed record DocumentInfo(string Version, string ReleaseDate, string Copyright);

/// <summary>Communication profile: IO-Link capabilities and standard port pinouts.</summary>
public sealed record IoddCommProfile
{
    /// <summary>e.g. <c>"1.1"</c>.</summary>
    public string? IoLinkRevision { get; init; }

    /// <summary>e.g. <c>"230.4 kbit/s"</c> — preserved as-is from the file's string value.</summary>
    public string? Bitrate { get; init; }

    /// <summary>Minimum cycle time, converted to microseconds.</summary>
    public int? MinCycleTimeMicroseconds { get; init; }

    /// <summary>Standard I/O (plain digital) mode supported.</summary>
    public bool? SioSupported { get; init; }

    /// <summary>Raw M-sequence capability code from the profile.</summary>
    public int? MSequenceCapability { get; init; }

    /// <summary>Standard connector pinouts and their wire maps.</summary>
    public IReadOnlyList<IoddConnection> Connections { get; init; } = Array.Empty<IoddConnection>();

    /// <summary>
    /// Shared empty instance with null capabilities and no connections. Being a record with
    /// init-only members, it cannot be altered, only copied with a with-expression.
    /// </summary>
    public static readonly IoddCommProfile None = new();
}

/// <remarks><see cref="Name"/> is derived from <see cref="Type"/> by stripping a trailing
/// <c>"ConnectionT"</c>.</remarks>
public sealed record IoddConnection(
    string? Type,
    string? Symbol,
    IReadOnlyList<string> ProductIds,
    IReadOnlyList<IoddWire> Wires)
{
    /// <summary>
    /// Ordinal, case-sensitive match, so "M12_4ConnectionT" becomes "M12_4" but a lowercase
    /// "connectiont" suffix is kept. A Type equal to "ConnectionT" yields an empty string, and a
    /// null Type stays null.
    /// </summary>
    public string? Name => Type?.EndsWith("ConnectionT", StringComparison.Ordinal) == true
        ? Type[..^"ConnectionT".Length]
        : Type;
}

/// <summary>One core of a standard port's pinout.</summary>
/// <param name="Function">e.g. <c>"L+"</c>, <c>"C/Q"</c>, <c>"L-"</c> — preserved as emitted in the file.</param>
public sealed record IoddWire(int Number, string? Color, string? Function);

/// <summary>Optional IO-Link feature flags (parameter access, data storage, manufacturer profile extensions).</summary>
public sealed record IoddFeatures
{
    public bool BlockParameter { get; init; }

    public bool DataStorage { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<uint> ProfileCharacteristics { get; init; } = Array.Empty<uint>();

    /// <summary>
    /// Shared default with both flags false and no profile characteristics.
    /// </summary>
    public static readonly IoddFeatures None = new();
}
