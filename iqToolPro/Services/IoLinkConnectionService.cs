/*
 * Holds the single connection to an IO-Link master over a serial port and tells listeners about
 * every change. ConnectAsync first resets everything, then probes the candidate ports on a worker
 * thread. On each port it tries a G06 master, which needs the hex key setting, and then a legacy
 * master; the first one that identifies itself is attached. If none answers, every failure reason
 * is joined into one error. Attach and Close swap the line and SMI client under one lock, and
 * StateChanged can fire from the probing thread, since progress text is reported there.
 */
using System.IO.Ports;
using galnoria.com.IQCommLib;
using galnoria.com.iqCommLib.iqLink_G06;
using galnoria.com.iqCommLib.LegacyToSmi;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Services;

/// <summary>
/// The one IO-Link master the app talks to, over a serial port: first tried as an iqLink G06
/// (SMI in AES-encrypted frames, key from the setting Master:G06Key as hex), then as a legacy
/// iqLink / iqInterface.
/// </summary>
public sealed class IoLinkConnectionService : IMasterConnection, IDisposable
{
    private const int BaudRate = 115200;

    private readonly IConfiguration _configuration;
    private readonly AppLogService _log;
    /// <summary>
    /// Attach and Close both take this lock, so the line, the SMI client, the client kind and the
    /// identification change together.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// The open link, either a G06 transport or a legacy communicator; this class owns it, and only
    /// Close disposes it.
    /// </summary>
    private IDisposable? _line;

    public IoLinkConnectionService(IConfiguration configuration, AppLogService log)
    {
        _configuration = configuration;
        _log = log;
    }

    public ConnectionState State { get; private set; }
    public string? ConnectedPort { get; private set; }
    public string? ErrorMessage { get; private set; }
    public MasterIdentResult? MasterIdent { get; private set; }
    public ClientKind ActiveClient { get; private set; }
    public string? MasterName { get; private set; }
    public string? FirmwareVersion { get; private set; }
    public string? SerialNumber { get; private set; }
    public string Progress { get; private set; } = "";
    public IAsyncSmiClient? Smi { get; private set; }

    public event Action? StateChanged;

    /// <summary>
    /// The system's serial ports, and those of the setting Serial:ExtraPorts, which the system
    /// does not list (a pseudo-terminal, for one).
    /// </summary>
    public string[] AvailablePorts() =>
        [.. SerialPort.GetPortNames().Concat(_configuration.GetSection("Serial:ExtraPorts").Get<string[]>() ?? []).Distinct()];

    /// <summary>
    /// Connects to portName, or with null to the first listed port a master answers on. Failing
    /// ends in the Error state with the reason in ErrorMessage.
    /// </summary>
    public async Task ConnectAsync(string? portName, CancellationToken ct = default)
    {
        // Closing first means a repeated connect never leaves two ports open. Listeners see
        // Disconnected and then Connecting.
        Disconnect();
        State = ConnectionState.Connecting;
        Changed();
        try
        {
            // With a null port name, every available port is tried in order: for ["COM3","COM4"],
            // COM4 is tried only if nothing answers on COM3. Task.Run keeps the blocking serial
            // probing off the caller's thread.
            await Task.Run(() => Open(portName is null ? AvailablePorts() : [portName], ct), ct);
            // A Disconnect while the port was being tried wins over the master that answered.
            ct.ThrowIfCancellationRequested();
            State = ConnectionState.Connected;
            Progress = "";
            _log.LogInfo($"Connected to {MasterName ?? "the master"} on {ConnectedPort} ({ActiveClient}, FW {FirmwareVersion}, SN {SerialNumber}).");
        }
        catch (OperationCanceledException)
        {
            // A cancelled connect closes whatever got attached and rethrows. The final Changed
            // below is skipped, but Disconnect raises its own.
            Disconnect();
            throw;
        }
        catch (Exception ex)
        {
            // Close clears ErrorMessage, so the message has to be set after it.
            Close();
            State = ConnectionState.Error;
            ErrorMessage = ex.Message;
            _log.LogWarning("Connecting failed: " + ex.Message);
        }
        Changed();
    }

    public void Disconnect()
    {
        Close();
        State = ConnectionState.Disconnected;
        Changed();
    }

    public void Dispose() => Close();

    private void Open(string[] ports, CancellationToken ct)
    {
        if (ports.Length == 0)
            throw new InvalidOperationException("No serial port found.");

        // One entry per failed attempt, so a port can add two: for example "COM3: no G06 key set
        // (Master:G06Key); COM3: no legacy master (…)".
        var failures = new List<string>();
        foreach (var port in ports)
        {
            ct.ThrowIfCancellationRequested();
            if (TryG06(port, failures) || TryLegacy(port, failures))
            {
                ConnectedPort = port;
                return;
            }
        }

        throw new InvalidOperationException("No master answered: " + string.Join("; ", failures));
    }

    private bool TryG06(string port, List<string> failures)
    {
        var key = _configuration["Master:G06Key"];
        // Without a key the G06 attempt is only recorded as a failure, and just legacy masters can
        // be found.
        if (string.IsNullOrEmpty(key))
        {
            failures.Add($"{port}: no G06 key set (Master:G06Key)");
            return false;
        }

        Report($"Trying {port} as an iqLink G06…");
        MasterIdentResult? ident = null;
        TransportClient transport;
        try
        {
            // A key that is not valid hex makes FromHexString throw inside this try, so it is
            // reported as a failure for this port. ident stays null unless Find invokes the
            // callback.
            transport = TransportClient.Find(BaudRate, new MessageEncryption(Convert.FromHexString(key)),
                line => ident = new SmiClient(line).MasterIdentification(), port);
        }
        catch (Exception ex)
        {
            failures.Add($"{port}: no G06 master ({ex.Message})");
            return false;
        }

        try
        {
            FirmwareVersion = G06MasterInfo.VersionText(transport.ReadVersion());
            SerialNumber = G06MasterInfo.SerialNumberText(transport.ReadSerialNumber());
        }
        catch (Exception ex)
        {
            // Find has already opened the transport, so it is disposed before the legacy attempt
            // tries the same port.
            transport.Dispose();
            failures.Add($"{port}: G06 master without version or serial number ({ex.Message})");
            return false;
        }

        // This path never sets MasterName, so the connect log falls back to "the master".
        Attach(transport, new SyncSmiClientAdapter(new SmiClient(transport)), ClientKind.SmiG06, ident);
        return true;
    }

    private bool TryLegacy(string port, List<string> failures)
    {
        Report($"Trying {port} as a legacy iqLink / iqInterface…");
        var comport = new IQComport();
        comport.IQSettings.Comport = port;
        ProtocolCommunicator communicator;
        try
        {
            communicator = ProtocolCommunicator.Connect(comport);
        }
        catch (Exception ex)
        {
            failures.Add($"{port}: no legacy master ({ex.Message})");
            return false;
        }

        try
        {
            var client = new LegacySmiClient(communicator);
            var ident = client.MasterIdentification();
            MasterName = LegacyMasterInfo.Name(ident);
            SerialNumber = LegacyMasterInfo.SerialNumberText(communicator.readIQCommPar(IQPar.IQParProductInfo));
            FirmwareVersion = LegacyMasterInfo.VersionText(communicator.ReadFirmwareVersion());
            Attach(communicator, new SyncSmiClientAdapter(client), ClientKind.Legacy, ident);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure after the communicator opened disposes it, so the next port starts with
            // no open line.
            communicator.Dispose();
            failures.Add($"{port}: legacy master without identification ({ex.Message})");
            return false;
        }
    }

    private void Attach(IDisposable line, IAsyncSmiClient smi, ClientKind kind, MasterIdentResult? ident)
    {
        using (_gate.EnterScope())
        {
            _line = line;
            Smi = smi;
            ActiveClient = kind;
            MasterIdent = ident;
        }
    }

    private void Report(string progress)
    {
        Progress = progress;
        Changed();
    }

    private void Close()
    {
        IDisposable? line;
        using (_gate.EnterScope())
        {
            line = _line;
            _line = null;
            Smi = null;
            ActiveClient = ClientKind.None;
            MasterIdent = null;
            ConnectedPort = MasterName = FirmwareVersion = SerialNumber = ErrorMessage = null;
            Progress = "";
        }
        // The line is disposed only after the lock is released, so a slow port close never holds
        // the gate.
        line?.Dispose();
    }

    /// <summary>
    /// Handlers run synchronously on whichever thread made the change.
    /// </summary>
    private void Changed() => StateChanged?.Invoke();
}
