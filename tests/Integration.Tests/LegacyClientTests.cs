using galnoria.com.iqCommLib.LegacyToSmi;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.IQCommLib;

namespace Integration.Tests;

/// <summary>The legacy SMI client over the legacy protocol against the master stand-in.</summary>
public sealed class LegacyClientTests : SmiClientTests, IClassFixture<LegacyStandIn>, IDisposable
{
    private readonly ProtocolCommunicator _communicator;

    public LegacyClientTests(LegacyStandIn standIn)
    {
        var comport = new IQComport();
        comport.IQSettings.Comport = standIn.LinkPath;
        _communicator = ProtocolCommunicator.Connect(comport);
        Smi = new SyncSmiClientAdapter(new LegacySmiClient(_communicator));
    }

    protected override IAsyncSmiClient Smi { get; }

    [Fact]
    public async Task ReadsTheMasterIdentification()
    {
        var ident = await Smi.MasterIdentificationAsync();

        Assert.Equal("iqLink", LegacyMasterInfo.Name(ident));
        // The serial number comes from the product info parameter, read through the communicator
        // rather than through SMI.
        Assert.NotNull(LegacyMasterInfo.SerialNumberText(_communicator.readIQCommPar(IQPar.IQParProductInfo)));
        Assert.NotNull(LegacyMasterInfo.VersionText(_communicator.ReadFirmwareVersion()));
    }

    [Fact]
    public async Task PortStatusGivesTheMasterCycleTimeEncodedAsTheConfigurationDoes()
    {
        var config = await Smi.ReadbackPortConfigurationAsync(1);
        // Writes back the configuration read from the port with only the cycle time changed. The
        // port status must then report the same CycleTime value, which shows that both use one
        // encoding.
        await Smi.SetPortConfigurationAsync(1, config with { PortCycleTime = CycleTime.FromMs(10) });

        Assert.Equal(CycleTime.FromMs(10), (await Smi.GetPortStatusAsync(1)).MasterCycleTime);
    }

    public void Dispose() => _communicator.Dispose();
}
