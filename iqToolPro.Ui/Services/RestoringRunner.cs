using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace iqToolPro.Services;

/// <summary>
/// Runs a list of cases on one port, and — when the list asks for it — puts every
/// read-write parameter back to the value it had before.
///
/// The run reads every one of the device's read-write parameters before it starts and
/// keeps the values, and writes them back once the run is over, also when the run
/// itself stopped with an error.
///
/// When the parameters cannot be read beforehand the run does not take place, and
/// nothing is written back.
/// </summary>
public sealed class RestoringRunner : IValidationRunner
{
    private readonly IValidationRunner _inner;
    private readonly IoddParameterAccess? _access;
    private readonly ResolvedDevice? _device;
    private readonly byte _port;
    private readonly AppLogService _log;

    /// <summary>Every read-write parameter and the value it held before the test ran.</summary>
    private readonly Dictionary<string, IoddValue> _before = new();
    private IReadOnlyList<ParameterRow> _rows = Array.Empty<ParameterRow>();

    public RestoringRunner(IValidationRunner inner, galnoria.com.iqCommLib.Utils.IOLink.Smi.IAsyncSmiClient smi,
        ResolvedDevice? device, byte port, AppLogService log)
    {
        _inner = inner;
        _device = device;
        _port = port;
        _log = log;
        // Without a device model there is no parameter access, and RunAllAsync then passes the
        // cases straight to the inner runner.
        _access = device == null ? null : new IoddParameterAccess(smi, device, port);
    }

    public async Task RunAllAsync(IReadOnlyList<ValidationCase> cases, IProgress<ValidationResult> progress,
        CancellationToken ct = default, IProgress<ValidationCase>? starting = null)
    {
        // The snapshot cases are taken out of the list, and only the other cases go to the inner
        // runner. The snapshot cases are reported here instead.
        var snapshot = cases.FirstOrDefault(item => item.Id == "snapshot:read");
        var restore = cases.FirstOrDefault(item => item.Id == "snapshot:restore");
        var normal = cases.Where(item => !ParameterSnapshot.IsSnapshot(item)).ToList();

        // Without a device model, or without reads to keep or put back, the run is run
        // exactly as before: nothing to snapshot and nothing to restore.
        if (snapshot == null || restore == null || _access == null || _device == null)
        {
            await _inner.RunAllAsync(normal, progress, ct, starting);
            return;
        }
        // A skipped snapshot still runs the cases, but nothing is read or restored. Both snapshot
        // cases are reported as skipped so that each case gets exactly one result.
        if (snapshot.SkipReason is { } skip)
        {
            progress.Report(Skip(skip) with { CaseId = snapshot.Id });
            await _inner.RunAllAsync(normal, progress, ct, starting);
            progress.Report(Skip(skip) with { CaseId = restore.Id });
            return;
        }

        starting?.Report(snapshot);
        ValidationResult readResult;
        // The read does not take the run's token through RunAllAsync alone. A cancellation here
        // stops before anything has been written, so both snapshot cases are reported as skipped
        // and the cancellation is passed on.
        try { readResult = await ReadAllAsync(ct); }
        catch (OperationCanceledException)
        {
            progress.Report(Skip("cancelled before the test started") with { CaseId = snapshot.Id });
            progress.Report(Skip("cancelled before anything was written") with { CaseId = restore.Id });
            throw;
        }
        progress.Report(readResult with { CaseId = snapshot.Id });
        // A Warn result, where only some parameters were read, still lets the run go ahead. Only
        // the parameters that were read will be written back.
        if (readResult.Outcome == ValidationOutcome.Fail)
        {
            // Without the original values there is nothing to write back and no way to
            // tell whether the run did any harm: do not run it.
            foreach (var item in normal)
                progress.Report(Skip("the parameters could not be read before the test, so the test did not run") with { CaseId = item.Id });
            progress.Report(Skip("nothing was written, so there is nothing to write back") with { CaseId = restore.Id });
            return;
        }

        // The run is allowed to throw mid-way and the parameters still have to go back;
        // the failure is passed on once they have.
        object? runFailure = null;
        // Every exception is caught, cancellation included, so the restore runs in all cases. The
        // stored exception is thrown again below with its original stack trace.
        try { await _inner.RunAllAsync(normal, progress, ct, starting); }
        catch (Exception ex) { runFailure = ex; }

        starting?.Report(restore);
        // The with { } copy lets CaseId be set without touching the object that RestoreAllAsync
        // returned.
        var restoreResult = await RestoreAllAsync() with { CaseId = restore.Id };
        progress.Report(restoreResult);

        if (runFailure != null)
            ExceptionDispatchInfo.Capture((Exception)runFailure).Throw();
    }

    public Task<ValidationResult> RunAsync(ValidationCase item, CancellationToken ct = default)
    {
        // Snapshot cases are not run on their own: reading everything and putting it back
        // only makes sense around a whole run.
        if (ParameterSnapshot.IsSnapshot(item))
            return Task.FromResult(Skip("runs only as part of a whole run") with { CaseId = item.Id });
        return _inner.RunAsync(item, ct);
    }

    /// <summary>Read every read-write parameter before the test, remembering the values.</summary>
    private async Task<ValidationResult> ReadAllAsync(CancellationToken ct)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        // The rows and the recorded values are kept in fields so that RestoreAllAsync can use them
        // later. A second run replaces them.
        _rows = ParameterSnapshot.Rows(_device!);
        _before.Clear();
        var parts = new List<ValidationStep>();
        var unread = new List<string>();

        foreach (var row in _rows)
        {
            try
            {
                var value = await _access!.ReadAsync(row, ct);
                _before[row.Key] = value;
                parts.Add(new ValidationStep(Label(row), Show(row, value)));
            }
            catch (OperationCanceledException) { throw; }
            catch (SmiException ex) when (DeviceValidator.Unreachable.Contains(ex.ErrorCode))
            {
                // A device that stopped answering mid-reading: there is no point reading
                // the rest of them.
                return Fail(
                    $"The device did not answer while its parameters were read ({ex.ErrorCode}). " +
                    "Without a record of them nothing could be written back, so the test did not run.",
                    parts) with { ErrorCode = ex.ErrorCode, Elapsed = Stopwatch.GetElapsedTime(stopwatch) };
            }
            catch (Exception ex)
            {
                // A parameter that cannot be read is not written back; the others still are.
                parts.Add(new ValidationStep(Label(row), $"⚠ not read — {Why(ex)}; it will not be written back"));
                unread.Add(Label(row));
            }
        }
        var elapsed = Stopwatch.GetElapsedTime(stopwatch);

        // If no parameter could be read at all, the read counts as a failure and the run is
        // blocked, even though no single read set off the unreachable case.
        if (_before.Count == 0)
            return Fail("No parameter could be read, so nothing could be written back after the test; the test did not run.", parts) with { Elapsed = elapsed };
        return (unread.Count == 0
            ? Pass($"{_before.Count} read-write parameter(s) read; any the test changes are written back afterwards.", parts)
            : Warn($"{_before.Count} of {_rows.Count} read-write parameter(s) read. Not read, so not written back " +
                   $"after the test: {string.Join("; ", unread)}.", parts)) with { Elapsed = elapsed };
    }

    /// <summary>
    /// Write every parameter that is no longer at its recorded value back into place.
    ///
    /// Writing one parameter can change another, so the pass is repeated once when it
    /// wrote anything. Every parameter written back is then read once more to confirm
    /// it holds its recorded value; whatever does not is reported as it stands.
    /// </summary>
    private async Task<ValidationResult> RestoreAllAsync()
    {
        var stopwatch = Stopwatch.GetTimestamp();
        // Only parameters that have a recorded value are checked or written back. Rows that were
        // never read are reported as such.
        var opened = _rows.Where(row => _before.ContainsKey(row.Key)).ToList();

        // The last value seen, and what is still wrong with it (if anything).
        var leftBy = new Dictionary<string, string>();
        var problems = new Dictionary<string, string>();
        // Two passes at most: writing one parameter can move another, so a second pass catches
        // what the first pass disturbed. A pass that wrote nothing ends the loop, because nothing
        // further can have moved.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            var written = false;
            foreach (var row in opened)
            {
                IoddValue now;
                // CancellationToken.None is passed on purpose: the values have to go back even
                // when the run itself was cancelled.
                try { now = await _access!.ReadAsync(row, CancellationToken.None); }
                catch (Exception ex)
                {
                    problems[row.Key] = $"could not be read: {Why(ex)}";
                    continue;
                }
                if (DeviceValidator.SameValue(now, _before[row.Key], row.Datatype))
                {
                    // A parameter that failed in the first pass but now matches its recorded value
                    // counts as fine, so an earlier problem is dropped here.
                    problems.Remove(row.Key);
                    continue;
                }
                try
                {
                    await _access!.WriteUncheckedAsync(row, _before[row.Key], CancellationToken.None);
                    // TryAdd keeps the value seen the first time a parameter was written, so the
                    // report shows what the test left behind and not what the first restore pass
                    // left.
                    leftBy.TryAdd(row.Key, Show(row, now));
                    problems.Remove(row.Key);
                    written = true;
                }
                catch (Exception ex)
                {
                    leftBy.TryAdd(row.Key, Show(row, now));
                    problems[row.Key] = $"the write was refused: {Why(ex)}";
                }
            }
            if (!written) break;
        }

        // Each parameter written back is read once more to confirm it holds its old value.
        foreach (var row in opened.Where(row => leftBy.ContainsKey(row.Key) && !problems.ContainsKey(row.Key)))
        {
            try
            {
                var check = await _access!.ReadAsync(row, CancellationToken.None);
                if (!DeviceValidator.SameValue(check, _before[row.Key], row.Datatype))
                    problems[row.Key] = $"written, but it reads {Show(row, check)}";
            }
            catch (Exception ex)
            {
                problems[row.Key] = $"written, but it could not be read back: {Why(ex)}";
            }
        }

        var parts = new List<ValidationStep>();
        foreach (var row in _rows)
        {
            if (!_before.TryGetValue(row.Key, out var expected))
            {
                parts.Add(new ValidationStep(Label(row), "– not read before the test, so not written back"));
                continue;
            }
            if (problems.TryGetValue(row.Key, out var problem))
            {
                parts.Add(new ValidationStep(Label(row), $"✗ NOT written back — {problem} · before the test {Show(row, expected)}"));
                continue;
            }
            if (leftBy.TryGetValue(row.Key, out var left))
                parts.Add(new ValidationStep(Label(row), $"✓ written back · {Show(row, expected)} (the test left {left})"));
            else
                parts.Add(new ValidationStep(Label(row), $"– unchanged · {Show(row, expected)}"));
        }
        var elapsed = Stopwatch.GetElapsedTime(stopwatch);

        // A parameter that was written but is still in problems, because a later write was refused
        // or the check read it wrong, does not count as restored.
        var restored = leftBy.Keys.Count(key => !problems.ContainsKey(key));
        // Unchanged means recorded, never written, and with no problem. Example: 10 recorded, 3
        // written, 2 problems, of which 1 was never written, gives 10 - 3 - 1 = 6.
        var unchanged = opened.Count - leftBy.Count - problems.Keys.Count(key => !leftBy.ContainsKey(key));
        if (problems.Count > 0)
        {
            var labels = opened.Where(row => problems.ContainsKey(row.Key)).Select(Label).ToList();
            _log.LogError($"Port {_port}: after validation {problems.Count} parameter(s) were not written back: {string.Join("; ", labels)}");
            return Fail(
                $"RESTORE FAILED — {problems.Count} parameter(s) do not hold their value from before the test: {string.Join("; ", labels)}. " +
                $"{restored} written back, {unchanged} unchanged.", Array.Empty<ValidationStep>())
                with { Parts = parts, RestoreFailed = true, Elapsed = elapsed };
        }
        return Pass(restored == 0
            ? $"All {opened.Count} parameter(s) still hold their value from before the test; nothing was written."
            : $"{restored} parameter(s) written back and confirmed; {unchanged} unchanged.", Array.Empty<ValidationStep>())
            with { Parts = parts, Elapsed = elapsed };
    }

    private string Label(ParameterRow row)
    {
        var number = $"{row.Index}.{row.Subindex}";
        // A row inside a record is labelled with the record's text name. When that text is missing
        // the record id is used, and when the record is missing the row's variable id is used.
        if (row.ParentRecord == null) return number + " " + row.Name;
        var record = _device!.Variable(row.VariableId);
        var group = record != null ? _device.Text(record.Name) ?? record.Id : row.VariableId;
        return $"{number} {group} · {row.Name}";
    }

    private string Show(ParameterRow row, IoddValue value) =>
        IoddValueFormatter.Format(value, row.Datatype, row.Display, _device);

    private static string Why(Exception ex) =>
        ex is SmiException smi ? $"{smi.ErrorCode} (0x{(ushort)smi.ErrorCode:X4})" : ex.Message;

    private static ValidationResult Pass(string message, IReadOnlyList<ValidationStep> parts) =>
        new() { CaseId = "", Outcome = ValidationOutcome.Pass, Message = message, Parts = parts.ToArray() };
    private static ValidationResult Warn(string message, IReadOnlyList<ValidationStep> parts) =>
        new() { CaseId = "", Outcome = ValidationOutcome.Warning, Message = message, Parts = parts.ToArray() };
    private static ValidationResult Fail(string message, IReadOnlyList<ValidationStep> parts) =>
        new() { CaseId = "", Outcome = ValidationOutcome.Fail, Message = message, Parts = parts.ToArray() };
    private static ValidationResult Skip(string message) =>
        new() { CaseId = "", Outcome = ValidationOutcome.Skipped, Message = message };
}
