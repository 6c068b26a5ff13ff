using Bunit;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using Integration.Tests;
using iqToolPro.Components.Pages;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace Validation.Tests;

public sealed class DataStoragePageTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    [Fact]
    public async Task ReadSaveLoadUploadAndStore()
    {
        using var connection = await App.ConnectAsync(standIn);
        // The master keeps Data Storage for a port in MANUAL with Backup + Restore.
        await connection.Smi!.SetPortConfigurationAsync(1, new PortConfigResult(
            PortMode.IolManual, ValidationBackup.CompatibleDeviceBackup, IqBehavior.NoSupport, 0, 888, 66051));
        await using var context = new BunitContext();
        // Loose mode lets the page's downloadFile call succeed with no setup while still recording
        // it in Invocations.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddSingleton<IMasterConnection>(connection);
        context.Services.AddSingleton(new AppLogService());
        var page = context.Render<DataStorage>();
        async Task ClickAsync(string caption) =>
            await page.FindAll("button").Single(button => button.TextContent.Trim() == caption).ClickAsync(new());
        void Shows(string text) => page.WaitForAssertion(() => Assert.Contains(text, page.Markup), TimeSpan.FromSeconds(10));

        while ((await connection.Smi.GetPortStatusAsync(1)).PortStatusInfo != PortStatusInfo.Operate) await Task.Delay(100);
        await ClickAsync("Read from master");
        Shows("6 object(s) · 76 bytes total");
        page.WaitForAssertion(() => Assert.Equal(6, page.FindAll("span.badge").Count(badge => badge.TextContent == "same")));
        await ClickAsync("Save to file");
        var saved = context.JSInterop.Invocations["downloadFile"].Single().Arguments;
        Assert.Equal("ds_port1.bin", saved[0]);

        // The appended bytes form an entry for index 0x0040 with length 9 but only one data byte.
        // The entry starts right after the 76 saved bytes, hence offset 76 in the message.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary([.. (byte[])saved[2]!, 0, 64, 0, 9, 1], "damaged.bin"));
        Shows("Load failed: DS entry at offset 76: ISDU_Length=9 exceeds remaining bytes (1).");
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary((byte[])saved[2]!, "ds_port1.bin"));
        Shows("from file");
        await ClickAsync("Upload to master");
        Shows("Data storage uploaded successfully.");

        // A new setpoint reaches the master's copy once the device is told to store it.
        await connection.Smi.DeviceWriteAsync(1, 64, 0, [0x04, 0xD2]);
        await ClickAsync("Read from master");
        // The device's setpoint now differs from the master's stored copy.
        Shows(">different<");
        await ClickAsync("ParamDownloadStore");
        Shows("ParamDownloadStore (0x05) sent to the device on port 1.");
        await ClickAsync("Read from master");
        Shows("04 D2");
        page.WaitForAssertion(() => Assert.DoesNotContain(">different<", page.Markup));
    }
}
