using Integration.Tests;
using iqToolPro.Components.Pages;

namespace Screens.Tests;

/// <summary>The Dashboard page: panels of what the port's IODD describes, edited with its catalogue browser.</summary>
public sealed class DashboardPageTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    [Fact]
    public async Task AWritableParameterAddedFromTheBrowser_IsEditable()
    {
        await using var screen = await Screen<Dashboard>.OpenAsync(standIn);
        Assert.NotNull(screen.Iodd.MatchFromIdentity(1, 888, 66051));
        screen.Shows("A sample dashboard was built");
        await screen.ClickAsync("Edit");
        // The Identity panel comes first and holds no parameter, so the first check box is the added item's.
        await screen.Page.InvokeAsync(() => screen.Page.FindAll("button").First(button => button.TextContent == "+ Item").Click());
        await screen.Page.InvokeAsync(() => screen.Page.FindAll("button").First(button => button.TextContent.StartsWith("+ Switch point")).Click());

        Assert.True(screen.Field("input.form-check-input").HasAttribute("checked"));
    }
}
