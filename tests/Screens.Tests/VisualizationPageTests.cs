/*
 * Checks that the Visualization page recovers when the master link is dropped and made again. An
 * IODD matched while the link is down still offers its signals, and a tile added after
 * reconnecting shows sampled values.
 */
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
        // Disconnecting before MatchFromIdentity means the IODD is bound while no link exists.
        screen.Connection.Disconnect();
        Assert.NotNull(screen.Iodd.MatchFromIdentity(1, 888, 66051));
        await screen.Connection.ConnectAsync(standIn.LinkPath);

        OffersSignals(screen);
    }

    [Fact]
    public async Task AfterAReconnect_ATileAddedSamplesTheNewLink()
    {
        await using var screen = await Screen<Visualization>.OpenAsync(standIn);
        Assert.NotNull(screen.Iodd.MatchFromIdentity(1, 888, 66051));
        await AddDistanceTileAsync(screen);
        screen.Connection.Disconnect();
        await screen.Connection.ConnectAsync(standIn.LinkPath);

        await AddDistanceTileAsync(screen);
    }

    /// <summary>
    /// The pattern needs a count that starts with a digit from 1 to 9, so "0 signal(s) available"
    /// does not pass.
    /// </summary>
    private static void OffersSignals(Screen<Visualization> screen) =>
        screen.Page.WaitForAssertion(() => Assert.Matches(@"\b[1-9]\d* signal\(s\) available", screen.Page.Markup), TimeSpan.FromSeconds(10));

    // Adds a Text tile for the distance and waits until it, the page's only tile, shows a sampled number.
    private static async Task AddDistanceTileAsync(Screen<Visualization> screen)
    {
        OffersSignals(screen);
        await screen.ChangeAsync("select", 0, "Text");
        await screen.Page.InvokeAsync(() => screen.Field("input[placeholder]").Input("PD In · Distance"));
        await screen.ClickAsync("Add");
        screen.Page.WaitForAssertion(() =>
        {
            // Assert.Single needs exactly one span.fs-5 on the page, and its text must begin with
            // a digit or a minus sign; any .text-danger element also fails the wait.
            Assert.Matches(@"^-?\d", Assert.Single(screen.Page.FindAll("span.fs-5")).TextContent);
            Assert.Empty(screen.Page.FindAll(".text-danger"));
        }, TimeSpan.FromSeconds(10));
    }
}
