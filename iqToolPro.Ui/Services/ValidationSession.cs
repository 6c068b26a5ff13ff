using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>The device a run was made against — kept so the panel can still say what
/// was tested once the connection goes away.</summary>
public sealed class ValidationRunInfo
{
    public required byte Port { get; init; }

    /// <summary>The master the port belonged to when the run was made; <c>null</c> when
    /// it couldn't be identified.</summary>
    public MasterIdentResult? Master { get; init; }

    /// <summary>The serial port the master was reached through, if any.</summary>
    public string? MasterSerialPort { get; init; }

    /// <summary>The master's name, when the connection knows it.</summary>
    public string? MasterName { get; init; }

    /// <summary>The device's vendor ID — pinned from the first operating status the
    /// port reports.</summary>
    public ushort? VendorId { get; set; }

    public uint? DeviceId { get; set; }

    /// <summary>
    /// The resolved IODD the run was made with; null when the run had none.
    /// </summary>
    public ResolvedDevice? Device { get; init; }
    public string? IoddOrigin { get; init; }
    /// <summary>
    /// True for a run of the whole suite rather than part of it.
    /// </summary>
    public required bool FullRun { get; init; }
    public required DateTimeOffset Started { get; init; }
    public DateTimeOffset? Finished { get; set; }

    /// <summary>How often the run was redone in the same environment.</summary>
    public int Reruns { get; set; }
    /// <summary>
    /// Time of the latest rerun; stays null until the first one.
    /// </summary>
    public DateTimeOffset? LastRerun { get; set; }
}

/// <summary>
/// What one suite's tab is, and what it did. Lives on the session rather than on a
/// component, so a run's results survive the panel being destroyed and recreated.
/// </summary>
public sealed class ValidationTabState
{
    /// <summary>
    /// The checks — the ones that make up a row, and the dividing headings between
    /// a suite's cases. Setting it (re)builds the row list.
    /// </summary>
    public IReadOnlyList<ValidationCase> Cases
    {
        get => _cases;
        set
        {
            // Rows and Countable are rebuilt here, so replacing the list is the only way to keep
            // them in step; changing items in place leaves them stale.
            _cases = value;
            Rows = ValidationLayout.BuildRows(value);
            Countable = value.Count(item => !item.Heading);
        }
    }

    /// <summary>The number of checks, headings not counted.</summary>
    public int Countable { get; private set; }

    /// <summary>Checks finished in the current run.</summary>
    public int Done { get; set; }

    /// <summary>Whether this tab has run.</summary>
    public bool HasRun { get; set; }

    /// <summary>
    /// Whether the last suite's restore couldn't complete — so the user knows the
    /// device may not be back in its start state.
    /// </summary>
    public bool RestoreFailed { get; set; }

    /// <summary>A whole-suite failure that stopped the run — on the tab, so it
    /// survives switching away and back.</summary>
    public string? Error { get; set; }

    /// <summary>Which device the results in this tab are for — <c>null</c> when there
    /// is no run.</summary>
    public ValidationRunInfo? Run { get; set; }

    /// <summary>
    /// Why the results were declared stale since their last run — <c>null</c> when
    /// nothing was invalidated.
    /// </summary>
    public string? ClearedBecause { get; set; }

    /// <summary>
    /// The check whose row is open in the detail pane — per tab; <c>null</c> is none open.
    /// </summary>
    public string? SelectedKey { get; set; }
    /// <summary>Set when the user has chosen the port and device to validate against.</summary>
    public bool Planned { get; private set; }

    /// <summary>
    /// Meaningful only while Planned is true; otherwise it keeps its last value, or 0 before any
    /// plan.
    /// </summary>
    public byte PlannedPort { get; private set; }

    /// <summary>The planning device — the IODD file that resolved.
    /// <c>null</c> when no device was resolved.</summary>
    public ResolvedDevice? PlannedDevice { get; private set; }

    /// <summary>
    /// The IODD key the plan was made with; Invalidated compares the bound IODD against this key,
    /// not against the device object.
    /// </summary>
    public IoddKey? PlannedKey { get; private set; }

    public void PlannedFor(byte port, ResolvedDevice? device)
    {
        // The key overload clears PlannedDevice, so the device has to be set after it, never
        // before.
        PlannedFor(port, IoddKey.Of(device));
        PlannedDevice = device;
    }

    public void PlannedFor(byte port, IoddKey? description)
    {
        Planned = true;
        PlannedPort = port;
        PlannedKey = description;
        PlannedDevice = null;
    }

    /// <summary>
    /// Matches on object identity, so an equal device resolved again does not count; use Describes
    /// to compare by IODD key.
    /// </summary>
    public bool IsPlannedFor(byte port, ResolvedDevice device)
        => Planned && PlannedPort == port && ReferenceEquals(PlannedDevice, device);

    /// <summary>Whether the plan is for this port and this device's IODD key.</summary>
    public bool Describes(byte port, ResolvedDevice? device)
        => Planned && PlannedPort == port && PlannedKey == IoddKey.Of(device);

    /// <summary>
    /// What, if anything, makes a finished run wrong about this environment — <c>null</c>
    /// while the bound IODD and the device on the port are what that run was
    /// validated on.
    /// </summary>
    /// <param name="bound">The IODD this tab is bound to now; <c>null</c> when unknown.</param>
    /// <param name="status">The port's current status.</param>
    public string? Invalidated(IoddKey? bound, PortStatusResult? status)
    {
        // A tab that never ran has nothing to go stale.
        if (!HasRun) return null;

        // An unknown binding (null) is not taken as a change; only a known key that differs
        // invalidates.
        if (bound is not null && bound != PlannedKey)
            return $"a different IODD is bound to port {PlannedPort} — VendorID 0x{bound.VendorId:X4}, "
                 + $"DeviceID 0x{bound.DeviceId:X6}{(bound.Version is { } v ? ", version " + v : "")}";

        // Compares only while the port is operating and reports a non-zero vendor, and only once
        // Remember has pinned both IDs on the run; until then, no mismatch can be reported.
        if (status is { PortStatusInfo: PortStatusInfo.Operate, VendorId: not 0 } reported
            && Run is { VendorId: { } runVendor, DeviceId: { } runDev }
            && reported is { VendorId: var rv, DeviceId: var rd }
                && (rv != runVendor || rd != runDev))
            return $"another device is on port {PlannedPort} — VendorID 0x{rv:X4}, DeviceID 0x{rd:X6}; "
                 + $"the run was made with VendorID 0x{runVendor:X4}, DeviceID 0x{runDev:X6}";

        return null;
    }

    /// <summary>Pins what the device said, once — the first operating state it reports.</summary>
    public void Remember(PortStatusResult? status)
    {
        // Pins only while VendorId is null, so later statuses never overwrite the first one;
        // statuses that are not operating, or have vendor 0, are skipped.
        if (Run is { VendorId: null } run && status is { PortStatusInfo: PortStatusInfo.Operate, VendorId: not 0 })
        {
            run.VendorId = status.VendorId;
            run.DeviceId = status.DeviceId;
        }
    }

    /// <summary>Drops every result.</summary>
    public void ClearResults()
    {
        // Leaves the cases, rows and plan in place; only what a run produced is dropped.
        Results.Clear();
        Done = 0;
        RestoreFailed = false;
        Error = null;
        HasRun = false;
        Run = null;
        ClearedBecause = null;
    }

    private IReadOnlyList<ValidationCase> _cases = Array.Empty<ValidationCase>();

    public IReadOnlyList<CheckRow> Rows { get; private set; } = Array.Empty<CheckRow>();

    public Dictionary<string, ValidationResult> Results { get; } = new();
}

/// <summary>
/// The session's validation state — the selected port and each suite's tab state.
/// On the session because it's app-lifetime: the user moves between panels
/// (destroying and recreating them) and must find earlier results intact.
/// </summary>
public sealed class ValidationSession
{
    /// <summary>The port the panels validate (1-based).</summary>
    public byte PortNumber { get; set; } = 1;

    /// <summary>The panel card that's open — on the session so it survives leaving the
    /// page; <c>null</c> is none.</summary>
    public string? OpenTab { get; set; }

    /// <summary>
    /// Keyed by "port:suite title", for example "2:Parameters", so each port keeps its own copy of
    /// every suite; two suites with the same title would share one state.
    /// </summary>
    private readonly Dictionary<string, ValidationTabState> _tabs = new();

    /// <summary>Raised by <see cref="NotifyChanged"/>.</summary>
    public event Action? Changed;

    /// <summary>Whether a task is running.</summary>
    public bool Busy { get; set; }

    /// <summary>
    /// Which panel is running — on the session, so a panel that was torn away mid-run
    /// can find its result waiting when it returns.
    /// </summary>
    public string? RunningId { get; set; }

    public ValidationTabState For(IValidationSuite suite, byte port)
    {
        var key = $"{port}:{suite.Title}";
        // Locked so two callers cannot both create the state for one key and end up holding
        // different objects.
        lock (_tabs)
        {
            if (!_tabs.TryGetValue(key, out var state))
                _tabs[key] = state = new();
            return state;
        }
    }

    /// <summary>
    /// Handlers run on the caller's thread, in the order they subscribed.
    /// </summary>
    public void NotifyChanged() => Changed?.Invoke();
}
