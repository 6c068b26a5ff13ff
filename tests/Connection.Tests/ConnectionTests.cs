using System.Diagnostics;
using galnoria.com.braroLia.Parsing;
using galnoria.com.braroLia.Resolution;
using Integration.Tests;
using iqToolPro.Services;
using Microsoft.Extensions.Configuration;

namespace Connection.Tests;

/// <summary>
/// The legacy stand-in with a short process data sweep: its device's warning event is active for
/// the last 1.2 s of every 12 s, longer than the event log's interval between two checks.
/// </summary>
public sealed class QuickLegacyStandIn() : MasterStandInFixture("legacy", options: "--period 12");

/// <summary>The connection service and the event log as Program.cs registers them, against the master stand-in.</summary>
public static class App
{
    public static IoLinkConnectionService Connection(string? g06KeyHex) => new(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Master:G06Key"] = g06KeyHex }).Build(),
        new AppLogService());

    /// <summary>Waits until the log holds an event that matches, or fails after 30 seconds.</summary>
    public static async Task<LoggedEvent> WaitForAsync(MasterEventLog log, Func<LoggedEvent, bool> match)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(100))
        {
            if (log.Events.FirstOrDefault(match) is { } found) return found;
        }
        throw new TimeoutException("No such event reached the log.");
    }
}

public sealed class G06ConnectionTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    [Fact]
    public async Task ConnectsAndReadsTheStandInsIdentification()
    {
        using var connection = App.Connection(standIn.KeyHex);

        await connection.ConnectAsync(standIn.LinkPath);

        Assert.Equal(ConnectionState.Connected, connection.State);
        Assert.Equal(ClientKind.SmiG06, connection.ActiveClient);
        Assert.Equal(standIn.LinkPath, connection.ConnectedPort);
        Assert.Equal((888, 0x00010001u, 4), (connection.MasterIdent!.VendorId, connection.MasterIdent.MasterId, connection.MasterIdent.MaxNumberOfPorts));
        Assert.Equal("1.0.0.0", connection.FirmwareVersion);
        Assert.Equal("SI-MASTER-0001", connection.SerialNumber);
        Assert.NotNull(await connection.Smi!.GetPortStatusAsync(1));
    }

    [Fact]
    public async Task PortPowerOffAndOnReachTheEventLogWithTheirText()
    {
        using var connection = App.Connection(standIn.KeyHex);
        // Created before connecting, as the app creates it at its start.
        using var events = new MasterEventLog(connection, new AppLogService());
        await connection.ConnectAsync(standIn.LinkPath);

        await connection.Smi!.SetPortPowerAsync(1, 1, 0);
        await connection.Smi.SetPortPowerAsync(1, 2, 0);

        var fromPort = events.Events.Where(e => PortEventCodes.IsFromPort(e.Event.EventQualifier)).ToList();
        Assert.All(fromPort, e => Assert.Equal(1, e.Port));
        Assert.Equal(["DL: Device plugged in (\"NEW_SLAVE\")", "Device communication lost (\"DEV_COM_LOST\")"],
            fromPort.Select(e => PortEventCodes.Describe(e.Event.EventCode)!.Definition));

        events.Clear();
        Assert.Empty(events.Events);
    }
}

public sealed class LegacyConnectionTests(QuickLegacyStandIn standIn) : IClassFixture<QuickLegacyStandIn>
{
    [Fact]
    public async Task ConnectsAndReadsTheStandInsIdentification()
    {
        // A G06 key is set, so the G06 try comes first and fails before the legacy one.
        using var connection = App.Connection(standIn.KeyHex);

        await connection.ConnectAsync(standIn.LinkPath);

        Assert.Equal(ConnectionState.Connected, connection.State);
        Assert.Equal(ClientKind.Legacy, connection.ActiveClient);
        Assert.Equal("iqLink", connection.MasterName);
        Assert.Equal("1.0.0.0", connection.FirmwareVersion);
        Assert.Equal("1001", connection.SerialNumber);
        Assert.Equal(1, connection.MasterIdent!.MaxNumberOfPorts);
    }

    [Fact]
    public async Task TheDevicesEventReachesTheEventLogWithItsIoddText()
    {
        using var connection = App.Connection(null);
        using var events = new MasterEventLog(connection, new AppLogService());
        await connection.ConnectAsync(standIn.LinkPath);

        // Nothing else asks the master: the log's own check of a legacy master's queue brings the event.
        var logged = await App.WaitForAsync(events, e => !PortEventCodes.IsFromPort(e.Event.EventQualifier));

        var device = IoddResolver.Resolve(IoddFileLoader.Load(Path.Combine(AppContext.BaseDirectory, "Fictronic-FXDS300-20250115-IODD1.1.xml")));
        Assert.Equal("Lens dirty", device.Text(device.Event(logged.Event.EventCode)!.Name));
        Assert.Null(events.LastError);
    }
}

public sealed class NoMasterTests
{
    [Fact]
    public async Task APortWithoutAMasterEndsInTheErrorState()
    {
        // A line that opens but where nothing answers, and a port that is not there.
        var silent = Path.Combine(Path.GetTempPath(), $"iqsilent-{Guid.NewGuid():N}");
        using var socat = Process.Start("socat", [$"pty,link={silent},raw,echo=0", "EXEC:sleep 300"]);
        for (var i = 0; i < 50 && !File.Exists(silent); i++) await Task.Delay(100);
        try
        {
            foreach (var port in new[] { silent, silent + "-missing" })
            {
                using var connection = App.Connection(Convert.ToHexString(new byte[32]));

                await connection.ConnectAsync(port).WaitAsync(TimeSpan.FromSeconds(60));

                Assert.Equal(ConnectionState.Error, connection.State);
                Assert.Contains(port, connection.ErrorMessage);
                Assert.Null(connection.Smi);
            }
        }
        finally
        {
            socat.Kill(entireProcessTree: true);
            File.Delete(silent);
        }
    }
}
