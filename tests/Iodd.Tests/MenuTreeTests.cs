/*
 * Loads and resolves the sample IODD, takes the Specialist role's parameter menu and flattens it
 * with IoddMenuBuilder.BuildTree into entries that each carry a depth. The test checks the
 * entries' order and nesting, the index data of one row, that row's condition, and the button's
 * started message.
 */
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Parsing;
using galnoria.com.braroLia.Resolution;
using iqToolPro.Services;

namespace Iodd.Tests;

/// <summary>The menus of the IODD page, built from the sample device's IODD.</summary>
public class MenuTreeTests
{
    [Fact]
    public void TheParameterMenuHoldsItsRowsSubmenuConditionAndButton()
    {
        var device = IoddResolver.Resolve(IoddFileLoader.Load(IoddApp.DeviceIodd));
        var menus = device.UserInterface.For(UserRole.Specialist)!;

        var entries = IoddMenuBuilder.BuildTree(device, device.Menu(menus.ParameterMenuId!)!);

        Assert.Null(device.UserInterface.For(UserRole.Observer)!.ParameterMenuId);
        // The depth-1 entries follow the depth-0 "Switching output" entry, nested one level below
        // it.
        Assert.Equal(["Teach setpoint 0", "Operating mode 0", "Key lock 0", "Switching output 0", "Switch point 1",
                      "Hysteresis 1", "Switching logic 1", "Restore factory settings 0"],
            entries.Select(e => e switch { ParameterEntry p => p.Row.Name, SubmenuEntry s => s.Name, ButtonEntry b => b.Label, _ => "" } + " " + e.Depth));
        var logic = entries.OfType<ParameterEntry>().Single(e => e.Row.Name == "Switching logic");
        // Switching logic is subindex 3 of index 67, and its parent record allows subindex access.
        Assert.Equal(((ushort)67, (byte)3, (bool?)true), (logic.Row.Index, logic.Row.Subindex, logic.Row.ParentRecord?.SubindexAccessSupported));
        Assert.Equal(new IoddCondition("V_OperatingMode", "1"), logic.Condition);
        Assert.Equal("Restoring factory settings...", entries.OfType<ButtonEntry>().Single().StartedMessage);
    }
}
