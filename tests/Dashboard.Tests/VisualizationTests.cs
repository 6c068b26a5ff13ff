using galnoria.com.iqCommLib.iqLink_G06;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using Integration.Tests;
using iqToolPro.Services;

namespace Dashboard.Tests;

/// <summary>The visualization's signals: the catalog, sampling the stand-in, the CSV export.</summary>
public class VisualizationTests
{
    readonly IReadOnlyList<SignalDescriptor> _catalog = SignalCatalog.Build(DashboardTests.Device);

    /// <summary>
    /// Single throws when no signal, or more than one, has the name, so a renamed signal fails the
    /// test here.
    /// </summary>
    SignalDescriptor Signal(string displayName) => _catalog.Single(s => s.DisplayName == displayName);

    [Fact]
    public void Catalog_ListsProcessDataInFirst_ThenReadableParametersByIndex()
    {
        // The process data signals come first. All the rest are parameters, sorted by index and
        // then subindex, and the System Command is left out.
        Assert.Equal(["PD In · Distance", "PD In · Switching signal"], _catalog.Take(2).Select(s => s.DisplayName));
        var parameters = _catalog.Skip(2).ToList();
        Assert.All(parameters, s => Assert.Equal(SignalKind.Parameter, s.Kind));
        Assert.Equal(parameters.OrderBy(s => s.Row!.Index).ThenBy(s => s.Row!.Subindex), parameters);
        Assert.DoesNotContain(parameters, s => s.Row!.VariableId == "V_SystemCommand");

        var switchPoint = Signal("Param · Switch point (67.1)");
        Assert.True(switchPoint.IsWritable && switchPoint.IsNumeric);
        Assert.Equal(("mm", 5.0, 300.0), (switchPoint.Unit, switchPoint.Min, switchPoint.Max));
        Assert.Equal((-819.2, 819.1), (Signal("PD In · Distance").Min, Signal("PD In · Distance").Max));
        Assert.False(Signal("PD In · Switching signal").IsWritable);
    }

    [Fact]
    public void Csv_OfTwoSignals_HasATimeColumnAndOneColumnEach()
    {
        var started = new DateTimeOffset(2025, 1, 15, 8, 0, 0, TimeSpan.Zero);
        // The distance has samples at 0 and 50 ms, but the device status only at 50 ms, with no
        // number and only a text.
        var columns = new SignalCsv.Column[]
        {
            new(Signal("PD In · Distance"), [new(TimeSpan.FromMilliseconds(0), 120.5, "120.5 mm"), new(TimeSpan.FromMilliseconds(50), 121, "121.0 mm")]),
            new(Signal("Param · Device status (36)"), [new(TimeSpan.FromMilliseconds(50), null, "Failure, see log")]),
        };

        // Build ends every row, the last included, with CRLF, so the split leaves an empty last
        // element.
        var lines = SignalCsv.Build(columns, started).Split("\r\n");

        // A signal's unit is added in brackets after its name, and a signal without one gets no
        // brackets.
        Assert.Equal("Time,Elapsed since sampling start [ms],PD In · Distance [mm],Param · Device status (36)", lines[0]);
        // A numeric sample is written without its unit, and a column with no sample at that time
        // gets an empty cell.
        Assert.Equal("2025-01-15T08:00:00.000+00:00,0,120.5,", lines[1]);
        // With no number, the sample's text is written, quoted because it holds a comma.
        Assert.Equal("2025-01-15T08:00:00.050+00:00,50,121,\"Failure, see log\"", lines[2]);
        Assert.Equal("", lines[3]);
        // Encode puts the UTF-8 byte order mark before the text.
        Assert.Equal([0xEF, 0xBB, 0xBF, (byte)'T'], SignalCsv.Encode(lines[0])[..4]);
        // The file name holds the port and the device name with its spaces turned into hyphens,
        // then the sampling start as yyyyMMdd-HHmmss.
        Assert.Equal("iqToolPro-visualization-port1-FX-DS300-Distance-Sensor-20250115-080000.csv",
            SignalCsv.FileName(1, "FX-DS300 Distance Sensor", started));
    }

    public class AgainstTheStandIn(G06StandIn standIn) : IClassFixture<G06StandIn>
    {
        [Fact]
        public async Task Sampling_GivesChangingProcessDataAndParameterValuesAsShown()
        {
            // Finds the line as G06ClientTests does, with the fixture's key and a master
            // identification probe.
            using var transport = TransportClient.Find(115200, new MessageEncryption(standIn.Key),
                line => new SmiClient(line).MasterIdentification(), standIn.LinkPath);
            var catalog = SignalCatalog.Build(DashboardTests.Device);
            using var sampler = new SignalSampler(new SyncSmiClientAdapter(new SmiClient(transport)), DashboardTests.Device, 1, new AppLogService());
            var distance = sampler.Subscribe(catalog.Single(s => s.DisplayName == "PD In · Distance"));
            var temperature = sampler.Subscribe(catalog.Single(s => s.DisplayName == "Param · Internal temperature (70)"));

            sampler.Start();
            // 1.5 seconds of sampling must give at least three distance samples, and more than one
            // value among them.
            await Task.Delay(1500);
            sampler.Stop();

            var samples = distance.Snapshot();
            Assert.Null(distance.LastError);
            Assert.True(samples.Length >= 3, $"{samples.Length} samples");
            Assert.True(samples.Select(s => s.Value).Distinct().Count() > 1, "the distance did not change");
            // The numbers are the shown ones (gradient 0.1), on the same scale as the chart's bounds.
            Assert.All(samples.Append(temperature.Latest!.Value), s => Assert.StartsWith(FormattableString.Invariant($"{s.Value:0.0} "), s.Text));
            Assert.True(sampler.Cycles > 0);
        }
    }
}
