using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using iqToolPro.Services;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Components.Pages;

public partial class Validation : IDisposable
{
    [Inject] private IReportPrinter Printer { get; set; } = null!;
    [Inject] private ValidationSession Session { get; set; } = null!;
    [Inject] private AppLogService Log { get; set; } = null!;
    [Inject] private IoddService Iodd { get; set; } = null!;
    [Inject] private IMasterConnection Connection { get; set; } = null!;

    private static readonly IValidationSuite[] Suites =
        [new ParameterValidationSuite(), new DataStorageValidationSuite()];

    // Worst first — decides which icon stands for a phase that holds more than one outcome. Running is first
    // because an open phase shows a spinner until its verdict arrives; Pending and Skipped sink so a failure
    // is never hidden.
    private static readonly ValidationOutcome[] Severity = [
        ValidationOutcome.Running, ValidationOutcome.Fail, ValidationOutcome.Warning,
        ValidationOutcome.Pending, ValidationOutcome.Pass, ValidationOutcome.Skipped
    ];

    private IValidationSuite _suite = Suites[0];
    private byte _portNumber = 1;
    private CancellationTokenSource? _run;

    // The suite's own state for the open port — the seam behind the tabs. Everything the page shows is derived from
    // it, so several suites can stand on one port at a time and disposing the page never loses a finished run.
    private ValidationTabState Tab => Session.For(_suite, _portNumber);

    // Kept in the session, so a replaced page instance still sees a run in flight.
    private bool _busy { get => Session.Busy; set => Session.Busy = value; }
    /// <summary>
    /// Kept in the session, so a replaced page still marks the case in flight.
    /// </summary>
    private string? _runningId { get => Session.RunningId; set => Session.RunningId = value; }

    // True when the open tab's results were made against something that is no longer bound here; single-case
    // reruns are then not offered.
    private bool Stale => Tab.HasRun && !Tab.Describes(_portNumber, Loaded?.Device);

    private LoadedIodd? Loaded => Iodd.For(_portNumber);

    /// <summary>
    /// Without a master ident, the port input is capped at 1.
    /// </summary>
    private int MaxPorts => Connection.MasterIdent is { } ident ? ident.MaxNumberOfPorts : 1;

    /// <summary>
    /// Integer percent. For example, 7 done of 9 countable gives 700 / 9 = 77. It stays 0 when
    /// nothing is countable.
    /// </summary>
    private int Percent => Tab.Countable == 0 ? 0 : Tab.Done * 100 / Tab.Countable;

    private bool Ready =>
        (!_suite.RequiresIodd || Loaded is not null) &&
        (!_suite.RequiresOperate || _status?.PortStatusInfo == PortStatusInfo.Operate);

    private IValidationRunner? Runner
    {
        get
        {
            var smi = Connection.Smi;
            // && binds tighter than ||: no runner without an SMI, or without an IODD when the
            // suite requires one.
            if (smi is null || Loaded is null && _suite.RequiresIodd) return null;
            // Every runner is wrapped so that values it changed are written back after the run.
            return new RestoringRunner(_suite.CreateRunner(smi, Loaded?.Device, _portNumber, Log), smi, Loaded?.Device, _portNumber, Log);
        }
    }

    private sealed record RenderProgress(Action<ValidationResult> Handler) : IProgress<ValidationResult>
    {
        public void Report(ValidationResult value) => Handler(value);
    }

    private sealed record RenderStarting(Action<ValidationCase> Handler) : IProgress<ValidationCase>
    {
        public void Report(ValidationCase value) => Handler(value);
    }

    // Port poll for the controls needing an Operate port, every 500 ms. The timer is constructed in OnInitialized.

    private PortStatusResult? _status;
    private byte _statusPort;
    private System.Threading.Timer? _statusTimer;
    private bool _statusPolling;
    // Port number is the identity: _status can briefly answer the previous port for one poll; on mismatch, unknown is shown.
    private PortStatusResult? StatusNow => _statusPort == _portNumber ? _status : null;

    protected override void OnInitialized()
    {
        _portNumber = Session.PortNumber;
        _suite = Suites.FirstOrDefault(suite => suite.Title == Session.OpenTab) ?? Suites[0];
        Iodd.Changed += OnIoddChanged;
        Connection.StateChanged += OnStateChanged;
        Session.Changed += OnSessionChanged;
        // Due time 0 fires the first poll at once, then every 500 ms on a pool thread. That is why
        // each tick marshals back through InvokeAsync.
        _statusTimer = new System.Threading.Timer(OnStatusTick, null, 0, 500);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Planning and the backup read happen once, after the first render. Later changes arrive
        // through the event handlers.
        if (!firstRender) return;
        await RebuildCasesAsync();
        await ReadBackupModeAsync();
        StateHasChanged();
    }

    public void Dispose()
    {
        Iodd.Changed -= OnIoddChanged;
        Connection.StateChanged -= OnStateChanged;
        Session.Changed -= OnSessionChanged;
        _statusTimer?.Dispose();
        // Cancelling here stops a run whose tab outlives the page. Its results stay in the
        // session.
        _run?.Cancel();
        _run?.Dispose();
    }

    private void OnStatusTick(object? _)
    {
        var smi = Connection.Smi;
        // At most one poll is in flight, and none runs during a run. _statusPolling is cleared
        // only on the render context, after the result is stored.
        if (smi is null || _statusPolling || _busy) return;
        _statusPolling = true;
        // The port is captured so the answer is stamped with the port it was read for. StatusNow
        // hides it if the user has since switched ports.
        var port = _portNumber;
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await smi.GetPortStatusAsync(port);
                await InvokeAsync(async () =>
                {
                    _status = result;
                    _statusPort = port;
                    _statusPolling = false;
                    // Replanning is left out mid-run, so a status change cannot swap the cases
                    // under a running suite.
                    if (!_busy) await CheckRunsAsync();
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                await InvokeAsync(() =>
                {
                    // A failed poll shows the status as unknown rather than keeping the last
                    // answer.
                    _status = null;
                    _statusPolling = false;
                    StateHasChanged();
                });
                Log.LogException($"Port {port} PortStatus poll failed", ex);
            }
        });
    }

    private ValidationBackup? _backup;

    private async Task ReadBackupModeAsync()
    {
        var smi = Connection.Smi;
        if (smi is null) return;
        var port = _portNumber;
        try
        {
            _backup = (await smi.ReadbackPortConfigurationAsync(port)).ValidationBackup;
        }
        catch (Exception ex)
        {
            // Unknown on failure, so the data-storage notice is not shown from a stale read.
            _backup = null;
            Log.LogException($"Port {port} ReadbackPortConfiguration failed", ex);
        }
    }

    // Every tab on this port follows the attached device: a tab whose results no longer match is replanned and says
    // why, and a tab that has neither run nor a plan for this port and device is planned.
    private async Task RebuildCasesAsync()
    {
        var device = Loaded?.Device;
        foreach (var suite in Suites)
        {
            var tab = Session.For(suite, _portNumber);
            var reason = tab.Invalidated(IoddKey.Of(device), StatusNow);
            if (reason is not null)
            {
                // The start time is read before replanning, so the cleared message can still name
                // the run it replaced.
                var started = tab.Run?.Started.ToString("HH:mm");
                await PlanAsync(suite, tab, device);
                tab.ClearedBecause = $"The results of the run at {started} were cleared: {reason}.";
            }
            else if (!tab.HasRun && !tab.IsPlannedFor(_portNumber, device))
            {
                await PlanAsync(suite, tab, device);
            }
        }
    }

    private async Task PlanAsync(IValidationSuite suite, ValidationTabState tab, galnoria.com.braroLia.Resolution.ResolvedDevice? device)
    {
        var port = _portNumber;
        // The old selection is dropped because its key may not exist in the new plan.
        tab.ClearResults();
        tab.SelectedKey = null;
        // Built off the render thread.
        tab.Cases = await Task.Run(() => ParameterSnapshot.Around(suite.BuildCases(device), device));
        // Stamped once the cases are in place, so the tab is never seen planned for the new port with the old cases.
        tab.PlannedFor(port, device);
    }

    private async Task CheckRunsAsync()
    {
        var bound = IoddKey.Of(Loaded?.Device);
        // Every tab on this port: one whose results no longer match the bound IODD or the connection is replanned.
        if (Suites.Any(suite => Session.For(suite, _portNumber).Invalidated(bound, StatusNow) is not null))
            await RebuildCasesAsync();
        // Whatever was just planned — rebuilt, or a past run's own — the connection it was planned against is now
        // the live one, so the tab keeps its results instead of clearing them on the next open.
        foreach (var suite in Suites) Session.For(suite, _portNumber).Remember(StatusNow);
    }

    private async Task OnPortChangedAsync()
    {
        // Written back to the session so a replaced Validation instance opens the same port.
        Session.PortNumber = _portNumber;
        // The port is stored before replanning, so a page replaced mid-rebuild opens the new port.
        await RebuildCasesAsync();
        await ReadBackupModeAsync();
    }

    private void OnIoddChanged() => InvokeAsync(async () =>
    {
        // IODD changes during a run are ignored here. The next idle status poll replans through
        // CheckRunsAsync.
        if (!_busy) await RebuildCasesAsync();
        StateHasChanged();
    });

    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    private void OnSessionChanged() => InvokeAsync(StateHasChanged);

    // ------------------------------------------------------------------- run

    private async Task StartAsync()
    {
        if (!RendererInfo.IsInteractive) return;
        var runner = Runner;
        if (runner is null) return;
        // Any earlier source is cancelled and replaced, so the run gets a live token.
        _run?.Cancel();
        _run?.Dispose();
        _run = new CancellationTokenSource();

        // Captured, because the run mutates this tab from the render context while the page can be gone —
        // see Dispose.
        var suite = _suite;
        // Captured before the first await, so a later tab or port switch cannot redirect this
        // run's verdicts.
        var tab = Tab;
        var port = _portNumber;
        var loaded = Loaded;
        var token = _run.Token;
        var report = new RenderProgress(result => Record(tab, result));
        var starting = new RenderStarting(MarkRunning);

        await RunAsync(tab, async () =>
        {
            // A plan that still matches the port and device is kept and only its results are cleared; otherwise
            // the plan is built afresh.
            if (tab.IsPlannedFor(port, loaded?.Device)) tab.ClearResults();
            else await PlanAsync(suite, tab, loaded?.Device);

            tab.HasRun = true;
            tab.Run = new ValidationRunInfo
            {
                Port = port, Started = DateTimeOffset.Now, Device = loaded?.Device,
                IoddOrigin = loaded?.Origin, Master = Connection.MasterIdent, MasterSerialPort = Connection.ConnectedPort,
                MasterName = Connection.MasterName, FullRun = true
            };
            // The connection the run starts against is remembered with it.
            tab.Remember(StatusNow);
            Session.NotifyChanged();

            try
            {
                await runner.RunAllAsync(tab.Cases, report, token, starting);
            }
            finally
            {
                // Set in finally, so a cancelled or failed run still has an end time in the
                // report.
                tab.Run.Finished = DateTimeOffset.Now;
                // Without a VendorID from the run, the port status is read once more so the report can still
                // identify the device.
                if (tab.Run.VendorId is null)
                {
                    var status = await ReadStatusAsync(port);
                    tab.Remember(status);
                }
            }
        });
    }

    // The cases one rerun click runs: the row's own and those of the rows under it, skipped ones left out,
    // in the order of the plan.
    private IReadOnlyList<ValidationCase> RerunCases(CheckRow row)
    {
        // Ids are gathered into a set and then matched against Tab.Cases, so the rerun keeps the
        // plan's order however the rows list their cases. A case listed on two rows runs once.
        var mine = row.Cases.Concat(Tab.Rows.Where(child => child.ParentKey == row.Key).SelectMany(child => child.Cases))
            .Where(item => item.SkipReason is null)
            .Select(item => item.Id).ToHashSet();
        return Tab.Cases.Where(item => mine.Contains(item.Id)).ToList();
    }

    private Task RerunOneAsync(ValidationCase item) => RerunAsync([item]);

    // Runs the given cases and discards nothing; every verdict reaches Record on the way through.
    private async Task RerunAsync(IReadOnlyList<ValidationCase> items)
    {
        if (!RendererInfo.IsInteractive || items.Count == 0) return;
        var runner = Runner;
        if (runner is null) return;
        // A live source is kept, so Cancel stops a rerun too. A new one is made only when none
        // exists or the last was cancelled.
        if (_run is null || _run.IsCancellationRequested) { _run?.Dispose(); _run = new CancellationTokenSource(); }

        var tab = Tab;
        // A rerun counts as a run, so the report becomes available.
        tab.HasRun = true;
        // The first run's record is kept; a rerun only counts itself and stamps the latest time.
        tab.Run ??= new ValidationRunInfo { Port = _portNumber, Started = DateTimeOffset.Now, Device = Loaded?.Device, IoddOrigin = Loaded?.Origin, Master = Connection.MasterIdent, MasterSerialPort = Connection.ConnectedPort, MasterName = Connection.MasterName, FullRun = false };
        // Remembered here too, refreshing a connection that changed since the tab was planned.
        tab.Remember(StatusNow);
        // Tab.Run is non-null here because of the ??= above.
        tab.Run.Reruns++;
        tab.Run.LastRerun = DateTimeOffset.Now;
        var token = _run.Token;
        var report = new RenderProgress(result => Record(tab, result));
        var starting = new RenderStarting(MarkRunning);
        await RunAsync(tab, () => runner.RunAllAsync(items, report, token, starting));
    }

    private void Cancel() => _run?.Cancel();

    private async Task RunAsync(ValidationTabState tab, Func<Task> action)
    {
        // Auto-binding on this port is paused for the whole run.
        using var _ = Iodd.PauseAutoBind(_portNumber);
        // A new run clears the tab's last error.
        tab.Error = null;
        // While busy, status polls, IODD-driven replanning and tab changes are held off.
        _busy = true;
        StateHasChanged();
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // Done and Countable describe the tab at the moment of cancelling, for example
            // "Cancelled after 4 of 12".
            tab.Error = $"Cancelled after {tab.Done} of {tab.Countable} case(s). " +
                        (_suite.IndependentCases
                            ? "The case in flight finished, including putting its original value back."
                            : "The step in flight stopped, and cleanup ran — its row says whether the port configuration was put back.");
        }
        catch (Exception ex)
        {
            tab.Error = ex.Message;
            Log.LogException($"Port {_portNumber} validation run failed", ex);
        }
        finally
        {
            // Cleared whatever the outcome, so a stuck spinner or a locked page cannot outlive the
            // run.
            _busy = false;
            _runningId = null;
            Session.NotifyChanged();
        }
        // Read again after every run, because a data-storage run reconfigures the port and may
        // leave its backup mode changed.
        await ReadBackupModeAsync();
        StateHasChanged();
    }

    // Reads the port status once more after a run; null when there is no connection or the read fails.
    private async Task<PortStatusResult?> ReadStatusAsync(byte port)
    {
        var smi = Connection.Smi;
        if (smi is null) return null;
        try { return await smi.GetPortStatusAsync(port); }
        catch (Exception ex) { Log.LogException($"Port {port} PortStatus read after the run failed", ex); return null; }
    }

    private bool _reporting;
    private string? _reportError;

    // Builds the report for the open tab and hands it to the printer, which delivers it.
    private async Task ReportAsync()
    {
        // Re-entry is refused while a report is being made or a run is going. With no run yet
        // there is nothing to report.
        if (!RendererInfo.IsInteractive || _busy || _reporting || !Tab.HasRun) return;
        _reporting = true;
        _reportError = null;
        StateHasChanged();
        try
        {
            var suite = _suite.Title;
            var tab = Tab;
            var text = ValidationReport.Build(suite, tab, DateTimeOffset.Now);
            var file = ValidationReport.FileName(suite, tab);
            await Printer.DeliverAsync(text, file);
        }
        catch (Exception ex)
        {
            _reportError = "The report could not be made: " + ex.Message;
            Log.LogException($"Port {_portNumber} validation report failed", ex);
        }
        finally
        {
            _reporting = false;
        }
    }

    /// <summary>
    /// Progress can arrive off the render context, so the running id is set through InvokeAsync.
    /// </summary>
    private void MarkRunning(ValidationCase item) => InvokeAsync(() =>
    {
        _runningId = item.Id;
        Session.NotifyChanged();
    });

    // Records a verdict on the tab its run belongs to, not on whichever tab is open; a heading case, and a case
    // already counted, do not add to Done.
    private void Record(ValidationTabState tab, ValidationResult result) => InvokeAsync(() =>
    {
        // Done grows only on a case's first verdict and never for a heading, so a rerun replaces a
        // result without counting it twice and Done stays at or below Countable.
        if (!tab.Cases.Any(item => item.Id == result.CaseId && item.Heading) && !tab.Results.ContainsKey(result.CaseId)) tab.Done++;
        tab.Results[result.CaseId] = result;
        if (result.RestoreFailed) tab.RestoreFailed = true;
        // The spinner is cleared only if it still points at this case. A later case already marked
        // running keeps it.
        if (_runningId == result.CaseId) _runningId = null;
        Session.NotifyChanged();
    });

    // Counts cases, not rows; heading cases are left out.
    private int Count(ValidationOutcome outcome) =>
        Tab.Cases.Count(item => !item.Heading && OwnOutcome(item) == outcome);

    // A heading's cell is its own result, or else the worst of the rows under it; any other cell is the worst of its
    // own case and, while its group is folded, of the cases under it in the same column.
    private ValidationOutcome? CellOutcome(CheckRow row, CheckColumn column)
    {
        // A heading with its own verdict shows that. Otherwise it shows the worst of its child
        // rows, or its own pending or skipped state when it has no children.
        if (row.Single is { Heading: true } heading)
            return Tab.Results.TryGetValue(heading.Id, out var result)
                ? result.Outcome
                : Worst(Tab.Rows.Where(child => child.ParentKey == row.Key).Select(child => child.Single)
                    .OfType<ValidationCase>().Select(OwnOutcome).DefaultIfEmpty(OwnOutcome(heading)));

        var outcomes = new List<ValidationOutcome>();
        var check = row.In(column);
        if (check is not null) outcomes.Add(OwnOutcome(check));
        // A folded group rolls its children's outcomes into the parent's cell for the same column.
        // An open group shows them on their own rows.
        if (OpenParentKey != row.Key)
            outcomes.AddRange(Tab.Rows.Where(child => child.ParentKey == row.Key)
                .Select(child => child.In(column)).OfType<ValidationCase>().Select(OwnOutcome));
        return outcomes.Count == 0 ? null : Worst(outcomes);
    }

    /// <summary>
    /// Order matters: the running case wins over a stored result, a result over the plan, and only
    /// an unrun case with a skip reason is Skipped.
    /// </summary>
    private ValidationOutcome OwnOutcome(ValidationCase item) => item.Id == _runningId
        ? ValidationOutcome.Running
        : Tab.Results.TryGetValue(item.Id, out var result) ? result.Outcome
        : item.SkipReason is null ? ValidationOutcome.Pending
        : ValidationOutcome.Skipped;

    private static ValidationOutcome Worst(IEnumerable<ValidationOutcome> outcomes)
    {
        var set = outcomes.ToHashSet();
        // An empty set, or outcomes not in Severity, yield Pending.
        return Severity.FirstOrDefault(set.Contains, ValidationOutcome.Pending);
    }

    /// <summary>
    /// No outcome renders a muted dash instead of a badge.
    /// </summary>
    private static RenderFragment CellBadge(ValidationOutcome? outcome) => outcome is { } shown
        ? builder => { builder.OpenElement(0, "span"); builder.AddAttribute(1, "class", "badge " + OutcomeBadge(shown)); builder.AddContent(2, OutcomeLabel(shown)); builder.CloseElement(); }
        : builder => builder.AddMarkupContent(0, "<span class=\"text-muted\">—</span>");

    private static string OutcomeLabel(ValidationOutcome outcome) => outcome switch
    {
        ValidationOutcome.Running => "running",
        ValidationOutcome.Pass => "pass",
        ValidationOutcome.Warning => "warning",
        ValidationOutcome.Fail => "fail",
        ValidationOutcome.Skipped => "skipped",
        _ => "—"
    };

    private static string OutcomeBadge(ValidationOutcome outcome) => outcome switch
    {
        ValidationOutcome.Running => "text-bg-primary",
        ValidationOutcome.Pass => "text-bg-success",
        ValidationOutcome.Warning => "text-bg-warning",
        ValidationOutcome.Fail => "text-bg-danger",
        ValidationOutcome.Skipped => "text-bg-secondary",
        _ => "text-bg-light text-muted"
    };
}
