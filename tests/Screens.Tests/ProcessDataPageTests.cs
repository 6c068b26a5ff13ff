using System.Globalization;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using Integration.Tests;
using iqToolPro.Components.Pages;

namespace Screens.Tests;

/// <summary>The Process Data page: PD In as it changes, PD Out, and the C/Q line in DI and DO mode.</summary>
public sealed class ProcessDataPageTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    [Fact]
    public async Task ShowsPdInRawThenDecodedThroughTheIodd_AndWritesPdOut()
    {
        await using var screen = await Screen<ProcessData>.OpenAsync(standIn);
        screen.Shows("Process Data In");
        var first = "";
        screen.Page.WaitForAssertion(() => first = Assert.Single(InCells(screen)));
        // The first value must change within ten seconds, which shows that the page keeps polling
        // rather than rendering once.
        screen.Page.WaitForAssertion(() => Assert.NotEqual(first, InCells(screen)[0]), TimeSpan.FromSeconds(10));

        Assert.NotNull(await screen.Iodd.MatchFromPortAsync(1));
        // PDI_Distance: a distance of 14 bits from bit 2 in 0.1 mm, the switching signal in bit 0.
        screen.Page.WaitForAssertion(() =>
        {
            var cells = InCells(screen);
            Assert.Equal(3, cells.Length);
            var raw = Convert.ToUInt16(cells[0].Replace(":", ""), 16);
            // Worked example: raw 0x04B1 shifted this way gives 0x04B1 >> 2 = 300 after the 14-bit
            // mask, shown as 30.0 mm; bit 0 is 1, so the switching signal reads true.
            Assert.Equal(((short)(raw << 16 >> 18 & 0x3FFF) * 0.1).ToString("F1", CultureInfo.InvariantCulture) + " mm", cells[1]);
            Assert.Equal((raw & 1) == 1 ? "true" : "false", cells[2]);
        }, TimeSpan.FromSeconds(5));

        screen.Shows("Laser off");
        await screen.ChangeAsync("input[type=checkbox]", 0, true);
        await screen.ClickAsync("Write PDOut");
        screen.Shows("PDOut written.");
        // The checked box becomes the single output byte 0x01.
        Assert.Equal([0x01], (await screen.Connection.Smi!.GetPDInOutAsync(1)).OutputData);
    }

    [Fact]
    public async Task InDoMode_SetAndClearChangeTheCqLine()
    {
        await using var screen = await Screen<ProcessData>.OpenAsync(standIn);
        var smi = screen.Connection.Smi!;
        // Port 2 is switched to DO on C/Q directly over SMI. The page's port field is then moved
        // to 2, so the page renders the digital output controls.
        await smi.SetPortConfigurationAsync(2, new PortConfigResult(PortMode.DoCq, ValidationBackup.NoDeviceCheck, IqBehavior.NoSupport, 0, 0, 0));
        await screen.ChangeAsync("input[type=number]", 0, "2");
        screen.Shows("DO C/Q — Digital Output");

        await screen.ClickAsync("Set HIGH (1)");
        screen.Shows("PDOut written.");
        Assert.Equal(1, await smi.PDReadbackOutIQAsync(2));
        screen.Shows("HIGH (1)</span>");
        await screen.ClickAsync("Set LOW (0)");
        Assert.Equal(0, await smi.PDReadbackOutIQAsync(2));
        screen.Shows("LOW (0)</span>");
    }

    // The PD In card's cells: the raw data, then each decoded item.
    private static string[] InCells(Screen<ProcessData> screen) =>
        [.. screen.Page.FindAll(".card")[0].QuerySelectorAll("td").Select(cell => cell.TextContent.Trim())];
}
