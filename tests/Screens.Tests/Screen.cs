using AngleSharp.Dom;
using Integration.Tests;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Screens.Tests;

/// <summary>
/// A page rendered on the app's own services as Program.cs registers them, connected to the master
/// stand-in. The IODD library is the test folder, which holds the stand-in device's IODD.
/// </summary>
public sealed class Screen<TPage> : IAsyncDisposable where TPage : IComponent
{
    private readonly BunitContext _context = new();

    private Screen(IoLinkConnectionService connection, IoddService iodd)
    {
        Connection = connection;
        Iodd = iodd;
        _context.Services.AddSingleton<IMasterConnection>(connection);
        _context.Services.AddSingleton(new AppLogService());
        _context.Services.AddSingleton(iodd);
        _context.Services.AddSingleton(new DashboardSession());
        Page = _context.Render<TPage>();
    }

    public IoLinkConnectionService Connection { get; }
    public IoddService Iodd { get; }
    public IRenderedComponent<TPage> Page { get; }

    public static async Task<Screen<TPage>> OpenAsync(MasterStandInFixture standIn)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Master:G06Key"] = standIn.Protocol == "g06" ? standIn.KeyHex : null,
            ["Iodd:AutoDownload"] = "false",
            ["Iodd:LibraryRoot"] = AppContext.BaseDirectory,
        }).Build();
        var log = new AppLogService();
        var connection = new IoLinkConnectionService(configuration, log);
        await connection.ConnectAsync(standIn.LinkPath);
        Assert.Equal(ConnectionState.Connected, connection.State);
        // IODDfinder and its download cache are not reached while automatic download is off.
        return new Screen<TPage>(connection, new IoddService(configuration, connection, null!, null!, log));
    }

    public IElement Field(string selector, int number = 0) => Page.FindAll(selector)[number];

    public string Value(string selector, int number = 0) => Field(selector, number).GetAttribute("value") ?? "";

    // Found and used on the renderer's thread, so that a poll's render cannot come between.
    public Task ChangeAsync(string selector, int number, object value) =>
        Page.InvokeAsync(() => Field(selector, number).Change(value));

    public Task ClickAsync(string caption) => Page.InvokeAsync(() =>
        Page.FindAll("button").Single(button => button.TextContent.Trim() == caption).ClickAsync(new()));

    public void Shows(string text) =>
        Page.WaitForAssertion(() => Assert.Contains(text, Page.Markup), TimeSpan.FromSeconds(10));

    public async ValueTask DisposeAsync()
    {
        await _context.DisposeAsync();
        Iodd.Dispose();
        Connection.Dispose();
    }
}
