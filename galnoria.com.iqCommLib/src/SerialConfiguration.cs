using System.IO.Ports;

namespace galnoria.com.IQCommLib;

/// <summary>
/// Port and Baudrate must be given at construction. The timeouts are init-only and may stay null.
/// Framing defaults to 8 data bits, no parity, one stop bit.
/// </summary>
public class SerialConfiguration
{
    /// <summary>
    /// Port number
    /// </summary>
    public required uint Port { get; init; }

    /// <summary>
    /// Communication speed in baudrates.
    /// </summary>
    public required int Baudrate { get; init; }

    /// <summary>
    /// Timeout in milliseconds for frame detection. Use 0 to disable.
    /// <p>
    /// Will be used when <see cref="InterbyteTimeout"/> is not set.
    /// </p>
    /// </summary>
    public int? InterframeTimeout { get; init; }

    /// <summary>
    /// Timeout in milliseconds after which a frame is considered to be ended.
    /// Use 0 or null to disable.
    /// <p>
    /// If <see cref="InterframeTimeout"/> and <see cref="InterbyteTimeout"/> are set <see cref="InterbyteTimeout"/>  will be used.
    /// </p>
    /// </summary>
    public int? InterbyteTimeout { get; init; }

    /// <summary>
    /// Default databits. This should not be changed. 
    /// </summary>
    public int DataBits { get; set; } = 8;

    /// <summary>
    /// Default parity. This should not be changed.
    /// </summary>
    public Parity Parity { get; set; } = Parity.None;

    /// <summary>
    /// Default Stopbits. This should not be changed.
    /// </summary>
    public StopBits StopBits { get; set; } = StopBits.One;
}
