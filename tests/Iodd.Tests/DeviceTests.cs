using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using Integration.Tests;
using iqToolPro.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Iodd.Tests;

/// <summary>The app's IODD service and parameter access, connected to the master stand-in.</summary>
public class DeviceTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    private async Task<WebApplicationFactory<Program>> ConnectedAsync(string? portal, string? key, string cache)
    {
        var library = Directory.CreateDirectory(Path.Combine(IoddApp.NewFolder(), "888", "66051")).FullName;
        File.Copy(IoddApp.DeviceIodd, Path.Combine(library, Path.GetFileName(IoddApp.DeviceIodd)));
        // An older revision beside it, which the library must not prefer.
        File.WriteAllText(Path.Combine(library, "Fictronic-FXDS300-20241231-IODD1.1.xml"),
            File.ReadAllText(IoddApp.DeviceIodd).Replace("version=\"V1.0.2\"", "version=\"V0.9\""));
        // LibraryRoot goes two levels up from the device folder, to the new folder that holds
        // 888/66051.
        var app = IoddApp.Start(new()
        {
            ["Master:G06Key"] = standIn.KeyHex, ["Iodd:AutoDownload"] = "false", ["Iodd:FinderBaseUrl"] = portal,
            ["Iodd:FinderKey"] = key, ["Iodd:CacheFolder"] = cache, ["Iodd:LibraryRoot"] = Path.GetDirectoryName(Path.GetDirectoryName(library)),
        });
        var master = app.Services.GetRequiredService<IMasterConnection>();
        await master.ConnectAsync(standIn.LinkPath);
        Assert.Equal(ConnectionState.Connected, master.State);
        return app;
    }

    [Fact]
    public async Task ThePortIsBoundFromThePortal_ThenTheCache_ThenTheLibrary()
    {
        var cache = IoddApp.NewFolder();
        // Disposing the portal at once leaves a URL with no listener behind it, which the later
        // runs use as an unreachable portal.
        var closed = new Portal(zip: null);
        closed.Dispose();

        // The first app downloads from the live portal; the second shares the same cache folder
        // but has the closed portal, so it can only bind from the cache.
        using (var portal = new Portal(IoddApp.Zip(IoddApp.DeviceIodd)))
        await using (var app = await ConnectedAsync(portal.Url, Portal.Key, cache))
            Assert.Equal(IoddSource.Portal, (await app.Services.GetRequiredService<IoddService>().AutoBindAsync(1))?.Source);

        await using (var app = await ConnectedAsync(closed.Url, Portal.Key, cache))
            Assert.Equal(IoddSource.Cache, (await app.Services.GetRequiredService<IoddService>().AutoBindAsync(1))?.Source);

        // With the cache deleted and no finder key, AutoBindAsync finds nothing and notes the
        // finder as not configured. MatchFromPortAsync still falls back to the library and picks
        // the V1.0.2 file over the V0.9 copy.
        Directory.Delete(cache, recursive: true);
        await using (var app = await ConnectedAsync(closed.Url, key: null, cache))
        {
            var iodd = app.Services.GetRequiredService<IoddService>();
            Assert.Null(await iodd.AutoBindAsync(1));
            Assert.StartsWith("IODDfinder is not configured", iodd.FinderNote(1));

            var loaded = await iodd.MatchFromPortAsync(1);
            Assert.Equal((IoddSource.Library, "V1.0.2"), (loaded?.Source, loaded?.Device.DocumentInfo.Version));
        }
    }

    [Fact]
    public async Task AParameterIsReadAndWritten_AnOutOfRangeValueRefused_AndAButtonPressed()
    {
        await using var app = await ConnectedAsync(portal: null, key: null, IoddApp.NewFolder());
        var device = (await app.Services.GetRequiredService<IoddService>().MatchFromPortAsync(1))!.Device;
        var access = new IoddParameterAccess(app.Services.GetRequiredService<IMasterConnection>().Smi!, device, 1);
        var entries = IoddMenuBuilder.BuildTree(device, device.Menu("M_Parameter")!);
        // The first parameter row of M_Parameter is the teach setpoint, in the menu order that
        // MenuTreeTests checks.
        var setpoint = entries.OfType<ParameterEntry>().First().Row;
        // Parsing and formatting both go through the row's datatype and display, so the text
        // "75.5" becomes raw counts and the raw counts read back as "75.5 mm".
        IoddValue Parse(string text) => IoddValueParser.Parse(text, setpoint.Datatype, setpoint.Display);
        async Task<string> ReadAsync() => IoddValueFormatter.Format(await access.ReadAsync(setpoint), setpoint.Datatype, setpoint.Display, device);

        Assert.Equal("50.0 mm", await ReadAsync());
        await access.WriteAsync(setpoint, Parse("75.5"));
        Assert.Equal("75.5 mm", await ReadAsync());

        // 400.0 lies above the setpoint's 300.0 limit. WriteAsync refuses it with the
        // description's range message, while WriteUncheckedAsync passes it on, and the device's
        // refusal comes back as an SmiException carrying ParValGtLim.
        var beforeTheDevice = await Assert.ThrowsAsync<InvalidOperationException>(() => access.WriteAsync(setpoint, Parse("400.0")));
        var byTheDevice = await Assert.ThrowsAsync<SmiException>(() => access.WriteUncheckedAsync(setpoint, Parse("400.0")));
        Assert.Contains("outside the permitted range", beforeTheDevice.Message);
        Assert.Equal(SmiErrorCode.ParValGtLim, byTheDevice.ErrorCode);

        // A condition naming a field of a record is decided on that field of the whole record.
        var hysteresis = entries.OfType<ParameterEntry>().Single(e => e.Row.Name == "Hysteresis").Row;
        // The condition holds the hysteresis's current text and its subindex, so it must come out
        // true when the whole V_SwitchConfig record is read.
        var onField = new IoddCondition("V_SwitchConfig", (await access.ReadAsync(hysteresis)).ToText(), hysteresis.Subindex);
        Assert.True((await access.EvaluateAllAsync([onField]))[onField]);

        // Pressing the menu's only button, which restores the factory settings, puts the setpoint
        // back to 50.0 mm after the earlier 75.5 write.
        await access.PressAsync(entries.OfType<ButtonEntry>().Single().Button);
        Assert.Equal("50.0 mm", await ReadAsync());
    }
}
