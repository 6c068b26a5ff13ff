using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using Integration.Tests;
using iqToolPro.Components.Pages;

namespace Screens.Tests;

/// <summary>The Port page: configuration, power and status of a port.</summary>
public sealed class PortPageTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    // The page's selects: mode, validation & backup, IQ behaviour, power mode; its number inputs:
    // port, cycle time, vendor ID, device ID.
    private const int Mode = 0, Validation = 1, Iq = 2, Power = 3, Cycle = 1, Vendor = 2, Device = 3;

    [Fact]
    public async Task WritesTheConfigurationAndReadsItBack_AndResetDropsEdits()
    {
        await using var screen = await Screen<Port>.OpenAsync(standIn);
        screen.Page.WaitForAssertion(() => Assert.Equal("IolAutostart", screen.Value("select", Mode)));

        await screen.ChangeAsync("select", Mode, "DiCq");
        await screen.ChangeAsync("input[type=number]", Device, "7");
        await screen.ClickAsync("Reset");
        Assert.Equal("IolAutostart", screen.Value("select", Mode));
        Assert.Equal("0", screen.Value("input[type=number]", Device));

        await screen.ChangeAsync("select", Mode, "IolManual");
        await screen.ChangeAsync("select", Validation, "TypeCompatibleV11");
        await screen.ChangeAsync("select", Iq, "DigitalInput");
        await screen.ChangeAsync("input[type=number]", Cycle, "5");
        await screen.ChangeAsync("input[type=number]", Vendor, "888");
        await screen.ChangeAsync("input[type=number]", Device, "66051");
        await screen.ClickAsync("Write");
        screen.Shows("Configuration written successfully.");

        Assert.Equal(new PortConfigResult(PortMode.IolManual, ValidationBackup.TypeCompatibleV11, IqBehavior.DigitalInput,
            CycleTime.FromMs(5), 888, 66051), await screen.Connection.Smi!.ReadbackPortConfigurationAsync(1));
        await screen.ClickAsync("Read");
        screen.Page.WaitForAssertion(() => Assert.Equal("5.0", screen.Value("input[type=number]", Cycle)));
        Assert.Equal(["IolManual", "TypeCompatibleV11", "DigitalInput"], [.. Enumerable.Range(0, 3).Select(n => screen.Value("select", n))]);
        Assert.Equal(["888", "66051"], [screen.Value("input[type=number]", Vendor), screen.Value("input[type=number]", Device)]);
        screen.Shows("5.0 ms (0x32)");

        // A cycle time outside the field's limits is refused by the page, not sent.
        await screen.ChangeAsync("input[type=number]", Cycle, "200");
        await screen.ClickAsync("Write");
        screen.Shows("nothing was written");
        Assert.Equal(CycleTime.FromMs(5), (await screen.Connection.Smi!.ReadbackPortConfigurationAsync(1)).PortCycleTime);
    }

    [Fact]
    public void TheCycleTimeIsEncodedWithinItsLimits()
    {
        // 0 asks for the device's fastest; anything else is rounded up to a step of its time base,
        // and held within 0.4 ms and 132.8 ms.
        Assert.Equal([0x00, 0x04, 0x18, 0x40, 0x41, 0x80, 0xBF, 0xBF],
            new[] { 0, 0.1, 2.31, 6.4, 6.5, 32, 132.8, 200 }.Select(ms => CycleTime.FromMs(ms)));
        foreach (var (encoded, ms) in new (byte, double)[] { (0x00, 0), (0x18, 2.4), (0x41, 6.8), (0xBF, 132.8) })
            Assert.Equal(ms, CycleTime.ToMs(encoded), 9);
        Assert.True(double.IsNaN(CycleTime.ToMs(0xC0)));
    }

    [Fact]
    public async Task PowerOffAndOn_TakesTheDeviceAwayAndBringsItBack()
    {
        await using var screen = await Screen<Port>.OpenAsync(standIn);
        screen.Shows("Operate (0x04)");
        screen.Page.WaitForAssertion(() => Assert.Equal(4, screen.Page.FindAll("select").Count));

        await screen.ChangeAsync("select", Power, "1");
        await screen.ClickAsync("Send");
        screen.Shows("Power command sent.");
        screen.Shows("No device (0x00)");
        await screen.ChangeAsync("select", Power, "2");
        await screen.ClickAsync("Send");
        screen.Shows("Operate (0x04)");
    }
}

/// <summary>The Port page on a legacy master, which holds only the mode of its one port.</summary>
public sealed class LegacyPortPageTests(LegacyStandIn standIn) : IClassFixture<LegacyStandIn>
{
    [Fact]
    public async Task WritesTheModeAndReadsItBack_AndShowsTheProcessDataLengths()
    {
        await using var screen = await Screen<Port>.OpenAsync(standIn);
        // The device's process data: 2 bytes in, 1 byte out.
        screen.Shows(">2 byte(s)<");
        screen.Shows(">1 byte(s)<");

        await screen.ChangeAsync("select", 0, "DiCq");
        await screen.ClickAsync("Write");
        screen.Shows("Configuration written successfully.");
        await screen.ClickAsync("Read");
        screen.Shows("DI on C/Q (0x05)");
        Assert.Equal("DiCq", screen.Value("select"));
    }
}
