using iqToolPro.Components;
using iqToolPro.Services;

public class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // The log first: everything after this reports through it.
        builder.Services.AddSingleton<ILogFile, DailyLogFile>();
        builder.Services.AddSingleton<AppLogService>();

        // One open IO-Link master.
        builder.Services.AddSingleton<IMasterConnection, IoLinkConnectionService>();
        builder.Services.AddSingleton<MasterEventLog>();

        builder.Services.AddSingleton<IoddFinderKeyProvider>();
        builder.Services.AddSingleton<IIoddCache, IoddDownloadCache>();
        builder.Services.AddSingleton<IIoddFinder, IoddFinderClient>();

        builder.Services.AddSingleton<IoddService>();

        // ValidationSession and DashboardSession are singletons, so every browser tab and circuit
        // shares the same state.
        builder.Services.AddSingleton<ValidationSession>();

        builder.Services.AddSingleton<DashboardSession>();

        // The PDF reports are printed by Microsoft Edge.
        builder.Services.AddScoped<IReportPrinter, EdgeReportPrinter>();

        // A named client, so its base address, timeout and key are set once. The key is
        // resolved inside the factory, when a client is created.
        builder.Services.AddHttpClient("ioddfinder", (services, client) =>
        {
            var configuration = services.GetRequiredService<IConfiguration>();
            var key = services.GetRequiredService<IoddFinderKeyProvider>();
            // Without Iodd:FinderBaseUrl in the configuration, the public IODDfinder address is
            // used.
            client.BaseAddress = new Uri(configuration["Iodd:FinderBaseUrl"] ?? "https://ioddfinder.io-link.com");
            // A missing Iodd:FinderTimeoutSeconds gives 10 seconds, and the value is read as whole
            // seconds.
            client.Timeout = TimeSpan.FromSeconds(configuration.GetValue("Iodd:FinderTimeoutSeconds", 10));

            var apiKey = key.Value;
            // A null or empty key sends no X-API-KEY header at all, rather than an empty one.
            if (apiKey is { Length: > 0 })
                client.DefaultRequestHeaders.Add("X-API-KEY", apiKey);
        });

        // Add services to the container.
        builder.Services.AddRazorComponents()
            .AddInteractiveServerComponents();

        var app = builder.Build();
        // The event log subscribes to the connection when it is created, so it starts with the app:
        // events the master hands over before the Events page first opens are kept.
        app.Services.GetRequiredService<MasterEventLog>();

        // Configure the HTTP request pipeline.
        if (!app.Environment.IsDevelopment())
        {
            // createScopeForErrors gives the error page its own service scope, so scoped services
            // such as the report printer can be resolved while it renders.
            app.UseExceptionHandler("/Error", createScopeForErrors: true);
            app.UseHsts();
        }

        // A URL that matches no page is answered by the themed not-found page of the app,
        // inside its layout, rather than with the browser's own screen.
        app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
        app.UseHttpsRedirection();

        app.UseAntiforgery();

        app.MapStaticAssets();
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(iqToolPro.Components.Routes).Assembly);

        // Both only register lifetime callbacks, so they must run before app.Run, which raises
        // ApplicationStarted.
        LogStartup(app);
        OpenBrowserOnStart(app);

        app.Run();
    }

    /// <summary>
    /// Writes the logbook's first lines - the version, the Windows version, the .NET runtime -
    /// and its last one, so the log of a run always says what ran and when it stopped.
    /// </summary>
    internal static void LogStartup(WebApplication app)
    {
        var log = app.Services.GetRequiredService<AppLogService>();

        // The commit is added in parentheses only when AppVersion.Commit is not null.
        log.LogInfo($"iqToolPro {AppVersion.Number}{(AppVersion.Commit is { } commit ? $" ({commit})" : "")} " +
            $"started on {Environment.OSVersion}, .NET {Environment.Version}.");

        // A log file that cannot be written is reported; the log keeps collecting in memory.
        if (log.File is { Problem: { } problem })
            log.LogWarning(problem);

        // At application shutdown the last line is written and the buffered lines are flushed.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            // This is logged before Flush, so the stop line is part of what reaches the file.
            log.LogInfo("iqToolPro stopped.");
            log.Flush();
        });
    }

    /// <summary>
    /// Opens the default browser at the app's URL once the server is up, so a release copy
    /// started by hand shows itself instead of quietly waiting. In development it stays
    /// quiet, where it would only fight the debugger's own launch.
    /// </summary>
    internal static void OpenBrowserOnStart(WebApplication app)
    {
        if (app.Environment.IsDevelopment())
            return;

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            // This is the first address the server listens on. With none, no browser is opened.
            var url = app.Urls.FirstOrDefault();
            if (url is null)
                return;

            try
            {
                // UseShellExecute hands the URL to the shell's default handler. Without it,
                // Process.Start would try to run the URL as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The failure is only logged: a missing browser must not stop the server.
                app.Services.GetRequiredService<AppLogService>().LogWarning(
                    $"Could not open a browser at {url} ({ex.Message}). Open it by hand.");
            }
        });
    }
}
