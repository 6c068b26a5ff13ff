using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Services;

/// <summary>
/// The port, held for whichever page is showing. Navigating away must not lose it.
/// </summary>
public interface IMasterConnection
{
    ConnectionState State { get; }
    string? ConnectedPort { get; }
    string? ErrorMessage { get; }

    /// What the connected Master declares about itself. <c>null</c> until resolved.
    MasterIdentResult? MasterIdent { get; }

    /// Which client is on the line.
    ClientKind ActiveClient { get; }

    /// The master's name, firmware version and serial number. <c>null</c> when not known.
    string? MasterName { get; }
    string? FirmwareVersion { get; }
    string? SerialNumber { get; }

    /// What the connection is doing, in words. Empty when there is nothing to say.
    string Progress { get; }
    /// <summary>
    /// Null when no client is connected. Callers must check it before sending anything.
    /// </summary>
    IAsyncSmiClient? Smi { get; }

    /// Raised when anything on this object changes. Pages subscribe rather than poll.
    event Action? StateChanged;

    /// <summary>
    /// Only the host's own serial ports are listed here. A host that picks the port itself relies
    /// on ChooseAndConnectAsync.
    /// </summary>
    string[] AvailablePorts();

    Task ConnectAsync(string portName, CancellationToken ct = default);

    /// Let the host choose the port and connect to it. By default the host refuses,
    /// since it lists its serial ports itself through <c>AvailablePorts</c>.
    Task ChooseAndConnectAsync(PortFilter filter, CancellationToken ct = default)
        => throw new NotSupportedException("This host lists the serial ports itself.");

    void Disconnect();

    /// <summary>
    /// Derived from ActiveClient each time, so it changes whenever the active client changes.
    /// </summary>
    bool IsLegacy => ActiveClient == ClientKind.Legacy;
}
