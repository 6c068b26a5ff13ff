/*
 * Runs a data storage backup and restore test on one port of an IO-Link master and reports every
 * substep as a validation result. BuildCases turns the static Test table into heading and substep
 * cases. RunAllAsync runs the substeps in table order through RunSubstepAsync, which chooses a
 * handler by substep number. Later substeps depend on fields filled by earlier ones, so the order
 * matters: 1.2 needs _found from 1.1, and 2.2 and 5.2 need the IDs and _before from 2.1. The
 * comparisons need _listed, _deviceValues, _master and _originals from the reads before them.
 * SetBackAsync handles 7.7 after every other substep, including after a failure or a cancellation,
 * and Combine rolls each heading up from its substeps.
 */
using System.Diagnostics;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// The data storage test steps, run one substep at a time:
///
/// 01 · Check port configuration
///   1.1 Check if port mode in port configuration is set to AUTOSTART
///   1.2 If not, set port mode to AUTOSTART
///   1.3 Wait until port status reaches OPERATE
/// 02 · Switch the port to Backup + Restore
///   2.1 Remember current Device and Vendor ID
///   2.2 Set port mode MANUAL, Validation&amp;Backup "Type compatible Device V1.1, Backup + Restore",
///       saved Vendor and Device ID
///   2.3 Wait until port status reaches OPERATE
/// 03 · Compare Data Storage in master with the device
///   3.1 Read Data Storage from master (DSToParServ)
///   3.2 Read all data storage parameter values from device
///   3.3 Compare with Data Storage in master: quantity of parameters and values
/// 04 · Change the parameters and check the master follows
///   4.1 Change all data storage parameters on device and validate they are
///       written correctly
///   4.2 Send ParamDownloadStore system command (index 2, subindex 0, data 5)
///   4.3 Wait 5 seconds
///   4.4 Read Data Storage from master (DSToParServ)
///   4.5 Compare the new values with Data Storage in master
/// 05 · Remember ORIGINALS and switch the port to Restore
///   5.1 Remember all data storage parameter values as ORIGINALS
///   5.2 Set port mode MANUAL, Validation&amp;Backup "Type compatible Device V1.1, Restore"
///   5.3 Wait until port status reaches OPERATE
/// 06 · Check the device and the master hold ORIGINALS
///   6.1 Read Data Storage from master (DSToParServ)
///   6.2 Read all data storage parameter values from device
///   6.3 Compare with ORIGINALS: they should be the same
/// 07 · Change without validating and check ORIGINALS come back
///   7.1 Change all data storage parameters on device, without validation
///   7.2 Send ParamDownloadStore system command (index 2, subindex 0, data 5)
///   7.3 Wait 5 seconds
///   7.4 Read Data Storage from master (DSToParServ)
///   7.5 Read all data storage parameter values from device
///   7.6 Compare with ORIGINALS: they should be the same
///   7.7 Set port mode back to AUTOSTART
/// </summary>
public sealed class DataStorageValidator : IValidationRunner
{
    /// <summary>Index and subindex of the device's data storage Index_List.</summary>
    private const ushort DataStorageIndex = 3;
    /// <summary>
    /// Index_List at 3.5 is read at the start of ReadDeviceAsync, and its parsed addresses decide
    /// which parameters every later read, write and comparison covers.
    /// </summary>
    private const byte IndexListSubindex = 5;

    /// <summary>
    /// The device's SystemCommand object: index 2, subindex 0, one octet;
    /// 0x05 is ParamDownloadStore.
    /// </summary>
    private const ushort SystemCommandIndex = 2;
    /// <summary>
    /// Sent as a one-octet payload to index 2, subindex 0 by SendParamDownloadStoreAsync in 4.2 and
    /// 7.2.
    /// </summary>
    private const byte ParamDownloadStore = 0x05;

    /// <summary>
    /// Used by WaitAsync in 4.3 and 7.3; the delay honours the cancellation token, so a cancel ends
    /// the wait early.
    /// </summary>
    private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Pause between PortStatus reads in PollForOperateAsync; at 500 ms the 5 s restart window
    /// takes about ten polls.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// How long the port may stay in OPERATE after a configuration change before it
    /// is taken as not restarting.
    /// </summary>
    private static readonly TimeSpan RestartWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Counted on top of RestartWindow, so a port gets 5 + 30 = 35 s in all, which is the figure
    /// shown in the timeout messages.
    /// </summary>
    private static readonly TimeSpan OperateTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The steps and their substeps in order.</summary>
    private static readonly Step[] Test =
    [
        new("1", "Step 1 · Check port configuration",
        [
            new("1.1", "1.1 Check if port mode in port configuration is set to AUTOSTART",
                "PortConfiguration readback"),
            new("1.2", "1.2 If not, set port mode to AUTOSTART", "PortConfiguration"),
            new("1.3", "1.3 Wait until port status reaches OPERATE", "PortStatus every 500 ms"),
        ]),
        new("2", "Step 2 · Switch the port to Backup + Restore",
        [
            new("2.1", "2.1 Remember current Device and Vendor ID",
                "PortStatus · PortConfiguration readback"),
            new("2.2",
                "2.2 Set port mode MANUAL, Validation&Backup "
                + "\"Type compatible Device V1.1, Backup + Restore\", saved Vendor and Device ID",
                "PortConfiguration"),
            new("2.3", "2.3 Wait until port status reaches OPERATE", "PortStatus every 500 ms"),
        ]),
        new("3", "Step 3 · Compare Data Storage in master with the device",
        [
            new("3.1", "3.1 Read Data Storage from master", "DSToParServ"),
            new("3.2", "3.2 Read all data storage parameter values from device",
                $"DeviceRead {DataStorageIndex}.{IndexListSubindex}, then each entry"),
            new("3.3",
                "3.3 Compare with Data Storage in master: quantity of parameters and values are the same",
                HasParts: true),
        ]),
        new("4", "Step 4 · Change the parameters and check the master follows",
        [
            new("4.1", "4.1 Change all data storage parameters on device and validate they are written correctly",
                "DeviceWrite · DeviceRead", HasParts: true),
            new("4.2", "4.2 Send system command ParamDownloadStore (0x05)", "DeviceWrite index 2"),
            new("4.3", "4.3 Wait 5 seconds"),
            new("4.4", "4.4 Read Data Storage from master", "DSToParServ"),
            new("4.5", "4.5 Compare the new values with Data Storage in master", "DeviceRead each entry",
                HasParts: true),
        ]),
        new("5", "Step 5 · Remember ORIGINALS and switch the port to Restore",
        [
            new("5.1", "5.1 Remember all data storage parameter values as ORIGINALS", "DeviceRead each entry"),
            new("5.2",
                "5.2 Set port mode MANUAL, Validation&Backup \"Type compatible Device V1.1, Restore\"",
                "PortConfiguration"),
            new("5.3", "5.3 Wait until port status reaches OPERATE", "PortStatus every 500 ms"),
        ]),
        new("6", "Step 6 · Check the device and the master hold ORIGINALS",
        [
            new("6.1", "6.1 Read Data Storage from master", "DSToParServ"),
            new("6.2", "6.2 Read all data storage parameter values from device",
                $"DeviceRead {DataStorageIndex}.{IndexListSubindex}, then each entry"),
            new("6.3", "6.3 Compare with ORIGINALS: they should be the same", HasParts: true),
        ]),
        new("7", "Step 7 · Change without validating and check ORIGINALS come back",
        [
            new("7.1", "7.1 Change all data storage parameters on device, without validation",
                "DeviceWrite", HasParts: true),
            new("7.2", "7.2 Send system command ParamDownloadStore (0x05)", "DeviceWrite index 2"),
            new("7.3", "7.3 Wait 5 seconds"),
            new("7.4", "7.4 Read Data Storage from master", "DSToParServ"),
            new("7.5", "7.5 Read all data storage parameter values from device",
                $"DeviceRead {DataStorageIndex}.{IndexListSubindex}, then each entry"),
            new("7.6", "7.6 Compare with ORIGINALS: they should be the same", HasParts: true),
            new("7.7", "7.7 Set port mode back to AUTOSTART", "PortConfiguration · PortStatus"),
        ]),
    ];

    /// <summary>One substep of the test.</summary>
    private sealed record Substep(
        string Number, string Title, string? Service = null, bool HasParts = false);

    /// <summary>One of the seven steps with its substeps.</summary>
    private sealed record Step(string Number, string Title, Substep[] Substeps);

    /// <summary>
    /// One SMI client serves every master and device call; _access wraps the same client, device
    /// and port for IODD-typed reads and writes.
    /// </summary>
    private readonly IAsyncSmiClient _smi;
    private readonly ResolvedDevice _device;
    private readonly byte _port;
    private readonly AppLogService _log;
    /// <summary>
    /// ChangeAsync reads and writes through this typed access, while the octet comparisons use raw
    /// DeviceReadAsync data.
    /// </summary>
    private readonly IoddParameterAccess _access;

    /// <summary>The port configuration read in 2.1, written back by 7.7.</summary>
    private PortConfigResult? _before;
    /// <summary>
    /// Configuration read in 1.1. SetAutostartAsync dereferences it with "!", so 1.2 relies on 1.1
    /// having run first. If 1.1 throws, it fails, and RunAllAsync then skips 1.2.
    /// </summary>
    private PortConfigResult? _found;
    /// <summary>Whether 1.2 wrote the configuration; only then does 1.3 expect a restart.</summary>
    private bool _autostartWritten;
    /// <summary>
    /// Taken from PortStatus in 2.1. Manual() writes them in 2.2 and 5.2, and WaitForOperateAsync
    /// checks that the restarted device matches them.
    /// </summary>
    private ushort _vendorId;
    private uint _deviceId;

    /// <summary>
    /// Whether 2.2 or 5.2 wrote the port. Until then 7.7 has nothing to set back.
    /// </summary>
    private bool _configurationChanged;

    /// <summary>
    /// What Index_List (3.5) names, in order. One index can be listed under
    /// several subindexes, so the listed <i>addresses</i>, not the indexes
    /// behind them, are what the device is asked about.
    /// </summary>
    private IReadOnlyList<DataStorageAddress> _listed = [];

    /// <summary>
    /// The master's data storage from the latest DSToParServ. It holds the shared Empty object
    /// until 3.1 runs, and again whenever the master answers with no octets.
    /// </summary>
    private DsDataObject _master = Empty;

    /// <summary>What the device actually answered for each listed address.</summary>
    private IReadOnlyDictionary<DataStorageAddress, byte[]> _deviceValues =
        new Dictionary<DataStorageAddress, byte[]>();

    /// <summary>The values remembered in 5.1.</summary>
    private IReadOnlyDictionary<DataStorageAddress, byte[]> _originals =
        new Dictionary<DataStorageAddress, byte[]>();

    /// <summary>
    /// Does no I/O; it only keeps the arguments and builds the typed parameter access on the same
    /// client, device and port.
    /// </summary>
    public DataStorageValidator(IAsyncSmiClient smi, ResolvedDevice device, byte port, AppLogService log)
    {
        _smi = smi;
        _device = device;
        _port = port;
        _log = log;
        _access = new IoddParameterAccess(smi, device, port);
    }

    /// <summary>
    /// Static, so a case list can be built before any validator exists. Each step gives a heading
    /// case followed by its substeps, which get the heading's Id as ParentId. Ids are IdPrefix plus
    /// the number, for example "backup:4.1".
    /// </summary>
    public static IReadOnlyList<ValidationCase> BuildCases(ResolvedDevice device)
    {
        // A null skip reason lets the case run. Otherwise every case gets the same reason,
        // including 7.7, so SetBackAsync reports it as skipped too.
        var skip = device.Features.DataStorage
            ? null
            : "the description does not declare data storage";
        var cases = new List<ValidationCase>();
        foreach (var step in Test)
        {
            var stepId = IdPrefix + step.Number;
            cases.Add(new ValidationCase
            {
                Id = stepId, Group = ValidationGroup.BackupRestore,
                Title = step.Title, Heading = true, Expandable = true, SkipReason = skip,
            });
            // Substeps that attach per-parameter Parts are made expandable from HasParts.
            cases.AddRange(step.Substeps.Select(substep => new ValidationCase
            {
                Id = IdPrefix + substep.Number, Group = ValidationGroup.BackupRestore,
                Title = substep.Title, Detail = substep.Service,
                ParentId = stepId, Expandable = substep.HasParts, SkipReason = skip,
            }));
        }
        return cases;
    }

    /// <summary>
    /// Runs the substeps in order: after a failing substep the rest are skipped,
    /// and 7.7 still sets the port back.
    /// </summary>
    public async Task RunAllAsync(
        IReadOnlyList<ValidationCase> cases,
        IProgress<ValidationResult> progress,
        CancellationToken ct = default,
        IProgress<ValidationCase>? starting = null)
    {
        // Holds the results reported so far, keyed by case Id. combineSteps reads it to find
        // headings whose substeps are all done, and to avoid reporting a heading twice.
        var reported = new Dictionary<string, ValidationResult>();

        void report(ValidationResult result)
        {
            reported[result.CaseId] = result;
            progress.Report(result);
        }

        // When final is false, a heading is rolled up only once all its substeps have a result.
        // Heading 7 therefore waits for 7.7, which only SetBackAsync reports. When final is true,
        // every heading not yet reported is rolled up, and Combine counts any missing substep as
        // not run.
        void combineSteps(bool final)
        {
            foreach (var heading in cases.Where(item => item.Heading && !reported.ContainsKey(item.Id)))
            {
                var substeps = cases.Where(item => item.ParentId == heading.Id).ToList();
                if (!final && !substeps.All(item => reported.ContainsKey(item.Id))) continue;
                report(Combine(heading, substeps, reported));
            }
        }

        // 7.7 is left out here because SetBackAsync runs it separately after the loop or after a
        // cancellation.
        var runnable = cases.Where(item => !item.Heading && item.Id != SetBackId).ToList();
        // Once set by a failing substep, every later runnable substep is reported as skipped with
        // this text.
        string? stopReason = null;

        try
        {
            foreach (var item in runnable)
            {
                // Cancellation is checked between substeps. A cancel during a substep comes back
                // out of RunSubstepAsync as the same exception.
                ct.ThrowIfCancellationRequested();
                // A case's own SkipReason takes precedence over stopReason through "??". For
                // example, a device without data storage shows that reason rather than the failure
                // text.
                if ((item.SkipReason ?? stopReason) is { } reason)
                {
                    report(Skip(reason) with { CaseId = item.Id });
                }
                else
                {
                    starting?.Report(item);
                    var outcome = await RunSubstepAsync(item, ct);
                    report(outcome);
                    // Only Fail stops the run. A Warning, such as parameters that could not be
                    // changed, lets the later substeps continue.
                    if (outcome.Outcome == ValidationOutcome.Fail)
                        stopReason = $"{Number(item)} failed, so the test stopped there";
                }
                // Headings are rolled up as soon as they are complete, so progress shows step
                // results during the run and not only at the end.
                combineSteps(final: false);
            }
        }
        catch (OperationCanceledException)
        {
            // The substep that was interrupted has no result yet, so it is reported as cancelled
            // along with the rest. The port is then set back without the token, the headings are
            // rolled up, and the exception is rethrown to the caller.
            foreach (var item in runnable.Where(item => !reported.ContainsKey(item.Id)))
                report(Skip("cancelled") with { CaseId = item.Id });
            await SetBackAsync(cases, report, starting);
            combineSteps(final: true);
            throw;
        }

        // The normal path does the same set back and final roll-up as the cancel path.
        await SetBackAsync(cases, report, starting);
        combineSteps(final: true);
    }

    /// <summary>
    /// Never runs a substep on its own, because each one depends on state left by the ones before
    /// it; it always returns a Skip result.
    /// </summary>
    public Task<ValidationResult> RunAsync(ValidationCase item, CancellationToken ct = default) =>
        Task.FromResult(Skip(item.SkipReason ?? "runs only as part of the whole test") with { CaseId = item.Id });

    /// <summary>
    /// Times one substep and turns any exception other than a cancellation into a Fail result. That
    /// result carries the details gathered so far and the SMI error code when there is one. The
    /// handlers return results with an empty CaseId, which is filled in here.
    /// </summary>
    private async Task<ValidationResult> RunSubstepAsync(ValidationCase item, CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        var details = new List<ValidationStep>();
        ValidationResult result;
        try
        {
            // Number strips "backup:", so "backup:2.2" becomes "2.2". A number with no handler
            // gets a Skip result; 7.7 is not listed here because RunAllAsync does not pass it in.
            result = Number(item) switch
            {
                "1.1" => await CheckPortModeAsync(details, ct),
                "1.2" => await SetAutostartAsync(details, ct),
                "1.3" => await WaitForAutostartOperateAsync(details, ct),
                "2.1" => await RememberIdsAsync(details, ct),
                "2.2" => await SwitchForTestAsync(ValidationBackup.CompatibleDeviceBackup, details, ct),
                "2.3" => await WaitForOperateAsync(details, ct),
                "3.1" => await ReadMasterAsync(details, ct),
                "3.2" => await ReadDeviceAsync(details, ct),
                "3.3" => CompareMasterWithDevice(details, "Same quantity and same values"),
                "4.1" => await ChangeAsync(details, verify: true, ct),
                "4.2" => await SendParamDownloadStoreAsync(details, ct),
                "4.3" => await WaitAsync(details, ct),
                "4.4" => await ReadMasterAsync(details, ct),
                "4.5" => await CompareNewValuesAsync(details, ct),
                "5.1" => await RememberOriginalsAsync(details, ct),
                "5.2" => await SwitchForTestAsync(ValidationBackup.CompatibleDeviceRestore, details, ct),
                "5.3" => await WaitForOperateAsync(details, ct),
                "6.1" => await ReadMasterAsync(details, ct),
                "6.2" => await ReadDeviceAsync(details, ct),
                "6.3" => CompareWithOriginals(details),
                "7.1" => await ChangeAsync(details, verify: false, ct),
                "7.2" => await SendParamDownloadStoreAsync(details, ct),
                "7.3" => await WaitAsync(details, ct),
                "7.4" => await ReadMasterAsync(details, ct),
                "7.5" => await ReadDeviceAsync(details, ct),
                "7.6" => CompareWithOriginals(details),
                _ => Skip("not a substep of this test"),
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The exception is logged with port and substep before it is shortened to its message
            // in the result.
            _log.LogException($"Port {_port} data storage test {Number(item)} failed", ex);
            result = Fail(ex.Message, details) with
            {
                ErrorCode = (ex as SmiException)?.ErrorCode,
            };
        }
        // Elapsed covers the whole substep, including the status polling in the wait substeps.
        return result with { CaseId = item.Id, Elapsed = Stopwatch.GetElapsedTime(started) };
    }

    /// <summary>Writes a port configuration and checks what the master reads back.</summary>
    private async Task<ValidationResult> ConfigureAsync(
        PortConfigResult wanted, List<ValidationStep> details, CancellationToken ct)
    {
        // The written configuration is put into the details before the write. If the write throws,
        // RunSubstepAsync still shows what was attempted.
        details.Add(new ValidationStep("port mode", PortModeName(wanted.PortMode)));
        details.Add(new ValidationStep("validation & backup", BackupName(wanted.ValidationBackup)));
        details.Add(new ValidationStep("vendor ID", $"{wanted.VendorId}"));
        details.Add(new ValidationStep("device ID", $"{wanted.DeviceId}"));
        details.Add(new ValidationStep("IQ behaviour", $"{wanted.IqBehavior} (kept)"));
        details.Add(new ValidationStep("cycle time", $"0x{wanted.PortCycleTime:X2} (kept)"));

        // The write is followed by a readback, and Applied judges whether the master took the
        // configuration.
        await _smi.SetPortConfigurationAsync(_port, wanted, ct);
        var readback = await _smi.ReadbackPortConfigurationAsync(_port, ct);
        // On a mismatch, the whole written and read configurations go into Expected and Actual so
        // they can be compared side by side.
        if (!Applied(wanted, readback))
        {
            details.Add(new ValidationStep("read back", Describe(readback)));
            return Fail("The master reads back a different port configuration than the one written.",
                details) with { Expected = Describe(wanted), Actual = Describe(readback) };
        }

        // For AUTOSTART, Applied may pass while the readback still differs from what was written.
        // This line then shows which unused fields the master kept.
        details.Add(new ValidationStep("read back", readback == wanted
            ? "same as written"
            : $"AUTOSTART taken; the master keeps {BackupName(readback.ValidationBackup)}, "
                + $"Vendor ID {readback.VendorId}, Device ID {readback.DeviceId}, which AUTOSTART does not use"));
        // The message names the Vendor and Device ID only for MANUAL, the one mode whose check
        // uses them.
        return Pass(
            $"{PortModeName(wanted.PortMode)}, {BackupName(wanted.ValidationBackup)}"
                + (wanted.PortMode == PortMode.IolManual
                    ? $", Vendor ID {wanted.VendorId}, Device ID {wanted.DeviceId}."
                    : "."),
            details);
    }

    /// <summary>
    /// Whether the master took the configuration. AUTOSTART does not use validation
    /// and IDs, so for it only port mode, IQ behaviour and cycle time are compared.
    /// </summary>
    private static bool Applied(PortConfigResult wanted, PortConfigResult readback) =>
        wanted.PortMode != PortMode.IolAutostart
            ? readback == wanted
            : readback.PortMode == wanted.PortMode
                && readback.IqBehavior == wanted.IqBehavior
                && readback.PortCycleTime == wanted.PortCycleTime;

    /// <summary>Steps 2.3 and 5.3: OPERATE again, with the remembered device.</summary>
    private async Task<ValidationResult> WaitForOperateAsync(
        List<ValidationStep> details, CancellationToken ct)
    {
        // expectRestart is true because 2.2 or 5.2 has just written the port. A null status means
        // 35 s went by without OPERATE being reached as required.
        var (status, message) = await PollForOperateAsync(details, expectRestart: true, ct);
        if (status is null)
            return Fail($"Port status did not reach OPERATE within {(RestartWindow + OperateTimeout).TotalSeconds:0} s " +
                $"({message}).", details);

        // Checks that the port came back with the same device remembered in 2.1. For example,
        // Vendor ID 310 expected but 888 found fails here even though the port is in OPERATE.
        if (status.VendorId != _vendorId || status.DeviceId != _deviceId)
            return Fail("The port reached OPERATE with a different device than the one remembered.",
                details) with
            {
                Expected = $"Vendor ID {_vendorId}, Device ID {_deviceId}",
                Actual = $"Vendor ID {status.VendorId}, Device ID {status.DeviceId}",
            };
        return Pass($"{message}.", details);
    }

    /// <summary>Step 1.1: read the port configuration as the test finds it.</summary>
    private async Task<ValidationResult> CheckPortModeAsync(
        List<ValidationStep> details, CancellationToken ct)
    {
        // Kept in _found for 1.2. This substep passes in both cases; a port that is not in
        // AUTOSTART is handed on to 1.2 rather than treated as an error.
        _found = await _smi.ReadbackPortConfigurationAsync(_port, ct);
        details.Add(new ValidationStep("port mode", PortModeName(_found.PortMode)));
        details.Add(new ValidationStep("validation & backup", BackupName(_found.ValidationBackup)));
        details.Add(new ValidationStep("vendor ID", $"{_found.VendorId}"));
        details.Add(new ValidationStep("device ID", $"{_found.DeviceId}"));
        return _found.PortMode == PortMode.IolAutostart
            ? Pass("Port mode is AUTOSTART.", details)
            : Pass($"Port mode is {PortModeName(_found.PortMode)}, not AUTOSTART — 1.2 sets it.", details);
    }

    /// <summary>Step 1.2: port mode AUTOSTART, written only when the port is not in it already.</summary>
    private async Task<ValidationResult> SetAutostartAsync(
        List<ValidationStep> details, CancellationToken ct)
    {
        // Nothing is written when the port is already in AUTOSTART, so _autostartWritten stays
        // false and 1.3 accepts OPERATE on its first poll.
        if (_found!.PortMode == PortMode.IolAutostart)
            return Pass("Not needed: port mode is already AUTOSTART.", details);

        // IQ behaviour and cycle time are kept from the found configuration. No device check and
        // IDs 0 go with AUTOSTART, and Applied does not compare them.
        var wanted = new PortConfigResult(
            PortMode.IolAutostart, ValidationBackup.NoDeviceCheck,
            _found.IqBehavior, _found.PortCycleTime, 0, 0);
        // The flag is set before the write. If the write throws, 1.2 fails and 1.3 is skipped, so
        // the flag is not used in that case.
        _autostartWritten = true;
        return await ConfigureAsync(wanted, details, ct);
    }

    /// <summary>
    /// Step 1.3: waits for OPERATE; a restart is only expected when 1.2 wrote the port.
    /// </summary>
    private async Task<ValidationResult> WaitForAutostartOperateAsync(
        List<ValidationStep> details, CancellationToken ct)
    {
        // A restart is required only when 1.2 wrote the port. Otherwise the first OPERATE poll is
        // enough.
        var (status, message) = await PollForOperateAsync(
            details, expectRestart: _autostartWritten, ct);
        if (status is null)
            return Fail($"Port status did not reach OPERATE within {(RestartWindow + OperateTimeout).TotalSeconds:0} s " +
                $"({message}) — is a device connected?", details);
        // Records which device the port reached OPERATE with before 2.1 reads the IDs.
        details.Add(new ValidationStep("device",
            $"Vendor ID {status.VendorId}, Device ID {status.DeviceId}"));
        return Pass($"{message}.", details);
    }

    /// <summary>Step 2.1: remember the IDs and read PortConfiguration.</summary>
    private async Task<ValidationResult> RememberIdsAsync(List<ValidationStep> details, CancellationToken ct)
    {
        // The IDs come from the live PortStatus, that is, from the device in OPERATE after step 1,
        // and not from the configuration.
        var status = await _smi.GetPortStatusAsync(_port, ct);
        _vendorId = status.VendorId;
        _deviceId = status.DeviceId;
        details.Add(new ValidationStep("vendor ID", $"{_vendorId}"));
        details.Add(new ValidationStep("device ID", $"{_deviceId}"));

        // Read after step 1, so it holds the port as step 1 left it. It is the configuration that
        // 7.7 writes back.
        _before = await _smi.ReadbackPortConfigurationAsync(_port, ct);
        details.Add(new ValidationStep("configuration to put back at the end", Describe(_before)));
        return Pass($"Vendor ID {_vendorId}, Device ID {_deviceId}.", details);
    }

    /// <summary>
    /// Steps 2.2 and 5.2: MANUAL with the given validation and backup and the saved IDs.
    /// </summary>
    private Task<ValidationResult> SwitchForTestAsync(
        ValidationBackup backup, List<ValidationStep> details, CancellationToken ct)
    {
        // The flag is set before the write, so 7.7 still sets the port back if ConfigureAsync
        // throws part-way through.
        _configurationChanged = true;
        return ConfigureAsync(Manual(backup), details, ct);
    }

    /// <summary>MANUAL with the remembered IDs; IQ behaviour and PortCycleTime as remembered.</summary>
    private PortConfigResult Manual(ValidationBackup backup) => new(
        PortMode.IolManual, backup, _before!.IqBehavior, _before.PortCycleTime,
        _vendorId, _deviceId);

    /// <summary>
    /// Steps 4.1 and 7.1: writes another valid value, taken from the parameter's own
    /// description in the IODD, to each listed parameter; with <paramref name="verify"/>
    /// every write is read back and compared.
    /// </summary>
    private async Task<ValidationResult> ChangeAsync(
        List<ValidationStep> details, bool verify, CancellationToken ct)
    {
        // parts gets one line per listed parameter, changed counts the successful writes, and
        // unchanged collects a reason for each parameter skipped or refused.
        var parts = new List<ValidationStep>();
        var changed = 0;
        var unchanged = new List<string>();
        // Duplicate addresses from Index_List are handled once each, so the same parameter is not
        // written twice.
        foreach (var address in _listed.Distinct())
        {
            var name = Label(address);
            // Without an IODD variable the bare address is shown in the summary, since Label would
            // add "(not in the description)".
            var shown = _device.Variable(address.Index) is not null ? name : $"{address}";
            // ChangeTarget returns either a writable row or the reason the parameter cannot be
            // changed; such parameters are listed as unchanged, not failed.
            var (row, why) = ChangeTarget(address);
            if (row is null)
            {
                parts.Add(new ValidationStep(name, $"⚠ not changed — {why}"));
                unchanged.Add($"{shown} — {why}");
                continue;
            }

            try
            {
                // The current value is read first, and the probe proposes another valid value for
                // the datatype based on it.
                var current = await _access.ReadAsync(row, ct);
                var next = IoddValueProbe.InRange(row.Datatype, current);
                // When the probe finds no value, or only the value already held, the parameter is
                // skipped with a reason instead of failing.
                if (!next.Found || DeviceValidator.SameValue(next.Value, current, row.Datatype))
                {
                    var reason = next.Found
                        ? "the IODD permits only the value it already holds"
                        : $"no other valid value to write: {next.Reason}";
                    parts.Add(new ValidationStep(name, $"⚠ not changed — {reason}"));
                    unchanged.Add($"{shown} — {reason}");
                    continue;
                }

                var value = next.Value;
                await _access.WriteAsync(row, value, ct);
                // Without verify (7.1) there is no readback. Step 7 then tests whether the master
                // restores the values, not whether the write stuck.
                if (!verify)
                {
                    parts.Add(new ValidationStep(name, $"wrote {Show(row, value)} (was {Show(row, current)})"));
                    changed++;
                    continue;
                }
                var read = await _access.ReadAsync(row, ct);
                // With verify (4.1), the first mismatch fails the substep at once and keeps the
                // parts gathered so far.
                if (!DeviceValidator.SameValue(read, value, row.Datatype))
                {
                    parts.Add(new ValidationStep(name,
                        $"✗ wrote {Show(row, value)} · read back {Show(row, read)}"));
                    return Fail($"{row.Name}: wrote {Show(row, value)} but read back {Show(row, read)}.",
                        details) with { Parts = parts.ToArray() };
                }
                parts.Add(new ValidationStep(name,
                    $"✓ wrote {Show(row, value)} · read back {Show(row, read)} (was {Show(row, current)})"));
                changed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // SMI refusals show the error code by name and as four hex digits; any other
                // exception shows its message.
                var text = ex is SmiException smi
                    ? $"{smi.ErrorCode} (0x{(ushort)smi.ErrorCode:X4})"
                    : ex.Message;
                parts.Add(new ValidationStep(name, $"✗ refused: {text}"));
                // In 4.1 a refused write fails the substep. In 7.1 it is only recorded as
                // unchanged and the loop goes on.
                if (verify)
                    return Fail($"{row.Name} could not be changed: {text}.", details) with
                    {
                        Parts = parts.ToArray(),
                    };
                unchanged.Add($"{shown} — the device refused the write: {text}");
            }
        }

        // If nothing was changed, the following comparisons could not tell a restore from no
        // change at all, so the substep fails.
        if (changed == 0)
            return Fail("None of the data storage parameters could be changed, so this step proves nothing.",
                details) with { Parts = parts.ToArray() };
        // The total includes skipped and refused parameters. For example, 3 written and 1 refused
        // gives "3 of 4" and a Warning naming the refused one.
        var total = changed + unchanged.Count;
        var what = verify ? $"{changed} of {total} parameter(s) changed and read back correctly"
                          : $"{changed} of {total} parameter(s) changed, not read back";
        return unchanged.Count == 0
            ? Pass($"{what}.", details) with { Parts = parts.ToArray() }
            : Warn($"{what}. Not changed, so the later substeps do not test data storage for them: "
                + $"{string.Join("; ", unchanged)}.", details) with { Parts = parts.ToArray() };
    }

    /// <summary>A listed parameter's row, or the reason it cannot be written.</summary>
    private (ParameterRow? Row, string? Why) ChangeTarget(DataStorageAddress address)
    {
        // Indexes that DeviceValidator blocks are never written; its reason text is passed on
        // unchanged.
        if (DeviceValidator.Blocked(address.Index) is { } blocked)
            return (null, blocked);
        // Without an IODD variable for the index there is no datatype from which to choose a valid
        // value.
        var variable = _device.Variable(address.Index);
        if (variable is null)
            return (null, $"the IODD does not describe index {address.Index}, "
                + "so the test cannot tell what value is valid");
        // For a record at subindex 0, any of its field rows may be written. Otherwise only rows
        // with the listed subindex qualify; for example, 0x40.3 needs a row at subindex 3.
        var rows = IoddMenuBuilder.Rows(_device, variable);
        // A whole record at subindex 0 may be changed through any of its entries;
        // otherwise only the listed subindex counts
        IReadOnlyList<ParameterRow> target = variable.Datatype is IoddRecordType && address.Subindex == 0
            ? rows : [.. rows.Where(row => row.Subindex == address.Subindex)];
        // An empty target means the IODD has no row for the listed subindex.
        if (target.Count == 0)
            return (null, $"the IODD does not describe subindex {address.Subindex}, "
                + "so the test cannot tell what value is valid");

        // The first row that is both readable and writable, and for which the probe finds a value
        // even with no current value given, is chosen.
        var row = target.FirstOrDefault(row => row is { IsReadable: true, IsWritable: true }
            && IoddValueProbe.InRange(row.Datatype, null).Found);
        return row is not null
            ? (row, null)
            : (null, "the IODD declares no field of it that is read-write and has a value the test may write");
    }

    /// <summary>Steps 4.2 and 7.2: the ParamDownloadStore system command on its own.</summary>
    private async Task<ValidationResult> SendParamDownloadStoreAsync(
        List<ValidationStep> details, CancellationToken ct)
    {
        // The details record the command's address and data before the write, so they show even
        // when it is refused.
        details.Add(new ValidationStep("index", $"{SystemCommandIndex} (SystemCommand), subindex 0"));
        details.Add(new ValidationStep("data", $"{ParamDownloadStore:X2} (ParamDownloadStore)"));
        try
        {
            // The one-octet payload goes to subindex 0. Only an SmiException is turned into a Fail
            // here; any other exception goes to RunSubstepAsync.
            await _smi.DeviceWriteAsync(_port, SystemCommandIndex, 0, [ParamDownloadStore], ct);
        }
        catch (SmiException ex)
        {
            return Fail(
                $"The device refused ParamDownloadStore: {ex.ErrorCode} (0x{(ushort)ex.ErrorCode:X4}).",
                details) with { ErrorCode = ex.ErrorCode };
        }
        return Pass("ParamDownloadStore sent and accepted.", details);
    }

    private async Task<ValidationResult> WaitAsync(List<ValidationStep> details, CancellationToken ct)
    {
        // A cancel during the wait throws, and RunAllAsync turns it into skipped results and a set
        // back.
        await Task.Delay(SettleTime, ct);
        return Pass($"Waited {SettleTime.TotalSeconds:0} s.", details);
    }

    /// <summary>
    /// Steps 3.2, 6.2 and 7.5: Index_List 3.5 first, then every address listed there.
    /// </summary>
    private async Task<ValidationResult> ReadDeviceAsync(List<ValidationStep> details, CancellationToken ct)
    {
        // Index_List is read again in each of 3.2, 6.2 and 7.5, and each read replaces _listed.
        // Later writes and comparisons use the latest list.
        var list = await _smi.DeviceReadAsync(_port, DataStorageIndex, IndexListSubindex, ct);
        _listed = DataStorageComparison.ParseIndexList(list.Data);
        details.Add(new ValidationStep("Index_List", $"{_listed.Count} parameter(s)"));
        // An empty list fails the substep, which stops the run because every later step works on
        // the listed addresses.
        if (_listed.Count == 0)
            return Fail($"The device lists no parameters in Index_List "
                + $"(index {DataStorageIndex}, subindex {IndexListSubindex}), so there is nothing to compare.", details);

        // Refused reads only warn. Their addresses stay out of _deviceValues and show as not read
        // in the next comparison.
        var (values, refused) = await ReadEntriesAsync(details, ct);
        _deviceValues = values;
        return refused == 0
            ? Pass($"{values.Count} parameter(s) read from the device.", details)
            : Warn(
                $"{values.Count} of {values.Count + refused} parameter(s) read. The device refused "
                + $"{refused} read(s), so the next comparison reports those as not read — "
                + "see the details for which and why.", details);
    }

    /// <summary>
    /// One DeviceRead per listed address. A refused read is counted per address
    /// instead of failing the whole step.
    /// </summary>
    private async Task<(Dictionary<DataStorageAddress, byte[]> Values, int Refused)> ReadEntriesAsync(
        List<ValidationStep> details, CancellationToken ct)
    {
        // Values are keyed by address. A refused address gets no entry, not an empty array.
        var values = new Dictionary<DataStorageAddress, byte[]>();
        var refused = 0;
        foreach (var address in _listed.Distinct())
        {
            try
            {
                var read = await _smi.DeviceReadAsync(_port, address.Index, address.Subindex, ct);
                // The raw octets are kept so the comparison with the master can be done byte by
                // byte.
                values[address] = read.Data;
                details.Add(new ValidationStep(Label(address), Octets(read.Data)));
            }
            catch (SmiException ex)
            {
                refused++;
                details.Add(new ValidationStep(Label(address), $"read refused: {ex.ErrorCode}"));
            }
        }
        return (values, refused);
    }

    /// <summary>Step 5.1: the values the device holds at this point.</summary>
    private async Task<ValidationResult> RememberOriginalsAsync(
        List<ValidationStep> details, CancellationToken ct)
    {
        // Uses _listed from the latest Index_List read, here from 3.2; 5.1 does not read the list
        // again.
        var (values, refused) = await ReadEntriesAsync(details, ct);
        // Any refused read fails 5.1, so ORIGINALS are either complete for every listed address or
        // left as they were.
        if (refused > 0)
            return Fail(
                $"{refused} parameter(s) could not be read, so there are no complete ORIGINALS to compare "
                + "against.", details);
        _originals = values;
        return Pass($"ORIGINALS remembered for {values.Count} parameter(s).", details);
    }

    /// <summary>Steps 3.3 and 4.5: the device's values against the master's data storage.</summary>
    private ValidationResult CompareMasterWithDevice(List<ValidationStep> details, string agreement)
    {
        // The device values are passed as the expected side and the master's octets as the actual
        // side. DeviceAgainstMaster then words each line from that point of view.
        var lines = DataStorageComparison.Compare(_listed, _deviceValues, DataStorageComparison.Octets(_master));
        var parts = lines.Select(DeviceAgainstMaster).ToArray();
        // The quantity counts each distinct address once. For example, a list of 4 with one
        // duplicate counts as 3 against the master's entries.
        var listed = _listed.Distinct().Count();
        details.Add(new ValidationStep("quantity",
            $"device lists {listed} · master holds {_master.Entries.Length}"));
        if (DataStorageComparison.Agree(lines))
            return Pass($"{agreement}: {listed} parameter(s).", details) with { Parts = parts };

        // The quantity note is added only when the counts differ. For example, "Quantity differs:
        // device lists 5, master holds 4. 1 of 5 parameter(s) differ."
        var quantity = listed == _master.Entries.Length
            ? ""
            : $"Quantity differs: device lists {listed}, master holds {_master.Entries.Length}. ";
        return Fail($"{quantity}{Differences(lines)} of {lines.Count} parameter(s) differ.", details) with
        {
            Parts = parts,
        };
    }

    /// <summary>Step 4.5: reads the device again and compares with the master.</summary>
    private async Task<ValidationResult> CompareNewValuesAsync(List<ValidationStep> details, CancellationToken ct)
    {
        // 4.5 reads the values again after the 4.1 writes but keeps the Index_List from 3.2.
        // Refused reads are ignored here and appear as not read.
        details.Add(new ValidationStep("device", "values read again after the change"));
        var (values, _) = await ReadEntriesAsync(details, ct);
        _deviceValues = values;
        return CompareMasterWithDevice(details, "The master holds the new values — same quantity and same values");
    }

    /// <summary>Steps 6.3 and 7.6: the device and the master against ORIGINALS.</summary>
    private ValidationResult CompareWithOriginals(List<ValidationStep> details)
    {
        // Both the device values and the master's octets are compared with ORIGINALS, so one table
        // can show which side drifted.
        var toDevice = DataStorageComparison.Compare(_listed, _originals, _deviceValues);
        var toMaster = DataStorageComparison.Compare(_listed, _originals,
            DataStorageComparison.Octets(_master));

        var parts = new List<ValidationStep>();
        // The loop treats the first _listed.Count lines of both comparisons as one line per listed
        // address, in list order. Lines after those are handled separately below.
        for (var i = 0; i < _listed.Count; i++)
        {
            var address = _listed[i];
            var expected = toDevice[i].Expected!;
            var device = toDevice[i].Match;
            var master = toMaster[i].Match;
            // If only one side matches, the other side's state is named. For example, device Same
            // and master Missing gives "master is missing it". If neither matches, both are named.
            var outcome = device is DataStorageMatch.Same && master is DataStorageMatch.Same
                ? null
                : device is DataStorageMatch.Same
                    ? $"master {Differs(master)}"
                    : master is DataStorageMatch.Same
                        ? $"device {Differs(device)}"
                        : "device and master differ";
            parts.Add(new ValidationStep(Label(address), outcome is null
                ? $"✓ same as ORIGINAL · {Octets(expected)}"
                : $"✗ {outcome} · ORIGINAL {Octets(expected)} · device {Octets(toDevice[i].Actual)} · "
                    + $"master {Octets(toMaster[i].Actual)}"));
        }
        // Master entries beyond the listed addresses are reported as extra. Differences also
        // counts them, so they make the master side fail.
        foreach (var line in toMaster.Skip(_listed.Count))
            parts.Add(new ValidationStep(Label(line.Address),
                $"✗ in the master, not in Index_List · {Octets(line.Actual)}"));

        var deviceAgrees = DataStorageComparison.Agree(toDevice);
        var masterAgrees = DataStorageComparison.Agree(toMaster);
        if (deviceAgrees && masterAgrees)
            return Pass($"Device and master both hold ORIGINALS: {_listed.Count} parameter(s).", details) with
            {
                Parts = parts,
            };

        // The message names the side or sides that failed, with a count for each. For example: "2
        // parameter(s) on the device and 1 in the master differ".
        var what = !deviceAgrees
            ? masterAgrees
                ? $"{Differences(toDevice)} parameter(s) on the device differ"
                : $"{Differences(toDevice)} parameter(s) on the device and {Differences(toMaster)} "
                    + "in the master differ"
            : $"{Differences(toMaster)} parameter(s) in the master differ";
        return Fail($"{what} from ORIGINALS.", details) with { Parts = parts };
    }

    /// <summary>
    /// Expected here holds the device value and Actual the master value, the order
    /// CompareMasterWithDevice passes them in. The default branch covers master entries that are
    /// not in Index_List.
    /// </summary>
    private ValidationStep DeviceAgainstMaster(DataStorageLine line)
    {
        var name = Label(line.Address);
        var text = line.Match switch
        {
            DataStorageMatch.Same => $"✓ same · {Octets(line.Expected!)}",
            DataStorageMatch.Different => $"✗ different · device {Octets(line.Expected!)} · master {Octets(line.Actual)}",
            DataStorageMatch.Missing => $"✗ missing in the master · device {Octets(line.Expected!)}",
            DataStorageMatch.NotRead => $"✗ not read from the device · master {Octets(line.Actual)}",
            _ => $"✗ in the master, not in Index_List · master {Octets(line.Actual)}",
        };
        return new ValidationStep(name, text);
    }

    /// <summary>
    /// Used only for the side that did not match; every other non-Same state reads as "differs".
    /// </summary>
    private static string Differs(DataStorageMatch match) => match switch
    {
        DataStorageMatch.Missing => "is missing it",
        DataStorageMatch.NotRead => "was not read",
        _ => "differs",
    };

    /// <summary>
    /// Counts every line that is not Same, including missing, not read and extra lines.
    /// </summary>
    private static int Differences(IEnumerable<DataStorageLine> lines) =>
        lines.Count(line => line.Match != DataStorageMatch.Same);

    /// <summary>
    /// The address is named from the IODD variable's text, falling back to its Id, or marked as not
    /// in the description.
    /// </summary>
    private string Label(DataStorageAddress address)
    {
        var variable = _device.Variable(address.Index);
        return variable is null
            ? $"{address} (not in the description)"
            : $"{address} {_device.Text(variable.Name) ?? variable.Id}";
    }

    /// <summary>
    /// Formats with the row's datatype and display settings, so written and read values appear as
    /// the IODD describes them.
    /// </summary>
    private string Show(ParameterRow row, IoddValue value) =>
        IoddValueFormatter.Format(value, row.Datatype, row.Display, _device);

    /// <summary>
    /// A missing value, such as a read that was refused, is shown as a dash.
    /// </summary>
    private static string Octets(byte[]? data) => data is null ? "—" : DeviceValidator.ByteArray(data);

    /// <summary>
    /// Polls PortStatus until the port left OPERATE and reached it again, or, when no
    /// restart is expected, until OPERATE. After <see cref="RestartWindow"/> of unbroken
    /// OPERATE the port is taken as not restarting; after the further
    /// <see cref="OperateTimeout"/> without OPERATE the status is null.
    /// </summary>
    private async Task<(PortStatusResult? Status, string Message)> PollForOperateAsync(
        List<ValidationStep> details, bool expectRestart, CancellationToken ct)
    {
        // All times in the details and messages are measured from this timestamp, including the
        // restart window and the timeout.
        var started = Stopwatch.GetTimestamp();
        // The last status text logged, so the details get one line per status change rather than
        // one per poll.
        string? last = null;
        // Without an expected restart, OPERATE counts at once
        var left = !expectRestart;
        // Records whether any status other than OPERATE was seen, which adds the elapsed time to
        // the message.
        var sawOther = false;
        while (true)
        {
            var elapsed = Stopwatch.GetElapsedTime(started);
            PortStatusResult? status = null;
            string now;
            try
            {
                // Diagnosis entries are added to the status text, so a change in diagnosis alone
                // also makes a new detail line.
                status = await _smi.GetPortStatusAsync(_port, ct);
                now = status.DiagEntries.Length == 0
                    ? StatusName(status.PortStatusInfo)
                    : $"{StatusName(status.PortStatusInfo)}, diagnosis "
                        + string.Join(", ", status.DiagEntries.Select(entry =>
                            $"event 0x{entry.EventCode:X4} (qualifier 0x{entry.EventQualifier:X2})"));
            }
            catch (SmiException ex)
            {
                // A refused PortStatus read counts as "not OPERATE", so it also marks the port as
                // having left OPERATE.
                now = $"no answer ({ex.ErrorCode})";
            }

            // One line per change of the port status
            if (now != last)
            {
                details.Add(new ValidationStep($"at {elapsed.TotalSeconds:0.0} s", $"port status {now}"));
                last = now;
            }

            // Any status other than OPERATE, or no answer, sets left. The next OPERATE then counts
            // as the restart. For example, OPERATE, then PORT_DIAG at 1.5 s, then OPERATE at 4.0 s
            // returns "OPERATE after 4.0 s".
            if (status?.PortStatusInfo != PortStatusInfo.Operate)
            {
                left = true;
                sawOther = true;
            }
            else if (left)
                return (status, sawOther ? $"OPERATE after {elapsed.TotalSeconds:0.0} s" : "OPERATE");
            else if (elapsed >= RestartWindow)
            {
                // OPERATE held without a break for the whole restart window is taken as a
                // configuration applied without a restart. A status is still returned, so callers
                // pass.
                details.Add(new ValidationStep($"at {elapsed.TotalSeconds:0.0} s",
                    "still OPERATE — the port did not restart; the configuration readback showed it applied"));
                return (status, "OPERATE; the port did not restart");
            }

            // Reached only while the port is still out of OPERATE. After 5 + 30 s the status is
            // null, with the last status text for the message.
            if (elapsed >= RestartWindow + OperateTimeout)
                return (null, $"last port status {last}");
            // The delay honours the token, except in SetBackAsync, which passes
            // CancellationToken.None.
            await Task.Delay(PollInterval, ct);
        }
    }

    /// <summary>
    /// Step 7.7: writes the configuration remembered in 2.1 back and waits for OPERATE.
    /// Runs also after a failed or cancelled run, as long as the port was changed.
    /// </summary>
    private async Task SetBackAsync(
        IReadOnlyList<ValidationCase> cases, Action<ValidationResult> report,
        IProgress<ValidationCase>? starting)
    {
        // Nothing is done when the case list holds no 7.7.
        var item = cases.FirstOrDefault(item => item.Id == SetBackId);
        if (item is null) return;
        // A case-level skip reason, such as a device without data storage, is reported as it is.
        if (item.SkipReason is { } reason)
        {
            report(Skip(reason) with { CaseId = item.Id });
            return;
        }
        // The port is written back only when 2.2 or 5.2 changed it and 2.1 captured a
        // configuration to restore.
        if (!_configurationChanged || _before is null)
        {
            report(Skip("the port configuration was never changed, so there is nothing to set back") with
            {
                CaseId = item.Id,
            });
            return;
        }

        // Without the cancellation token, so the port is set back also after a cancelled run
        starting?.Report(item);
        // Timed separately because this work runs outside RunSubstepAsync.
        var started = Stopwatch.GetTimestamp();
        var details = new List<ValidationStep>();
        ValidationResult result;
        try
        {
            // CancellationToken.None lets the write and the polling finish even after the run was
            // cancelled.
            var written = await ConfigureAsync(_before, details, CancellationToken.None);
            // A Fail from ConfigureAsync, such as a readback mismatch, becomes a NotSetBack
            // failure with its message.
            if (written.Outcome != ValidationOutcome.Pass)
            {
                result = NotSetBack(written.Message, details);
            }
            else
            {
                // A restart is expected after going back from MANUAL. A port that stays in OPERATE
                // for the whole window is still accepted.
                var (status, message) = await PollForOperateAsync(
                    details, expectRestart: true, CancellationToken.None);
                // A non-null status from PollForOperateAsync is always in OPERATE, whether after a
                // restart or after the window expired.
                result = status is { PortStatusInfo: PortStatusInfo.Operate }
                    ? Pass($"Port {_port} is back in {PortModeName(_before.PortMode)} "
                        + $"({BackupName(_before.ValidationBackup)}); {message}. "
                        + "The parameters are written back after the test.",
                        details)
                    : NotSetBack("the port did not reach OPERATE afterwards", details);
            }
        }
        catch (Exception ex)
        {
            result = NotSetBack(ex.Message, details) with
            {
                ErrorCode = (ex as SmiException)?.ErrorCode,
            };
        }
        report(result with { CaseId = item.Id, Elapsed = Stopwatch.GetElapsedTime(started) });
    }

    /// <summary>
    /// Logs an error as well as returning a Fail flagged RestoreFailed. It dereferences _before
    /// with "!" and is called only after SetBackAsync has checked that _before is set.
    /// </summary>
    private ValidationResult NotSetBack(string problem, List<ValidationStep> details)
    {
        _log.LogError($"Port {_port} was not set back to its configuration after the data storage test: {problem}");
        return Fail($"PORT NOT SET BACK — port {_port} may not be in {PortModeName(_before!.PortMode)}: {problem}",
            details) with
        {
            RestoreFailed = true,
        };
    }

    /// <summary>
    /// Steps 3.1, 4.4, 6.1 and 7.4: DSToParServ. The value octets are kept as they
    /// arrived for the byte-by-byte comparison with the device.
    /// </summary>
    private async Task<ValidationResult> ReadMasterAsync(List<ValidationStep> details, CancellationToken ct)
    {
        // An empty answer is mapped to Empty instead of being parsed. For example, a port whose
        // master holds no data storage returns zero octets.
        var octets = await _smi.DSToParServAsync(_port, ct);
        _master = octets.Length == 0 ? Empty : DsDataObject.Parse(octets);

        // No entries is not a failure here. The comparisons that follow report each listed address
        // as missing in the master.
        if (_master.Entries.Length == 0)
        {
            details.Add(new ValidationStep("master", "no data storage"));
            return Pass("The master holds no data storage for this port.", details);
        }

        // The header values are shown only when there are entries.
        details.Add(new ValidationStep("parameter checksum", $"0x{_master.Header.ParameterChecksum:X8}"));
        details.Add(new ValidationStep("vendor / device ID",
            $"{_master.Header.VendorId} / {_master.Header.DeviceId}"));
        foreach (var entry in _master.Entries)
        {
            // Each master entry is labelled by the same index and subindex scheme as the device
            // reads, so the two lists line up.
            var address = new DataStorageAddress(entry.Index, entry.Subindex);
            details.Add(new ValidationStep(Label(address), Octets(entry.Data)));
        }
        return Pass($"The master holds {_master.Entries.Length} parameter(s).", details);
    }

    /// <summary>
    /// Shared empty data storage, with a header of zeros and no entries. _master holds it until the
    /// first DSToParServ, and again when the master answers with no octets.
    /// </summary>
    private static readonly DsDataObject Empty = new(new DsHeader(0, 0, 0, 0), []);

    /// <summary>
    /// Number strips this prefix, so every case Id must start with it.
    /// </summary>
    private const string IdPrefix = "backup:";
    /// <summary>
    /// Must equal IdPrefix plus "7.7". RunAllAsync leaves this case out of the loop, and
    /// SetBackAsync finds the case by this Id.
    /// </summary>
    private const string SetBackId = "backup:7.7";

    /// <summary>
    /// Rolls a heading up from its substeps: the first Fail wins, then the first Warning, then all
    /// Pass, and otherwise Skipped.
    /// </summary>
    private static ValidationResult Combine(
        ValidationCase heading, IReadOnlyList<ValidationCase> substeps,
        IReadOnlyDictionary<string, ValidationResult> reported)
    {
        // A substep with no result yet counts as "not run", so a final roll-up after a
        // cancellation still has a result for every substep.
        var done = substeps.Select(item =>
            (Case: item, Result: reported.GetValueOrDefault(item.Id) ?? Skip("not run") with { CaseId = item.Id })).ToList();
        ValidationResult roll(ValidationOutcome outcome, string message) => new()
        {
            CaseId = heading.Id, Outcome = outcome, Message = message,
        };

        // Uses the first failing substep in table order. For example, a failure in 4.1 gives "4.1
        // failed:" followed by that substep's message.
        if (done.FirstOrDefault(r => r.Result.Outcome == ValidationOutcome.Fail) is { Result.Outcome: ValidationOutcome.Fail } failed)
            return roll(ValidationOutcome.Fail, $"{Number(failed.Case)} failed: {failed.Result.Message}");
        // A warning is reported only when no substep failed; the first warning in table order is
        // used.
        if (done.FirstOrDefault(r => r.Result.Outcome == ValidationOutcome.Warning) is { Result.Outcome: ValidationOutcome.Warning } warned)
            return roll(ValidationOutcome.Warning, $"{Number(warned.Case)}: {warned.Result.Message}");
        var passed = done.Where(r => r.Result.Outcome == ValidationOutcome.Pass).ToList();
        // When all substeps passed, the heading shows the count and the last substep's message.
        if (passed.Count == done.Count)
            return roll(ValidationOutcome.Pass, $"All {done.Count} substeps passed · {done[^1].Result.Message}");

        // Reached when none failed or warned and not all passed; the first skipped substep gives
        // the heading's message. For example: "cancelled · 7.1, 7.2 passed".
        var skipped = done.First(r => r.Result.Outcome == ValidationOutcome.Skipped);
        return roll(ValidationOutcome.Skipped, passed.Count == 0
            ? skipped.Result.Message
            : $"{skipped.Result.Message} · {string.Join(", ", passed.Select(r => Number(r.Case)))} passed");
    }

    /// <summary>"backup:3.1" → "3.1": the tool's own number for the substep.</summary>
    private static string Number(ValidationCase item) => item.Id[IdPrefix.Length..];

    /// <summary>
    /// Unknown modes are shown as two hex digits rather than rejected.
    /// </summary>
    private static string PortModeName(PortMode mode) => mode switch
    {
        PortMode.Deactivated => "DEACTIVATED",
        PortMode.IolManual => "MANUAL",
        PortMode.IolAutostart => "AUTOSTART",
        PortMode.DiCq => "DI on C/Q",
        PortMode.DoCq => "DO on C/Q",
        _ => $"port mode 0x{(byte)mode:X2}",
    };

    /// <summary>
    /// The names match the Validation&amp;Backup wording used in the substep titles; unknown values
    /// are shown in hex.
    /// </summary>
    private static string BackupName(ValidationBackup backup) => backup switch
    {
        ValidationBackup.NoDeviceCheck => "No device check",
        ValidationBackup.TypeCompatibleV10 => "Type compatible Device V1.0",
        ValidationBackup.TypeCompatibleV11 => "Type compatible Device V1.1",
        ValidationBackup.CompatibleDeviceBackup => "Type compatible Device V1.1, Backup + Restore",
        ValidationBackup.CompatibleDeviceRestore => "Type compatible Device V1.1, Restore",
        _ => $"Validation&Backup 0x{(byte)backup:X2}",
    };

    /// <summary>
    /// These names are used in the status lines of PollForOperateAsync and in its timeout message.
    /// </summary>
    private static string StatusName(PortStatusInfo status) => status switch
    {
        PortStatusInfo.NoDevice => "NO_DEVICE",
        PortStatusInfo.Deactivated => "DEACTIVATED",
        PortStatusInfo.PortDiag => "PORT_DIAG",
        PortStatusInfo.Operate => "OPERATE",
        PortStatusInfo.DiCq => "DI_C/Q",
        PortStatusInfo.DoCq => "DO_C/Q",
        _ => $"0x{(byte)status:X2}",
    };

    /// <summary>
    /// Gives a one-line form of the configuration, used in readback details and in Expected and
    /// Actual.
    /// </summary>
    private static string Describe(PortConfigResult configuration) =>
        $"{PortModeName(configuration.PortMode)} · {BackupName(configuration.ValidationBackup)} · "
        + $"Vendor ID {configuration.VendorId} · Device ID {configuration.DeviceId} · "
        + $"IQ {configuration.IqBehavior} · cycle 0x{configuration.PortCycleTime:X2}";

    /// <summary>
    /// CaseId is left empty here and set by RunSubstepAsync or SetBackAsync using "with".
    /// </summary>
    private static ValidationResult Pass(string message, IReadOnlyList<ValidationStep> details) =>
        new() { CaseId = "", Outcome = ValidationOutcome.Pass, Message = message, Steps = details.ToArray() };

    private static ValidationResult Warn(string message, IReadOnlyList<ValidationStep> details) =>
        new() { CaseId = "", Outcome = ValidationOutcome.Warning, Message = message, Steps = details.ToArray() };

    private static ValidationResult Fail(string message, IReadOnlyList<ValidationStep> details) =>
        new() { CaseId = "", Outcome = ValidationOutcome.Fail, Message = message, Steps = details.ToArray() };

    /// <summary>
    /// A skip carries no detail steps, only the message.
    /// </summary>
    private static ValidationResult Skip(string message) => new()
    {
        CaseId = "", Outcome = ValidationOutcome.Skipped, Message = message,
    };
}
