/*
 * Checks the texts shown for event codes that no IODD describes. Device codes are looked up first
 * in the standard definitions, then among the named codes, then by range. Port codes are looked up
 * in a table, then by its ranges, and a code that no step covers gives null.
 */
using iqToolPro.Services;

namespace Connection.Tests;

/// <summary>The texts the Events page shows for codes that no IODD describes.</summary>
public sealed class EventCodeTests
{
    [Fact]
    public void DeviceCodesComeFromTheStandardDefinitionsThenTheNamedCodesThenTheRanges()
    {
        Assert.Equal(new EventCodeText("Temperature fault – overload", "Clear source of heat"), DeviceEventCodes.Describe(0x4000));
        Assert.StartsWith("Data Storage upload request", DeviceEventCodes.Describe(0xFF91)!.Definition);
        Assert.Equal("Vendor specific", DeviceEventCodes.Describe(0x8CA0)!.Definition);
        Assert.Equal("Reserved for profiles", DeviceEventCodes.Describe(0xBFFF)!.Definition);
        // 0x0001 matches no definition, named code or range, so Describe returns null rather than
        // a general text.
        Assert.Null(DeviceEventCodes.Describe(0x0001));
    }

    [Fact]
    public void PortCodesComeFromTheTableThenItsRanges()
    {
        // IsFromPort is given the event qualifier, not the event code, as the connection tests
        // also pass it.
        Assert.True(PortEventCodes.IsFromPort(0x5C));
        Assert.False(PortEventCodes.IsFromPort(0xE4));
        Assert.Equal(new EventCodeText("Incorrect DeviceID", "Inspection Level mismatch"), PortEventCodes.Describe(0x1803));
        Assert.Equal(new EventCodeText("Vendor specific"), PortEventCodes.Describe(0x1FFF));
        Assert.Null(PortEventCodes.Describe(0x1808));
    }
}
