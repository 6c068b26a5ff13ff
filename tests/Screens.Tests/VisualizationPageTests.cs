using Integration.Tests;
using iqToolPro.Components.Pages;

namespace Screens.Tests;

/// <summary>The Visualization page: the signals of the port's IODD, sampled over the master link.</summary>
public sealed class VisualizationPageTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    [Fact]
    public async Task AnIoddBoundWhileTheLinkIsDown_OffersItsSignalsOnceTheLinkIsBack()
    {
        await using var screen = await Screen<Visualization>.OpenAsync(standIn);
        screen.Connection.Disconnect();
        Assert.NotNull(screen.Iodd.MatchFromIdentity(1, 888, 66051));
        await screen.Connection.ConnectAsync(standIn.LinkPath);

        screen.Page.WaitForAssertion(() => Assert.Matches(@"\b[1-9]\d* signal\(s\) available", screen.Page.Markup), TimeSpan.FromSeconds(10));
    }
}
