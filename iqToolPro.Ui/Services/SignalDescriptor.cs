using galnoria.com.braroLia.Model;

namespace iqToolPro.Services;

/// <summary>Which IO-Link stream a signal lives in.</summary>
public enum SignalKind { ProcessData, Parameter }

/// <summary>
/// A single monitorable value, normalized across PD channels and parameters so the
/// dashboard can drive one card/history/status pipeline over both.
/// </summary>
public sealed record SignalDescriptor
{
    public required SignalKind Kind { get; init; }

    /// <summary>Stable identity, used for history and how-to-monitor lookups.</summary>
    public required string Key { get; init; }

    /// <summary>
    /// Label also feeds DisplayName: a parameter labelled Setpoint shows as "Param · Setpoint".
    /// </summary>
    public required string Label { get; init; }

    public required IoddDatatype Datatype { get; init; }
    public DisplayInfo Display { get; init; } = DisplayInfo.None;

    /// <summary>Engineering unit symbol (e.g. °C), when the definition declares one.</summary>
    public string? Unit { get; init; }

    public byte Subindex { get; init; }

    public ParameterRow? Row { get; init; }

    /// <summary>Limits for value-sanity checks.</summary>
    public double? Min { get; init; }
    public double? Max { get; init; }

    public bool IsNumeric { get; init; }

    /// <summary>
    /// A signal without a Row is always read-only, whatever its kind.
    /// </summary>
    public bool IsWritable => Row?.IsWritable ?? false;

    /// <summary>Source tag shown on the card, e.g. "PD In · Temperature".</summary>
    public string DisplayName => Kind == SignalKind.ProcessData ? "PD In · " + Label : "Param · " + Label;
}
