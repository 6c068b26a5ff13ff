using galnoria.com.braroLia.Parsing;
using galnoria.com.braroLia.Resolution;
using Integration.Tests;
using iqToolPro.Services;
using Microsoft.Extensions.Configuration;

namespace Validation.Tests;

/// <summary>The stand-in's device takes values its IODD forbids.</summary>
public sealed class RangeBrokenStandIn() : MasterStandInFixture("g06", options: "--break range");

/// <summary>The stand-in's master backs the device up under "Restore" instead of restoring it.</summary>
public sealed class RestoreBrokenStandIn() : MasterStandInFixture("g06", options: "--break restore");

/// <summary>The connection and a suite's runner, joined as Program.cs and the validation page join them.</summary>
public static class App
{
    /// <summary>
    /// Resolved once, from the IODD file in the build output folder, and shared by every run in the
    /// process.
    /// </summary>
    public static readonly ResolvedDevice Device = IoddResolver.Resolve(
        IoddFileLoader.Load(Path.Combine(AppContext.BaseDirectory, "Fictronic-FXDS300-20250115-IODD1.1.xml")));

    public static async Task<IoLinkConnectionService> ConnectAsync(MasterStandInFixture standIn)
    {
        var connection = new IoLinkConnectionService(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Master:G06Key"] = standIn.KeyHex }).Build(), new AppLogService());
        await connection.ConnectAsync(standIn.LinkPath);
        return connection;
    }

    /// <summary>Runs the suite's plan on port 1 (or the cases <paramref name="pick"/> picks from it) and keeps the results as the page does.</summary>
    public static async Task<ValidationTabState> RunAsync(MasterStandInFixture standIn, IValidationSuite suite,
        Func<ValidationCase, bool>? pick = null)
    {
        using var connection = await ConnectAsync(standIn);
        var log = new AppLogService();
        // The suite's cases for the device pass through ParameterSnapshot.Around before being kept
        // as the tab's cases.
        var tab = new ValidationTabState { Cases = ParameterSnapshot.Around(suite.BuildCases(Device), Device) };
        // RestoringRunner gets the same SMI client, device, port and log as the runner it wraps.
        var runner = new RestoringRunner(suite.CreateRunner(connection.Smi!, Device, 1, log), connection.Smi!, Device, 1, log);
        // Without pick every case runs; the picked cases are copied into an array before the run
        // starts.
        await runner.RunAllAsync([.. tab.Cases.Where(pick ?? (_ => true))], new Results(tab));
        return tab;
    }

    private sealed class Results(ValidationTabState tab) : IProgress<ValidationResult>
    {
        /// <summary>
        /// A second result with the same case ID replaces the first.
        /// </summary>
        public void Report(ValidationResult value) => tab.Results[value.CaseId] = value;
    }
}

public sealed class ParameterSuiteTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    [Fact]
    public async Task ARunChecksEveryCaseAndTheSetpointPassesReadWriteAndRange()
    {
        var tab = await App.RunAsync(standIn, new ParameterValidationSuite());

        Assert.All(tab.Cases, item => Assert.True(tab.Results.ContainsKey(item.Id), item.Id));
        // Skipped outcomes are allowed; only a Fail or a result flagged RestoreFailed breaks the
        // test.
        Assert.DoesNotContain(tab.Results.Values, result => result.Outcome == ValidationOutcome.Fail || result.RestoreFailed);
        // Pairing each outcome with its case ID makes a failing assertion name the case.
        Assert.All(tab.Cases.Where(item => item.Row?.Index == 64 || item.Group is ValidationGroup.Identity or ValidationGroup.Snapshot),
            item => Assert.Equal((item.Id, ValidationOutcome.Pass), (item.Id, tab.Results[item.Id].Outcome)));
    }
}

public sealed class BrokenRangeTests(RangeBrokenStandIn standIn) : IClassFixture<RangeBrokenStandIn>
{
    [Fact]
    public async Task ADeviceThatTakesAForbiddenValueFailsTheRangeCaseAndGetsItsValueBack()
    {
        // Only the range cases of index 64 are picked, and exactly one result is expected.
        var tab = await App.RunAsync(standIn, new ParameterValidationSuite(),
            item => item.Row?.Index == 64 && item.Id.StartsWith("range:"));

        var result = Assert.Single(tab.Results.Values);
        Assert.Equal(ValidationOutcome.Fail, result.Outcome);
        Assert.Contains("The device accepted", result.Message);
        // The device's value must have been put back even though the case failed.
        Assert.False(result.RestoreFailed);
    }
}

public sealed class DataStorageSuiteTests(G06StandIn standIn) : IClassFixture<G06StandIn>
{
    [Fact]
    public async Task EveryStepPassesAgainstAMasterThatBacksUpAndRestores()
    {
        var tab = await App.RunAsync(standIn, new DataStorageValidationSuite());

        Assert.All(tab.Cases, item => Assert.Equal((item.Id, ValidationOutcome.Pass), (item.Id, tab.Results[item.Id].Outcome)));
    }
}

public sealed class BrokenRestoreTests(RestoreBrokenStandIn standIn) : IClassFixture<RestoreBrokenStandIn>
{
    [Fact]
    public async Task AMasterThatBacksUpUnderRestoreFailsStep7AndThePortIsStillSetBack()
    {
        var tab = await App.RunAsync(standIn, new DataStorageValidationSuite());

        // Step 6.3 passes and 7.6 fails against the broken master, yet 7.7 still passes, so the
        // run goes on after a failed step.
        Assert.Equal(ValidationOutcome.Pass, tab.Results["backup:6.3"].Outcome);
        Assert.Equal(ValidationOutcome.Fail, tab.Results["backup:7.6"].Outcome);
        Assert.Equal(ValidationOutcome.Pass, tab.Results["backup:7.7"].Outcome);
    }
}
