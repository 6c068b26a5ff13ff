using System.Text;
using galnoria.com.braroLia.Parsing;
using galnoria.com.braroLia.Resolution;
using iqToolPro.Services;

namespace Dashboard.Tests;

/// <summary>The dashboard's catalog, sample layout, layout files and session, on the stand-in's device.</summary>
public class DashboardTests
{
    /// <summary>
    /// Internal and static so that VisualizationTests builds its signal catalog from the same
    /// parsed device.
    /// </summary>
    internal static readonly ResolvedDevice Device =
        IoddResolver.Resolve(IoddFileLoader.Load(Path.Combine(AppContext.BaseDirectory, "Fictronic-FXDS300-20250115-IODD1.1.xml")));

    readonly DashboardCatalog _catalog = DashboardCatalog.Build(Device);

    [Fact]
    public void Catalog_OffersIdentificationParametersProcessDataAndCommands()
    {
        var entries = _catalog.Entries;
        Assert.Equal(DashboardItemKind.Identification, entries[0].Kind);
        // Subindex 1 of V_SwitchConfig is the switch point; subindex 2 resolves as Hysteresis
        // further down.
        Assert.Contains(entries, e => e is { Group: "Parameter › Switching output", Name: "Switch point", VariableId: "V_SwitchConfig", Subindex: 1 });
        Assert.Contains(entries, e => e is { Group: "Process data", Name: "Distance", Kind: DashboardItemKind.ProcessData, Subindex: 1 });
        Assert.Contains(entries, e => e is { Group: "System commands", Name: "Device reset", ButtonValue: "128" });
        // The System Command is offered as its buttons only; a saved parameter pointing at it says why it is not shown.
        Assert.DoesNotContain(entries, e => e.Kind == DashboardItemKind.Parameter && e.VariableId == "V_SystemCommand");
        // A saved item that names the System Command as a parameter still resolves, but to a
        // MissingLine that gives the reason.
        var stale = new DashboardItem { Kind = DashboardItemKind.Parameter, VariableId = "V_SystemCommand" };
        Assert.Contains("executes rather than stores", Assert.IsType<MissingLine>(_catalog.Resolve(stale)).Reason);

        var sample = _catalog.Sample(Device);
        Assert.Equal(["Identity", "Identification", "Parameters", "Observation"], sample.Panels.Select(p => p.Title));
        var items = sample.Panels.SelectMany(p => p.Items).ToList();
        // Every item of the sample layout must resolve against the device the sample was built
        // from.
        Assert.All(items, item => Assert.IsNotType<MissingLine>(_catalog.Resolve(item)));
        Assert.True(items.Single(i => i.VariableId == "V_SwitchConfig" && i.Subindex == 1).Editable);
        Assert.False(items.Single(i => i.VariableId == "V_VendorName").Editable);
    }

    [Fact]
    public void Json_RoundTripGivesBackTheLayout()
    {
        var layout = _catalog.Sample(Device);
        // The width and label are changed so that the round trip is checked on values that differ
        // from the sample's own.
        layout.Panels[1].Width = PanelWidth.Third;
        layout.Panels[1].Items[0].Label = "Maker";

        var back = DashboardJson.Deserialize(DashboardJson.Serialize(layout));

        Assert.Equal((layout.VendorId, layout.DeviceId, layout.DeviceName), (back.VendorId, back.DeviceId, back.DeviceName));
        Assert.Equal(Describe(layout), Describe(back));
        Assert.Equal("Maker", _catalog.Resolve(back.Panels[1].Items[0]).Label);
        // The file name joins the vendor and device IDs in decimal with an underscore.
        Assert.Equal("iqToolPro-dashboard-888_66051.json", DashboardSession.FileName(layout.VendorId, layout.DeviceId));
    }

    [Fact]
    public void Json_LayoutForAnotherDevice_KeepsItsDeviceAndShowsWhatThisOneLacksAsMissing()
    {
        // A layout saved for vendor 310, device 1234 keeps those IDs when read. Its items are
        // resolved against this catalog: subindex 2 of V_SwitchConfig exists here, while an
        // unknown variable, process data subindex 9 and a command button value of 200 do not.
        var json = """
            {"version":1,"vendorId":310,"deviceId":1234,"deviceName":"Other sensor","panels":[{"title":"P","width":"Full","items":[
              {"kind":"Parameter","variableId":"V_SwitchConfig","subindex":2},
              {"kind":"Parameter","variableId":"V_Nowhere","name":"Ghost"},
              {"kind":"ProcessData","subindex":9},
              {"kind":"Command","variableId":"V_SystemCommand","buttonValue":"200"}]}]}
            """;
        var layout = DashboardJson.Deserialize(Encoding.UTF8.GetBytes(json));

        Assert.Equal((310, 1234u), (layout.VendorId, layout.DeviceId));
        Assert.Equal(PanelWidth.Full, layout.Panels[0].Width);
        var lines = layout.Panels[0].Items.Select(_catalog.Resolve).ToList();
        Assert.Equal("Hysteresis", Assert.IsType<ParameterLine>(lines[0]).Label);
        // The reason reads "not in this IODD — name (variable:subindex)", with subindex 0 when the
        // item gave none.
        Assert.Equal("not in this IODD — Ghost (V_Nowhere:0)", Assert.IsType<MissingLine>(lines[1]).Reason);
        Assert.IsType<MissingLine>(lines[2]);
        Assert.IsType<MissingLine>(lines[3]);
    }

    [Fact]
    public void Json_DamagedOrForeignFile_IsRefusedWithItsReason()
    {
        var saved = DashboardJson.Serialize(_catalog.Sample(Device));

        // Cutting the saved JSON after 200 bytes makes it unreadable. A file without a vendor is
        // refused as naming no device type, and version 2 is refused with its format number.
        var damaged = Assert.Throws<InvalidDataException>(() => DashboardJson.Deserialize(saved[..200]));
        Assert.StartsWith("Not a dashboard file:", damaged.Message);
        var noDevice = Assert.Throws<InvalidDataException>(() => DashboardJson.Deserialize("""{"panels":[]}"""u8.ToArray()));
        Assert.Contains("names no device type", noDevice.Message);
        var newer = Assert.Throws<InvalidDataException>(() => DashboardJson.Deserialize("""{"version":2,"vendorId":888}"""u8.ToArray()));
        Assert.Contains("format 2", newer.Message);
    }

    [Fact]
    public void Session_OffersTheSampleOnce_AndKeepsWhetherTheLayoutIsSaved()
    {
        var session = new DashboardSession();
        var layout = _catalog.Sample(Device);

        // TakeSampleTurn answers true only once per vendor and device pair. Even after Forget
        // drops the layout it answers false, so the sample is not offered again.
        Assert.True(session.TakeSampleTurn(888, 66051));
        session.Keep(layout, unsaved: true);
        Assert.Same(layout, session.Get(888, 66051, out var unsaved));
        Assert.True(unsaved);
        session.MarkSaved(888, 66051);
        session.Get(888, 66051, out unsaved);
        Assert.False(unsaved);

        session.Forget(888, 66051);
        Assert.Null(session.Get(888, 66051, out _));
        Assert.False(session.TakeSampleTurn(888, 66051));
    }

    /// <summary>
    /// Flattens every panel and item field into one string, so that a single Assert.Equal compares
    /// two layouts in full.
    /// </summary>
    static string Describe(DashboardLayout layout) => string.Join(" | ", layout.Panels.Select(p =>
        $"{p.Id} {p.Title} {p.Width}: " + string.Join(", ", p.Items.Select(i => $"{i.Id} {i.Kind} {i.VariableId}:{i.Subindex} {i.ButtonValue} {i.Label} {i.Name} {i.Editable}"))));
}
