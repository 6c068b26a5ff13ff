using galnoria.com.iqCommLib.iqLink_G06;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace Integration.Tests;

/// <summary>The SMI client over G06, joined as the app joins them, against the master stand-in.</summary>
public sealed class G06ClientTests : SmiClientTests, IClassFixture<G06StandIn>, IDisposable
{
    private readonly TransportClient _transport;

    public G06ClientTests(G06StandIn standIn)
    {
        _transport = TransportClient.Find(115200, new MessageEncryption(standIn.Key),
            line => new SmiClient(line).MasterIdentification(), standIn.LinkPath);
        Smi = new SyncSmiClientAdapter(new SmiClient(_transport));
    }

    protected override IAsyncSmiClient Smi { get; }

    [Fact]
    public async Task ReadsTheMasterIdentification()
    {
        var ident = await Smi.MasterIdentificationAsync();

        Assert.True(ident.MaxNumberOfPorts >= 2);
        Assert.Equal(ident.MaxNumberOfPorts, ident.PortTypes.Length);
        // The serial number and the version are read from the transport itself, not through SMI.
        Assert.NotNull(G06MasterInfo.SerialNumberText(_transport.ReadSerialNumber()));
        Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", G06MasterInfo.VersionText(_transport.ReadVersion()));
    }

    public void Dispose() => _transport.Dispose();
}
