using Integration.Tests;
using iqToolPro.Components.Pages;

namespace Screens.Tests;

/// <summary>The Device Access page: ISDU reads and writes of any index, in the display format chosen.</summary>
public sealed class DeviceAccessPageTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    [Fact]
    public async Task ReadsTheVendorName_WritesAParameterAndReadsItBack_AndShowsTheDevicesRefusal()
    {
        await using var screen = await Screen<DeviceAccess>.OpenAsync(standIn);
        await Read(screen, "0x10", "String");
        await screen.ClickAsync("Read");
        // WaitForAssertion retries until the reply is rendered; StartsWith lets the test pass
        // whatever follows the name in the value field.
        screen.Page.WaitForAssertion(() => Assert.StartsWith("Fictronic GmbH", ReadValue(screen)));

        await Write(screen, "0x40", "ByteArray", "04 B0");
        await screen.ClickAsync("Write");
        screen.Shows("Write successful.");
        await Read(screen, "0x40", "Decimal");
        await screen.ClickAsync("Read");
        // The bytes 04 B0 are 0x04B0, so the Decimal format shows 1200.
        screen.Page.WaitForAssertion(() => Assert.Equal("1200", ReadValue(screen)));
        // Another format shows the same bytes again, without reading them anew.
        await screen.ChangeAsync("select", 0, "Hexadecimal");
        Assert.Equal("0x04B0", ReadValue(screen));
        await screen.ChangeAsync("select", 0, "ByteArray");
        Assert.Equal("04:B0", ReadValue(screen));

        await Write(screen, "0x10", "String", "Other GmbH");
        await screen.ClickAsync("Write");
        // Index 0x10 was read above but refuses this write, and the page names the device's error
        // code and gives its number.
        screen.Shows("IdxNotAccessible (0x8023)");
        await Read(screen, "0x99", "ByteArray");
        await screen.ClickAsync("Read");
        screen.Shows("Read failed: SMI Result(-): IdxNotAvail (0x8011)");
    }

    [Fact]
    public async Task AnEmptyOrMalformedFieldIsRefusedByThePage()
    {
        await using var screen = await Screen<DeviceAccess>.OpenAsync(standIn);
        await Read(screen, "", "ByteArray");
        await screen.ClickAsync("Read");
        screen.Shows("Read failed: Invalid index: ''");
        await Read(screen, "0xZZ", "ByteArray");
        await screen.ClickAsync("Read");
        screen.Shows("Read failed: Invalid index: '0xZZ'");

        await Write(screen, "0x40", "ByteArray", "04 GG");
        await screen.ClickAsync("Write");
        screen.Shows("Write failed: Invalid byte: 'GG'");
        await Write(screen, "0x40", "Decimal", "-1");
        await screen.ClickAsync("Write");
        screen.Shows("Write failed: Invalid decimal: '-1'");

        // The prefix is optional: 12 is index 0x12, the product name.
        await Read(screen, "12", "String");
        await screen.ClickAsync("Read");
        screen.Page.WaitForAssertion(() => Assert.StartsWith("FX-DS300", ReadValue(screen)));
    }

    // Inputs: the port, then the read card's index, subindex and value, then the write card's.
    private static async Task Read(Screen<DeviceAccess> screen, string index, string format)
    {
        await screen.ChangeAsync("input", 1, index);
        await screen.ChangeAsync("select", 0, format);
    }

    /// <summary>
    /// Input 3 is the read card's value field, where the page puts the formatted result.
    /// </summary>
    private static string ReadValue(Screen<DeviceAccess> screen) => screen.Value("input", 3);

    private static async Task Write(Screen<DeviceAccess> screen, string index, string format, string value)
    {
        await screen.ChangeAsync("input", 4, index);
        await screen.ChangeAsync("select", 1, format);
        await screen.ChangeAsync("input", 6, value);
    }
}
