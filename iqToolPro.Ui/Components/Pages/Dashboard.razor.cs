/*
 * Shows a per-port dashboard of panels for the device whose IODD is bound to the selected master
 * port, and lets the user read, write, execute, poll and rearrange the items on it. ReloadAsync
 * resets all per-device state, rebuilds the DashboardCatalog from the loaded device, asks
 * DashboardSession for a kept layout or a sample, then reads every readable parameter. Reads,
 * writes and command presses go through an IoddParameterAccess built from the connection's Smi and
 * run inside BusyAsync. Editing works on a clone in _draft that ApplyAsync turns into the shown
 * _layout and Discard drops. A one-second timer polls process input data on a worker task and
 * posts decoded values back through InvokeAsync; layouts leave and enter only as JSON files,
 * handed to the browser or read from an InputFile.
 */
using System.Globalization;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;
using iqToolPro.Components.Iodd;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace iqToolPro.Components.Pages;

/*
 * The dashboard. It shows what the device's own IODD describes: the Identification
 * block taken whole out of the IODD, parameters, process data and commands, in
 * panels the user places.
 *
 * Nothing is written to a file until Save; a saved dashboard is handed to the
 * browser as a download.
 */
[Route("/dashboard")]
public class Dashboard : ComponentBase, IDisposable
{
    /* ---- services ----- */

    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Used only to log exceptions from parameter reads, writes, command presses and process data
    /// polls; no other messages go through it here.
    /// </summary>
    [Inject] private AppLogService Log { get; set; } = default!;
    /// <summary>
    /// Holds the layouts for the running session, keyed by VendorId and DeviceId; this page calls
    /// Get, Keep, Forget, MarkSaved, TakeSampleTurn and the static FileName on it.
    /// </summary>
    [Inject] private DashboardSession Dashboards { get; set; } = default!;
    /// <summary>
    /// Supplies the loaded IODD for a port (For), the device's images (Image) and the Changed event
    /// the page subscribes to in OnInitializedAsync.
    /// </summary>
    [Inject] private IoddService Iodd { get; set; } = default!;
    /// <summary>
    /// Gives the Smi used for all device traffic, the master identity that bounds the port input,
    /// the State that gates most of the rendering and the StateChanged event.
    /// </summary>
    [Inject] private IMasterConnection Connection { get; set; } = default!;

    /* ---- state ----- */

    private const int PdPollInterval = 1000;    // ms

    /// <summary>
    /// Every key in the value dictionaries below belongs to the device on this port, which is why
    /// ReloadAsync clears them all whenever the port input changes it.
    /// </summary>
    private byte _portNumber = 1;
    /// <summary>
    /// Always the object Dashboards was last given for this device; when it is null the page offers
    /// Create dashboard instead of Edit and Save.
    /// </summary>
    private DashboardLayout? _layout;       // what is shown when not editing
    /// <summary>
    /// Separate from _layout so that edits, moves and removals during editing never touch what
    /// Dashboards holds until Done.
    /// </summary>
    private DashboardLayout? _draft;        // the copy being edited; null when just browsing
    /// <summary>
    /// Selects _draft in Shown, switches toolbar, panel headers and item lines to their edit forms,
    /// disables the port input and stops OnExternalChange from reloading.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// True only while BusyAsync runs; it disables Read all, Edit, the panel and row read buttons,
    /// Execute, the port input and the parameter editors.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Reset by StartEditing, Save, any import and ReloadAsync, so a first click left over from
    /// earlier never turns a later single click into a delete.
    /// </summary>
    private bool _confirmClose;             // Close clicked once on an unsaved dashboard: a second click really deletes it

    /// <summary>
    /// True when the shown layout lives only in the session: set by ApplyAsync and retargeted
    /// imports, taken from Dashboards.Get on reload, cleared by Save and same-device imports.
    /// </summary>
    private bool _unsaved;
    /// <summary>
    /// While set, a warning with Use it for this device and Cancel is rendered; _pendingFileName
    /// carries the file's name on to TakeImportAsync's message.
    /// </summary>
    private DashboardLayout? _pendingImport;    // a file made for another device, waiting for the user's answer
    private string _pendingFileName = "";
    /// <summary>
    /// Compared with DashboardPanel.Id, so at most one panel shows its picker at a time; opening
    /// another panel's picker closes the first.
    /// </summary>
    private string? _pickerPanel;               // id of the panel whose item picker is open
    /// <summary>
    /// OpenPicker empties it, so each picker starts with the full catalog.
    /// </summary>
    private string _pickerFilter = "";
    /// <summary>
    /// Shown as a dismissible info alert and not cleared by ReloadAsync, so it survives a device or
    /// port change until the user closes it.
    /// </summary>
    private string? _message;
    /// <summary>
    /// Set only by a failed file load and cleared at the start of the next load or by its close
    /// button.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Created in OnInitializedAsync and disposed in Dispose; ticks keep coming whether or not any
    /// process data is shown, OnPdTick decides whether to act.
    /// </summary>
    private Timer? _pdTimer;
    /// <summary>
    /// Set before the poll task starts and cleared in its finally block, so a tick that arrives
    /// while a poll is still running is skipped rather than stacked.
    /// </summary>
    private bool _pdPolling;

    /// <summary>
    /// Raw values by row Key; handed to ParameterEditor as Current, so an editor opens on the last
    /// value read.
    /// </summary>
    private readonly Dictionary<string, IoddValue> _values = new();
    /// <summary>
    /// The formatted text for each row Key; a failed read leaves the previous entry, so the old
    /// value still shows above the new error.
    /// </summary>
    private readonly Dictionary<string, string> _shown = new();
    /// <summary>
    /// One message per row Key, for a failed read or write; each read of a row removes its entry
    /// first.
    /// </summary>
    private readonly Dictionary<string, string> _errors = new();

    /// <summary>
    /// An item without a subindex is stored under 0, and ProcessDataLine looks its text up by its
    /// own Subindex.
    /// </summary>
    private readonly Dictionary<byte, string> _pdValues = new();    // subindex -> formatted process data
    /// <summary>
    /// Keyed by DashboardItem.Id rather than by button, so two items for the same command keep
    /// separate messages.
    /// </summary>
    private readonly Dictionary<string, string> _commandMessages = new();

    /// <summary>
    /// Built fresh on every get from the current Smi, device and port, and null when either Smi or
    /// device is missing; callers take it once into a local so a whole batch uses one instance, and
    /// return without doing anything on null.
    /// </summary>
    private IoddParameterAccess? Access
    {
        get
        {
            var smi = Connection.Smi;
            var importedDevice = Loaded;
            return smi is null || importedDevice is null ? null : new IoddParameterAccess(smi, importedDevice.Device, _portNumber);
        }
    }

    /// <summary>
    /// The ResolvedDevice that Catalog was built from; OnExternalChange compares it by reference
    /// with the loaded device to decide whether a rebuild is needed.
    /// </summary>
    private ResolvedDevice? _catalogFor;
    /// <summary>
    /// Resolves DashboardItems into lines and lists picker entries; null exactly when no device is
    /// loaded for the port.
    /// </summary>
    private DashboardCatalog? Catalog { get; set; }

    /// <summary>
    /// Looked up on every use, so it follows port changes and newly matched IODDs without any
    /// cached copy.
    /// </summary>
    private LoadedIodd? Loaded => Iodd.For(_portNumber);

    // The master's number of ports. Until the master is identified, offer one so the
    // control is never empty.
    private int MaxPorts
    {
        get
        {
            // The result feeds the port input's max attribute.
            var ident = Connection.MasterIdent;
            return ident is null ? 1 : ident.MaxNumberOfPorts;
        }
    }
    /// <summary>
    /// The layout rendered in the panel grid; null here makes the page show the No dashboard note.
    /// </summary>
    private DashboardLayout? Shown => _editing ? _draft : _layout;
    /// <summary>
    /// Looks at _layout, not the draft, so a process data item added while editing is polled only
    /// after Done.
    /// </summary>
    private bool HasProcessData => _layout?.Panels.Any(panel => panel.Items.Any(item => item.Kind == DashboardItemKind.ProcessData)) == true;
    /// <summary>
    /// An empty or whitespace filter lists every catalog entry; otherwise the trimmed filter must
    /// occur in Name or Group, ignoring case, so a filter of " temp " matches an entry whose group
    /// is "Temperature".
    /// </summary>
    private IEnumerable<DashboardCatalogEntry> PickerEntries =>
        string.IsNullOrWhiteSpace(_pickerFilter)
            ? Catalog?.Entries ?? []
            : (Catalog?.Entries ?? []).Where(entry => entry.Name.Contains(_pickerFilter.Trim(), StringComparison.OrdinalIgnoreCase)
                                                   || entry.Group.Contains(_pickerFilter.Trim(), StringComparison.OrdinalIgnoreCase));

    /* ---- life cycle ----- */

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first reload so a change arriving during it still leads to a
        // re-render.
        Iodd.Changed += OnExternalChange;           // a new matched IODD: rebuild
        Connection.StateChanged += OnExternalChange;
        // First tick after 1000 ms, then every 1000 ms; the callback runs on a thread-pool thread,
        // which is why OnPdTick posts its changes through InvokeAsync.
        _pdTimer = new Timer(OnPdTick, null, PdPollInterval, PdPollInterval);
        // Loads whatever is bound to port 1 at first, as _portNumber starts there.
        await ReloadAsync();
    }

    /// <summary>
    /// Unsubscribes both handlers so the services stop calling into a page that is gone, and stops
    /// the polling timer.
    /// </summary>
    public void Dispose()
    {
        Iodd.Changed -= OnExternalChange;
        Connection.StateChanged -= OnExternalChange;
        _pdTimer?.Dispose();
    }

    /// <summary>
    /// Both events may be raised off the renderer's thread, so the handler runs inside InvokeAsync.
    /// </summary>
    private void OnExternalChange() => InvokeAsync(async () =>
    {
        // While the user is editing we do not rebuild under him — a new IODD arriving now
        // keeps his draft. Otherwise reload when the device changed.
        if (!_editing && !ReferenceEquals(Loaded?.Device, _catalogFor))
            await ReloadAsync();
        // Runs whether or not a reload happened, so a plain connection state change still
        // re-renders, for instance to show or hide the Not connected alert.
        StateHasChanged();
    });

    /*
     * (Re)loads the dashboard for the device on this port and reads everything.
     */
    private async Task ReloadAsync()
    {
        // Cleared before anything else because the port or the device may just have changed, and
        // values under the old device's row keys must not show for the new one.
        _values.Clear();
        _shown.Clear();
        _errors.Clear();
        _pdValues.Clear();
        _commandMessages.Clear();
        _layout = null;
        _draft = null;
        _editing = false;
        _confirmClose = false;
        _unsaved = false;
        // Closes any open picker, as the panel it pointed at may no longer exist.
        _pickerPanel = null;

        // Recorded even when null, so OnExternalChange can notice a device arriving later.
        var device = Loaded?.Device;
        _catalogFor = device;
        Catalog = device is null ? null : DashboardCatalog.Build(device);
        // With no device the method stops here leaving _layout null, and rendering shows the No
        // IODD alert instead.
        if (device is null)
            return;

        // Returns the layout kept for this device in the session, if any, and sets _unsaved from
        // the session's own record.
        _layout = Dashboards.Get(device.Identity.VendorId, device.Identity.DeviceId, out _unsaved);
        // A sample is built only when nothing is kept and TakeSampleTurn returns true for this
        // VendorId and DeviceId; otherwise _layout stays null.
        if (_layout is null && Dashboards.TakeSampleTurn(device.Identity.VendorId, device.Identity.DeviceId))
        {
            // The IODD as a dashboard.
            _layout = Catalog.Sample(device);
            // The sample is kept with unsaved false and _unsaved stays as Get left it.
            Dashboards.Keep(_layout, unsaved: false);
            // Stays until dismissed, since later reloads do not clear _message.
            _message = "A sample dashboard was built from the device's IODD. Edit changes it; Save to file keeps it.";
        }

        // Reads only when a layout exists; nothing is read from the device for an empty page.
        if (_layout is not null)
            await ReadAllAsync();
    }

    /* ---- reading and writing ----- */

    private async Task ReadAllAsync()
    {
        // Covers every readable parameter of the applied layout once, in panel and item order;
        // process data and commands are not read here.
        if (_layout is not null)
            await ReadRowsAsync(ParameterLines(_layout.Panels).Select(line => line.Row));
    }

    /// <summary>
    /// The same selection limited to one panel, for the ↻ button in its header.
    /// </summary>
    private Task ReadPanelAsync(DashboardPanel panel) =>
        ReadRowsAsync(ParameterLines([panel]).Select(line => line.Row));

    /// <summary>
    /// Reading one row goes through the same path, so it also clears that row's error first.
    /// </summary>
    private Task ReadAsync(ParameterRow row) => ReadRowsAsync([row]);

    /// <summary>
    /// Resolves each item through Catalog, keeps only ParameterLines with readable rows, and drops
    /// repeats by row Key; a parameter placed in two panels is read once, and both places show it
    /// because both look up _shown by the same key.
    /// </summary>
    private IEnumerable<ParameterLine> ParameterLines(IEnumerable<DashboardPanel> panels) =>
        panels
            .SelectMany(panel => panel.Items)
            .Select(item => (DashboardLine)Catalog!.Resolve(item))
            .OfType<ParameterLine>()
            .Where(line => line.Row.IsReadable)
            .DistinctBy(line => line.Row.Key);

    private async Task ReadRowsAsync(IEnumerable<ParameterRow> rows)
    {
        // Taken once so the whole batch runs against one access object.
        var access = Access;
        if (access is null)
            return;
        await BusyAsync(async () =>
        {
            // ToList fixes the set of rows before the first await, so the lazy query is not
            // re-evaluated against a layout that changes meanwhile.
            foreach (var row in rows.ToList())
            {
                // The old error is removed before reading, so a successful read leaves no stale
                // message.
                _errors.Remove(row.Key);
                try
                {
                    // Rows are read one after another, each awaited before the next is sent.
                    var value = await access.ReadAsync(row);
                    _values[row.Key] = value;
                    // Formatting needs the datatype, the display rule and the device, since the
                    // formatter is given all three.
                    _shown[row.Key] = IoddValueFormatter.Format(value, row.Datatype, row.Display, Loaded!.Device);
                }
                catch (Exception ex)
                {
                    // A failure is recorded per row and does not stop the loop; the remaining rows
                    // are still read.
                    _errors[row.Key] = ex.Message;
                    Log.LogException($"Port {_portNumber} dashboard read {row.VariableId}.{row.Subindex} failed", ex);
                }

                // Re-renders after every row so values appear one by one instead of all at the end
                // of a long batch.
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// After a write, a readable row is read back so the page shows what the device actually holds.
    /// This happens even when the write failed.
    /// </summary>
    private async Task WriteAsync(ParameterRow row, IoddValue value)
    {
        // Same pattern as reading: no access, nothing happens and no error is shown.
        var access = Access;
        if (access is null)
            return;
        // Kept outside the busy block because the read-back below clears this row's entry in
        // _errors before reading.
        string? writeError = null;
        await BusyAsync(async () =>
        {
            _errors.Remove(row.Key);
            try
            {
                // The access decides how the value is sent; on success nothing is stored here, the
                // read-back supplies the new shown value.
                await access.WriteAsync(row, value);
            }
            catch (Exception ex)
            {
                writeError = ex.Message;
                _errors[row.Key] = ex.Message;
                Log.LogException($"Port {_portNumber} dashboard write {row.VariableId}.{row.Subindex} failed", ex);
            }
        });
        // Runs after BusyAsync has finished, so the two busy periods follow each other instead of
        // nesting.
        if (row.IsReadable)
            await ReadAsync(row);
        // Puts the write error back after the read-back removed it. If the write was rejected but
        // the read-back succeeds, the row shows the device's actual value with the write error
        // beneath; if the read-back also fails, its message is replaced by the write error.
        if (writeError is not null)
            _errors[row.Key] = writeError;
    }

    /* One start: press the button, say when. Nothing reads off the device - a start is
       a write, and what it did shows up where the device's own values show. */
    private async Task PressAsync(CommandLine command)
    {
        // No access means no press and no message.
        var access = Access;
        if (access is null)
            return;
        await BusyAsync(async () =>
        {
            try
            {
                // The button description from the catalog line is all that is sent; nothing is
                // read back.
                await access.PressAsync(command.Button);
                // Uses the command's own StartedMessage when it has one, otherwise "Sent.",
                // followed by the local time in hours, minutes and seconds.
                _commandMessages[command.Item.Id] = $"{command.StartedMessage ?? "Sent."} ({DateTime.Now:HH:mm:ss})";
            }
            catch (Exception ex)
            {
                // The failure replaces any earlier success message for the same item.
                _commandMessages[command.Item.Id] = "Failed: " + ex.Message;
                Log.LogException($"Port {_portNumber} dashboard command {command.Button.ButtonValue} failed", ex);
            }
        });
    }

    /* ---- process data polling ----- */

    /* Process data is answered by the device on a polling cycle, not per command: the
       dashboard polls the master's process input data while it shows any. */
    private void OnPdTick(object? _)
    {
        // Skips the tick while a poll is still running or the applied layout has no process data
        // item, so an idle dashboard sends nothing to the master.
        if (_pdPolling || !HasProcessData)
            return;
        var smi = Connection.Smi;
        var importedDevice = Loaded;
        // Without an Smi or a device there is nothing to ask and nothing to decode against.
        if (smi is null || importedDevice is null)
            return;
        _pdPolling = true;
        // Copied so the log message names the port the request went to.
        var port = _portNumber;
        // Started without awaiting; every exception is caught inside, so a failure cannot escape
        // onto the thread pool.
        _ = Task.Run(async () =>
        {
            try
            {
                var pdIn = await smi.GetPDInAsync(port, CancellationToken.None);
                // Interprets the raw input bytes against the device's process data description and
                // yields one value per subindex.
                var decoded = IoddProcessDataDecoder.DecodeIn(importedDevice.Device, pdIn.InputData);
                await InvokeAsync(() =>
                {
                    // Values are merged into the dictionary, so a subindex not in this decode
                    // keeps its previous text.
                    foreach (var item in decoded)
                        _pdValues[item.Subindex ?? 0] = item.Value;
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                await InvokeAsync(() =>
                {
                    // After a failure every process data item shows "—" again rather than a value
                    // that may be stale.
                    _pdValues.Clear();
                    StateHasChanged();
                });
                Log.LogException($"Port {port} dashboard process data read failed", ex);
            }
            finally
            {
                // Always reset, so one failed poll never blocks the ticks after it.
                _pdPolling = false;
            }
        });
    }

    /// <summary>
    /// Renders before and after the action so buttons show disabled while it awaits; the finally
    /// block clears _busy even when the action throws.
    /// </summary>
    private async Task BusyAsync(Func<Task> action)
    {
        _busy = true;
        StateHasChanged();
        try
        {
            await action();
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }

    /* ---- drafts ----- */

    private void CreateNew()
    {
        // Only reachable from Create dashboard, which is rendered only after Loaded was checked
        // non-null.
        var device = Loaded!.Device;
        // The new layout exists only as a draft; until Done nothing is kept, and Discard returns
        // to the No dashboard note.
        _draft = new DashboardLayout
        {
            VendorId = device.Identity.VendorId,
            DeviceId = device.Identity.DeviceId,
            DeviceName = device.DisplayName,
            Panels =
            [
                new DashboardPanel
                {
                    Title = "Identification",
                    // First because it is the device: its own Identification block, as described.
                    Items = [new DashboardItem { Kind = DashboardItemKind.Identification, Name = "Device identification" }]
                }
            ]
        };
        // Entering edit mode shows the draft through Shown.
        _editing = true;
    }

    private void StartEditing()
    {
        // A clone, so the draft's panels and items are separate objects and edits stay out of
        // _layout until ApplyAsync.
        _draft = DashboardJson.Clone(_layout!);
        _editing = true;
        // A pending close confirmation is dropped when editing starts.
        _confirmClose = false;
    }

    private void Discard()
    {
        // Only the draft is dropped; _layout and what Dashboards keeps are unchanged.
        _draft = null;
        _editing = false;
        _pickerPanel = null;
    }

    private async Task ApplyAsync()
    {
        // Done without a draft does nothing.
        if (_draft is null)
            return;
        // Refreshes the stored name from the current IODD, keeping the old one when no device is
        // loaded.
        _draft.DeviceName = Loaded?.Device.DisplayName ?? _draft.DeviceName;

        // Kept in iqToolPro's own session only. The user saves to a file when he wants a keeper.
        Dashboards.Keep(_draft, true);
        // The draft object itself becomes the layout, the same instance just given to
        // Dashboards.Keep.
        _layout = _draft;
        // Any applied edit makes the layout differ from any file, so it counts as unsaved even
        // when it started from a saved one.
        _unsaved = true;
        _draft = null;
        _editing = false;
        _pickerPanel = null;
        // Reads everything again, so newly added parameters show values at once.
        await ReadAllAsync();                       // shown what is there
    }

    /*
     * Closing forgets the dashboard in iqToolPro's session. A file is the user's; this
     * never affects one. A dashboard never saved would be deleted outright though, so a
     * second click is asked for.
     */
    private void Close()
    {
        // On an unsaved layout the first click only arms the confirmation and changes the button's
        // label; the second click falls through. A saved layout closes on the first click.
        if (_unsaved && !_confirmClose)
        {
            _confirmClose = true;
            return;
        }

        var device = Loaded!.Device;
        // Once forgotten, the next ReloadAsync for this device finds nothing kept and may go on to
        // TakeSampleTurn.
        Dashboards.Forget(device.Identity.VendorId, device.Identity.DeviceId);
        _layout = null;
        _draft = null;
        _editing = false;
        _confirmClose = false;
        _unsaved = false;
        _message = "Dashboard closed. Files are not touched.";
    }

    /* ---- layout editing ----- */

    private void AddPanel() => _draft?.Panels.Add(new DashboardPanel
    {
        Title = $"Panel {_draft.Panels.Count + 1}"
    });

    private void OpenPicker(DashboardPanel panel)
    {
        // The panel is recorded by Id, so the picker follows the panel even after it is moved.
        _pickerPanel = panel.Id;
        _pickerFilter = "";
    }

    /// <summary>
    /// Option values are the PanelWidth names, so they parse back; anything that does not parse
    /// leaves the width as it was.
    /// </summary>
    private static void SetWidth(DashboardPanel panel, ChangeEventArgs e)
    {
        if (Enum.TryParse<PanelWidth>(e.Value?.ToString(), out var width))
            panel.Width = width;
    }

    /// <summary>
    /// Swaps the element with its neighbour; callers pass -1 or +1. A move past either end is
    /// ignored, so index 0 with by -1 gives target -1 and nothing changes.
    /// </summary>
    private static void Move<T>(List<T> list, int index, int by)
    {
        var target = index + by;
        if (target < 0 || target >= list.Count)
            return;
        (list[index], list[target]) = (list[target], list[index]);
    }

    /* Whether a draft already holds this entry. Kind is checked too: a device can have a
       parameter and a process data item that happen to share an index. */
    private static bool SameRef(DashboardItem item, DashboardCatalogEntry entry) =>
        item.Kind == entry.Kind
        && item.VariableId == entry.VariableId
        && item.Subindex == entry.Subindex
        && item.ButtonValue == entry.ButtonValue;

    /* ---- files ----- */

    /* Hands the dashboard to the browser as a download: it lands in the browser's
       download folder, wherever that folder lives, and is never read back by us. */
    private async Task SaveToFileAsync()
    {
        // Saves the applied layout, never a draft; the Save button is rendered only outside
        // editing.
        var layout = _layout;
        if (layout is null)
            return;
        // The file name is derived from VendorId and DeviceId by DashboardSession.
        var fileName = DashboardSession.FileName(layout.VendorId, layout.DeviceId);
        // Calls the JavaScript function downloadFile with name, content type and the serialized
        // layout; if that call throws, the layout is not marked saved.
        await JS.InvokeVoidAsync("downloadFile", fileName, "application/json",
                                 DashboardJson.Serialize(layout));
        // Marked saved only after the download was handed over.
        Dashboards.MarkSaved(layout.VendorId, layout.DeviceId);
        _unsaved = false;
        _confirmClose = false;
        _message = $"Dashboard saved as {fileName} (the browser's download folder).";
    }

    private async Task LoadFromFileAsync(InputFileChangeEventArgs e)
    {
        // A previous load error is cleared before each attempt.
        _error = null;
        try
        {
            // The read is capped at 1024 × 1024 bytes.
            await using var stream = e.File.OpenReadStream(maxAllowedSize: 1024 * 1024);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            // The whole file is buffered first and deserialized from the byte array.
            var loaded = DashboardJson.Deserialize(memory.ToArray());

            var device = Loaded!.Device;
            // A mismatch on either id parks the file in _pendingImport and leaves the page as it
            // was until the user answers.
            if (loaded.VendorId != device.Identity.VendorId || loaded.DeviceId != device.Identity.DeviceId)
            {
                // Not a refusal: offered, for what a matching dashboard cannot say — items
                // the device does not have will show as missing.
                _pendingImport = loaded;
                _pendingFileName = e.File.Name;
                return;
            }

            // A file for this very device is taken at once and counts as saved.
            await TakeImportAsync(loaded, e.File.Name, retargeted: false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            _error = "The file could not be loaded: " + ex.Message;
        }
    }

    private async Task TakeImportAsync(DashboardLayout loaded, string fileName, bool retargeted)
    {
        // The current device, not the file, decides the ids from here on.
        var device = Loaded!.Device;
        // Overwriting the ids makes the session key and a later Save's file name follow this
        // device; for a same-device file the values stay as they were.
        loaded.VendorId = device.Identity.VendorId;
        loaded.DeviceId = device.Identity.DeviceId;
        // Kept with unsaved set to retargeted, matching _unsaved below.
        Dashboards.Keep(loaded, retargeted);
        // Clears the pending offer, so the warning disappears once the file is taken.
        _pendingImport = null;
        _layout = loaded;
        _unsaved = retargeted;           // pointing a file at another device is not yet a saved dashboard
        _draft = null;
        // Any draft in progress is dropped in favour of the imported layout.
        _editing = false;
        _confirmClose = false;
        _message = $"Dashboard loaded from {fileName}.";
        // Reads the imported layout's parameters; items the device lacks resolve to MissingLine
        // and are not read.
        await ReadAllAsync();
    }

    /* ---- rendering ----- */

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers in this method are fixed per call site, as Blazor's diff matches frames
        // by them; loops reuse the same numbers and rely on SetKey to tell their repeats apart.
        RenderFragment title = titleBuilder => titleBuilder.AddContent(0, "iqToolPro — Dashboard");
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", title);
        builder.CloseComponent();

        // Header with the device name and, when connected, the port.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-header");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, "Dashboard ");
        builder.OpenElement(6, "small");
        builder.AddAttribute(7, "class", "text-muted fs-5");
        builder.AddContent(8, Loaded?.Device.DisplayName ?? "");
        builder.CloseElement();
        builder.CloseElement();
        // The port input is rendered only while connected, next to the device name.
        if (Connection.State == ConnectionState.Connected)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "d-flex align-items-center gap-2");
            builder.AddMarkupContent(11, "<label class=\"form-label mb-0\">Port number</label>");
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "type", "number");
            builder.AddAttribute(14, "class", "form-control");
            builder.AddAttribute(15, "style", "width:80px");
            builder.AddAttribute(16, "min", "1");
            // Bounded by the master's port count, which is 1 until the master is identified.
            builder.AddAttribute(17, "max", MaxPorts);
            // Disabled while editing, because changing the port runs ReloadAsync and would drop
            // the draft; disabled while busy so no reload starts mid-read.
            builder.AddAttribute(18, "disabled", _editing || _busy);
            builder.AddAttribute(19, "value", BindConverter.FormatValue(_portNumber, CultureInfo.InvariantCulture));
            // The binder converts the input text to a byte; a converted value sets the port and
            // reloads everything for it.
            builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder<byte>(this, value =>
            {
                _portNumber = value;
                return ReloadAsync();
            }, _portNumber, CultureInfo.InvariantCulture));
            // Tells the renderer that the onchange binder updates the value attribute.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Without a connection nothing else is rendered: no toolbar, no panels.
        if (Connection.State != ConnectionState.Connected)
        {
            builder.AddMarkupContent(21, "<div class=\"alert alert-warning\">Not connected. Go to <a href=\"/\">Connections</a> to connect to an IO-Link master.</div>");
            return;
        }

        var loaded = Loaded;
        // A connected master without an IODD for this port gets an explanation and a link, nothing
        // more.
        if (loaded is null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "alert alert-info");
            builder.AddContent(24, "No IODD is bound to port ");
            builder.AddContent(25, _portNumber);
            builder.AddContent(26, ". A dashboard shows what the device's IODD describes — open ");
            builder.AddMarkupContent(27, "<a href=\"/iodd\">IODD</a> to match one from the device or load a file.");
            builder.CloseElement();
            return;
        }

        // Toolbar.
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "d-flex flex-wrap align-items-center gap-2 mb-3");
        // Outside editing the toolbar offers read, edit, save, load and close for an existing
        // layout, or create and load without one; in editing it offers Done, Discard and + Panel.
        if (!_editing)
        {
            if (_layout is not null)
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create(this, ReadAllAsync));
                builder.AddAttribute(33, "disabled", _busy);
                builder.AddContent(34, "↻ Read all");
                builder.CloseElement();

                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "btn btn-outline-primary btn-sm");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create(this, StartEditing));
                builder.AddAttribute(38, "disabled", _busy);
                builder.AddContent(39, "Edit");
                builder.CloseElement();

                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create(this, SaveToFileAsync));
                builder.AddContent(43, "Save to file");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "btn btn-primary btn-sm");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create(this, CreateNew));
                builder.AddContent(47, "Create dashboard");
                builder.CloseElement();
            }

            builder.OpenElement(48, "label");
            builder.AddAttribute(49, "class", "btn btn-outline-secondary btn-sm mb-0");
            builder.AddContent(50, "Load from file…");
            builder.OpenComponent<InputFile>(51);
            builder.AddComponentParameter(52, "class", "d-none");
            builder.AddComponentParameter(53, "accept", ".json,application/json");
            builder.AddComponentParameter(54, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadFromFileAsync));
            builder.CloseComponent();
            builder.CloseElement();

            if (_layout is not null)
            {
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "class", "btn btn-outline-danger btn-sm ms-auto");
                builder.AddAttribute(57, "onclick", EventCallback.Factory.Create(this, Close));
                // The label tells the user that the first click only armed the close.
                builder.AddContent(58, _confirmClose ? "Click again - it is not saved to a file" : "Close dashboard");
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "btn btn-success btn-sm");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create(this, ApplyAsync));
            builder.AddContent(62, "Done");
            builder.CloseElement();

            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create(this, Discard));
            builder.AddContent(66, "Discard");
            builder.CloseElement();

            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "class", "btn btn-outline-primary btn-sm");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create(this, AddPanel));
            builder.AddContent(70, "+ Panel");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The unsaved note is shown only for an applied layout outside editing.
        if (!_editing && _layout is not null && _unsaved)
            builder.AddMarkupContent(71, "<div class=\"text-muted small mb-2\">Not saved to a file: this dashboard is kept only until iqToolPro closes. <strong>Save to file</strong> keeps it.</div>");

        if (_message is { } message)
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "alert alert-info alert-dismissible py-2");
            builder.AddContent(74, message);
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "type", "button");
            builder.AddAttribute(77, "class", "btn-close");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create(this, () => _message = null));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_error is { } error)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "alert alert-danger alert-dismissible py-2");
            builder.AddContent(81, error);
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "type", "button");
            builder.AddAttribute(84, "class", "btn-close");
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create(this, () => _error = null));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Shown until the user takes or cancels the foreign file; the panels stay on the previous
        // layout meanwhile.
        if (_pendingImport is { } pending)
        {
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "alert alert-warning");
            builder.AddContent(88,
                $"The loaded dashboard was made for VendorID {pending.VendorId}, DeviceID {pending.DeviceId} " +
                $"({pending.DeviceName ?? "unnamed"}), not for {loaded.Device.DisplayName} " +
                $"(VendorID {loaded.Device.Identity.VendorId}, DeviceID {loaded.Device.Identity.DeviceId}). " +
                "Items this device does not have will show as missing.");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "mt-2 d-flex gap-2");
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "btn btn-warning btn-sm");
            // Taking it marks the retargeted layout unsaved, since no file yet holds it for this
            // device.
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create(this, () => TakeImportAsync(pending, _pendingFileName, true)));
            builder.AddContent(94, "Use it for this device");
            builder.CloseElement();
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create(this, () => _pendingImport = null));
            builder.AddContent(98, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // During editing the draft is rendered, otherwise the applied layout.
        var shown = Shown;
        if (shown is null)
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "alert alert-secondary");
            builder.AddContent(101, $"No dashboard for {loaded.Device.DisplayName} is open. ");
            builder.AddMarkupContent(102, "<strong>Create dashboard</strong> builds one from the device's IODD; "
                                        + "<strong>Load from file…</strong> opens one saved earlier or prepared elsewhere. "
                                        + "Dashboards are never saved or loaded automatically.");
            builder.CloseElement();
            return;
        }

        // The panels.
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "row g-3");
        // Panels are rendered in list order; the grid wraps them by their width classes.
        for (var i = 0; i < shown.Panels.Count; i++)
        {
            var panel = shown.Panels[i];
            // Copied because a for loop has one shared variable; lambdas capturing i would all see
            // its final value.
            var panelIndex = i;
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", WidthClass(panel.Width));
            // Keyed by panel Id so that moving a panel moves its existing DOM instead of rewriting
            // neighbours.
            builder.SetKey(panel.Id);
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "card h-100");

            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "card-header d-flex align-items-center gap-2 py-2");
            if (_editing)
            {
                builder.OpenElement(111, "input");
                builder.AddAttribute(112, "class", "form-control form-control-sm fw-semibold");
                builder.AddAttribute(113, "placeholder", "Panel name");
                builder.AddAttribute(114, "value", panel.Title);
                builder.AddAttribute(115, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => panel.Title = e.Value?.ToString() ?? string.Empty));
                builder.CloseElement();

                builder.OpenElement(116, "select");
                builder.AddAttribute(117, "class", "form-select form-select-sm");
                builder.AddAttribute(118, "style", "width:110px");
                builder.AddAttribute(119, "value", (object)panel.Width);
                builder.AddAttribute(120, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetWidth(panel, e)));
                builder.OpenElement(121, "option");
                builder.AddAttribute(122, "value", (object)PanelWidth.Third);
                builder.AddContent(123, "⅓ width");
                builder.CloseElement();
                builder.OpenElement(124, "option");
                builder.AddAttribute(125, "value", (object)PanelWidth.Half);
                builder.AddContent(126, "½ width");
                builder.CloseElement();
                builder.OpenElement(127, "option");
                builder.AddAttribute(128, "value", (object)PanelWidth.Full);
                builder.AddContent(129, "full width");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(130, "button");
                builder.AddAttribute(131, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(132, "title", "Move left");
                // Moves within the draft's panel list; Move ignores steps past either end and the
                // button is disabled there anyway.
                builder.AddAttribute(133, "onclick", EventCallback.Factory.Create(this, () => Move(shown.Panels, panelIndex, -1)));
                builder.AddAttribute(134, "disabled", panelIndex == 0);
                builder.AddContent(135, "◀");
                builder.CloseElement();

                builder.OpenElement(136, "button");
                builder.AddAttribute(137, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(138, "title", "Move right");
                builder.AddAttribute(139, "onclick", EventCallback.Factory.Create(this, () => Move(shown.Panels, panelIndex, 1)));
                builder.AddAttribute(140, "disabled", panelIndex == shown.Panels.Count - 1);
                builder.AddContent(141, "▶");
                builder.CloseElement();

                builder.OpenElement(142, "button");
                builder.AddAttribute(143, "class", "btn btn-outline-danger btn-sm");
                builder.AddAttribute(144, "title", "Remove panel");
                // Removes by reference from the draft, so only this panel goes even if titles
                // repeat.
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create(this, () => shown.Panels.Remove(panel)));
                builder.AddContent(146, "✕");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(147, "span");
                builder.AddAttribute(148, "class", "fw-semibold flex-grow-1");
                builder.AddContent(149, panel.Title);
                builder.CloseElement();
                // The panel's read button appears when it holds any parameter item, readable or
                // not.
                if (panel.Items.Any(item => item.Kind == DashboardItemKind.Parameter))
                {
                    builder.OpenElement(150, "button");
                    builder.AddAttribute(151, "class", "btn btn-link btn-sm p-0 text-decoration-none");
                    builder.AddAttribute(152, "title", "Read this panel");
                    builder.AddAttribute(153, "onclick", EventCallback.Factory.Create(this, () => ReadPanelAsync(panel)));
                    builder.AddAttribute(154, "disabled", _busy);
                    builder.AddContent(155, "↻");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "card-body py-2");
            if (panel.Items.Count == 0)
            {
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", "text-muted small");
                builder.AddContent(160, _editing ? "Empty — add items below." : "Nothing here yet.");
                builder.CloseElement();
            }
            for (var itemIndex = 0; itemIndex < panel.Items.Count; itemIndex++)
            {
                // Resolved on every render, so an item the device lacks shows as a MissingLine
                // instead of throwing.
                var line = Catalog!.Resolve(panel.Items[itemIndex]);
                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "class", "dash-item");
                // Keyed by item Id so reordered items keep their own DOM and editor state.
                builder.SetKey(line.Item.Id);
                // The same resolved line is drawn in its edit form or its view form depending on
                // the mode.
                builder.AddContent(163, _editing ? EditLine(panel, line, itemIndex) : ViewLine(line));
                builder.CloseElement();
            }
            if (_editing)
            {
                // An open picker replaces the + Item button for this panel only.
                if (_pickerPanel == panel.Id)
                {
                    builder.AddContent(164, Picker(panel));
                }
                else
                {
                    builder.OpenElement(165, "button");
                    builder.AddAttribute(166, "class", "btn btn-outline-primary btn-sm mt-2");
                    builder.AddAttribute(167, "onclick", EventCallback.Factory.Create(this, () => OpenPicker(panel)));
                    builder.AddContent(168, "+ Item");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Chooses the view by the resolved line's type; any other line type renders an empty span.
    /// </summary>
    private RenderFragment ViewLine(DashboardLine line) => line switch
    {
        IdentificationLine identification => IdentificationBlock(identification),
        ParameterLine parameter => ParameterView(parameter),
        ProcessDataLine processData => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-items-baseline gap-2");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "dash-label");
            builder.AddContent(4, processData.Label);
            builder.CloseElement();
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "font-monospace flex-grow-1 text-end dash-live");
            // Shows "—" until a poll has delivered a value for this subindex, and again after a
            // failed poll.
            builder.AddContent(7, _pdValues.GetValueOrDefault(processData.Subindex) ?? "—");
            builder.CloseElement();
            builder.CloseElement();
        },
        CommandLine command => builder =>
        {
            builder.OpenElement(0, "div");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "d-flex align-items-center gap-2");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "dash-label flex-grow-1");
            builder.AddContent(5, command.Label);
            builder.CloseElement();
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "btn btn-outline-primary btn-sm");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, () => PressAsync(command)));
            builder.AddAttribute(9, "disabled", _busy);
            builder.AddContent(10, "Execute");
            builder.CloseElement();
            builder.CloseElement();
            // The last press result for this item, if any, is shown below its button.
            if (_commandMessages.GetValueOrDefault(command.Item.Id) is { } commandMessage)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "text-muted small");
                builder.AddContent(13, commandMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
        },
        MissingLine missing => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "text-danger small");
            builder.AddContent(2, missing.Label);
            builder.AddContent(3, " — ");
            builder.AddContent(4, missing.Reason);
            builder.CloseElement();
        },
        _ => builder => builder.AddMarkupContent(0, "<span></span>")
    };

    /// <summary>
    /// One parameter: label, shown value, a per-row read button, an optional editor and any error.
    /// </summary>
    private RenderFragment ParameterView(ParameterLine line) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "d-flex align-items-baseline gap-2");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "dash-label");
        builder.AddContent(5, line.Label);
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "font-monospace flex-grow-1 text-end");
        // Unreadable rows are never read, so "write-only" stands in place of a value.
        if (line.Row.IsReadable)
            builder.AddContent(8, ShownValue(line) ?? "—");
        else
            builder.AddMarkupContent(9, "<span class=\"text-muted small\">write-only</span>");
        builder.CloseElement();
        if (line.Row.IsReadable)
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "btn btn-link btn-sm p-0 text-decoration-none");
            builder.AddAttribute(12, "title", "Read");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, () => ReadAsync(line.Row)));
            builder.AddAttribute(14, "disabled", _busy);
            builder.AddContent(15, "↻");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Whether the editor shows is the line's ShowsEditor, decided outside this file.
        if (line.ShowsEditor)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "mt-1");
            builder.OpenComponent<ParameterEditor>(18);
            builder.AddComponentParameter(19, "Row", line.Row);
            builder.AddComponentParameter(20, "Device", Loaded!.Device);
            builder.AddComponentParameter(21, "Current", _values.GetValueOrDefault(line.Row.Key));
            builder.AddComponentParameter(22, "Busy", _busy);
            // A write from the editor goes through WriteAsync, which also reads the row back when
            // it is readable.
            builder.AddComponentParameter(23, "OnWrite", EventCallback.Factory.Create<IoddValue>(this, value => WriteAsync(line.Row, value)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Holds whichever read or write error was recorded last for this row.
        if (_errors.GetValueOrDefault(line.Row.Key) is { } readError)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "text-danger small");
            builder.AddContent(26, readError);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// The edit form of one item: kind badge, label box, move and remove buttons, then the editable
    /// switch or the reason it is missing.
    /// </summary>
    private RenderFragment EditLine(DashboardPanel panel, DashboardLine line, int index) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "d-flex align-items-center gap-1");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "badge text-bg-light text-muted");
        builder.AddAttribute(5, "style", "width:72px");
        builder.AddContent(6, KindLabel(line.Item.Kind));
        builder.CloseElement();

        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "form-control form-control-sm");
        // The placeholder shows the item's own name or the resolved label, so an empty box still
        // tells which item this is.
        builder.AddAttribute(9, "placeholder", line.Item.Name ?? line.Label);
        builder.AddAttribute(10, "value", line.Item.Label);
        builder.AddAttribute(11, "title", "Name shown on the dashboard; empty uses the IODD's name");
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            var text = e.Value?.ToString();
            // Empty or whitespace text is stored as null, which lets the IODD's name be shown
            // again.
            line.Item.Label = string.IsNullOrWhiteSpace(text) ? null : text;
        }));
        builder.CloseElement();

        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "btn btn-outline-secondary btn-sm");
        // index is the item's position at render time, captured per call of EditLine.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create(this, () => Move(panel.Items, index, -1)));
        builder.AddAttribute(16, "disabled", index == 0);
        builder.AddContent(17, "↑");
        builder.CloseElement();

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, () => Move(panel.Items, index, 1)));
        builder.AddAttribute(21, "disabled", index == panel.Items.Count - 1);
        builder.AddContent(22, "↓");
        builder.CloseElement();

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn btn-outline-danger btn-sm");
        // Removes this item by reference from its panel.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create(this, () => panel.Items.Remove(line.Item)));
        builder.AddContent(26, "✕");
        builder.CloseElement();
        builder.CloseElement();

        // The Editable switch is offered only when the line reports no reason against editing.
        if (line is ParameterLine { NotEditable: null })
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "form-check small ms-1 mt-1");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "class", "form-check-input");
            builder.AddAttribute(31, "type", "checkbox");
            builder.AddAttribute(32, "id", "edit-" + line.Item.Id);
            builder.AddAttribute(33, "checked", line.Item.Editable);
            // A checkbox change arrives as a bool, so anything else counts as unchecked.
            builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => line.Item.Editable = e.Value is true));
            builder.CloseElement();
            builder.OpenElement(35, "label");
            builder.AddAttribute(36, "class", "form-check-label");
            builder.AddAttribute(37, "for", "edit-" + line.Item.Id);
            builder.AddContent(38, "Editable — show an editor with Write");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (line is ParameterLine { Row.IsWritable: true } fixedLine)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "text-muted small ms-1 mt-1");
            builder.AddContent(41, "Not editable — ");
            builder.AddContent(42, fixedLine.NotEditable);
            builder.CloseElement();
        }

        // A missing item's reason is repeated here so the user sees why it will not resolve.
        if (line is MissingLine missing)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "text-danger small ms-1");
            builder.AddContent(45, missing.Reason);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// The item picker for one panel: a filter box and the catalog entries grouped by Group.
    /// </summary>
    private RenderFragment Picker(DashboardPanel panel) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "border rounded p-2 mt-2 bg-light");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex gap-2 mb-2");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "class", "form-control form-control-sm");
        builder.AddAttribute(6, "placeholder", "Filter by name or group…");
        builder.AddAttribute(7, "value", _pickerFilter);
        // oninput updates the filter on every keystroke rather than on leaving the box.
        builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _pickerFilter = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, () => _pickerPanel = null));
        builder.AddContent(12, "Done");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "max-height:320px; overflow-y:auto");
        // GroupBy keeps groups in the order their first entry appears in the catalog.
        foreach (var group in PickerEntries.GroupBy(entry => entry.Group))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "small fw-semibold text-muted mt-1");
            builder.AddContent(17, group.Key);
            builder.CloseElement();
            foreach (var entry in group)
            {
                // The tick mark is only a hint; clicking an entry already present adds another
                // item all the same.
                var present = panel.Items.Any(item => SameRef(item, entry));
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "btn btn-sm btn-link text-start d-block w-100 py-0 text-decoration-none " + (present ? "text-muted" : ""));
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, () =>
                {
                    // Set as the sample layout sets it: an editor wherever the parameter may have one.
                    var item = entry.NewItem();
                    // The new item is editable exactly when its resolved line is a parameter with
                    // no reason against editing.
                    item.Editable = Catalog!.Resolve(item) is ParameterLine { NotEditable: null };
                    panel.Items.Add(item);
                }));
                builder.AddAttribute(21, "title", entry.Detail);
                builder.AddContent(22, present ? "✓ " : "+ ");
                builder.AddContent(23, entry.Name);
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "text-muted small");
                builder.AddContent(26, "· ");
                builder.AddContent(27, KindLabel(entry.Kind));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    };

    /* The device's own Identification block: pictures, facts and the wiring of its connection. */
    private RenderFragment IdentificationBlock(IdentificationLine line)
    {
        // Facts are taken from the device at the time the fragment is built.
        var device = Loaded!.Device;
        var identity = device.Identity;
        // Only the first variant is used, for the picture and the product id.
        var variant = identity.Variants.FirstOrDefault();
        var profile = device.CommProfile;
        // Prefers the first connection that names no product ids or names the variant's; with no
        // variant any connection matches. Without a match the first connection is used, and with
        // none the wiring table is left out.
        var connection = profile.Connections.FirstOrDefault(c => variant is null || c.ProductIds.Count == 0 || c.ProductIds.Contains(variant.ProductId))
                         ?? profile.Connections.FirstOrDefault();

        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "d-flex gap-3 align-items-start flex-wrap");
            // The device symbol is preferred over the icon; without either, or without image data,
            // no picture is shown.
            if (ImageUri(variant?.DeviceSymbol ?? variant?.DeviceIcon) is { } picture)
            {
                builder.OpenElement(3, "img");
                builder.AddAttribute(4, "src", picture);
                builder.AddAttribute(5, "alt", "Device");
                builder.AddAttribute(6, "class", "dash-picture");
                builder.CloseElement();
            }

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "flex-grow-1");
            if (ImageUri(identity.VendorLogo) is { } logo)
            {
                builder.OpenElement(9, "img");
                builder.AddAttribute(10, "src", logo);
                builder.AddAttribute(11, "alt", identity.VendorName);
                builder.AddAttribute(12, "class", "dash-logo mb-1");
                builder.CloseElement();
            }

            builder.OpenElement(13, "table");
            builder.AddAttribute(14, "class", "table table-sm small mb-0 dash-facts");
            builder.OpenElement(15, "tbody");
            FactRow(builder, 16, "Device", device.DisplayName);
            FactRow(builder, 17, "Vendor", $"{identity.VendorName} (ID {identity.VendorId})");
            // Shows the id both in decimal and as six hex digits, so 1234 appears as "1234
            // (0x0004D2)".
            FactRow(builder, 18, "Device ID", $"{identity.DeviceId} (0x{identity.DeviceId:X6})");
            if (variant is not null)
                FactRow(builder, 19, "Product", variant.ProductId);
            // The family is looked up through the device's text table, and the row is left out
            // when the result is empty.
            var family = device.Text(identity.DeviceFamily);
            if (!string.IsNullOrEmpty(family))
                FactRow(builder, 20, "Family", family);
            if (profile.Bitrate is { } bitrate)
                FactRow(builder, 21, "Transmission", bitrate + (profile.IoLinkRevision is { } revision ? " · IO-Link " + revision : ""));
            // Converts microseconds to milliseconds with one to three decimals, so 2300 shows as
            // "2.3 ms" and 1000 as "1.0 ms".
            if (profile.MinCycleTimeMicroseconds is { } cycleMicroseconds)
                FactRow(builder, 22, "Min. cycle time", (cycleMicroseconds / 1000d).ToString("0.0##", CultureInfo.InvariantCulture) + " ms");
            if (profile.SioSupported is { } sio)
                FactRow(builder, 23, "SIO mode", sio ? "supported" : "not supported");
            // The IODD row always appears, with "—" when there is no version and the release date
            // added when given.
            FactRow(builder, 24, "IODD", (device.DocumentInfo.Version ?? "—")
                                         + (device.DocumentInfo.ReleaseDate is { } released ? " · " + released : ""));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (connection is not null)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "d-flex gap-3 align-items-start mt-2 flex-wrap");
                if (ImageUri(connection.Symbol) is { } symbol)
                {
                    builder.OpenElement(27, "img");
                    builder.AddAttribute(28, "src", symbol);
                    builder.AddAttribute(29, "alt", connection.Name);
                    builder.AddAttribute(30, "class", "dash-picture");
                    builder.CloseElement();
                }

                builder.OpenElement(31, "table");
                builder.AddAttribute(32, "class", "table table-sm small mb-0 dash-wires");
                builder.OpenElement(33, "thead");
                builder.OpenElement(34, "tr");
                builder.OpenElement(35, "th");
                builder.AddAttribute(36, "colspan", "3");
                builder.AddContent(37, "Connection ");
                builder.AddContent(38, connection.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(39, "tbody");
                // One table row per wire, in the order the connection lists them: number, colour
                // swatch with its code, function.
                foreach (var wire in connection.Wires)
                {
                    builder.OpenElement(40, "tr");
                    builder.OpenElement(41, "td");
                    builder.AddContent(42, wire.Number);
                    builder.CloseElement();
                    builder.OpenElement(43, "td");
                    if (!string.IsNullOrEmpty(wire.Color))
                    {
                        builder.OpenElement(44, "span");
                        builder.AddAttribute(45, "class", "dash-wire");
                        // The swatch colour comes from WireColor; the code is kept as both title
                        // and text.
                        builder.AddAttribute(46, "style", "background:" + WireColor(wire.Color));
                        builder.AddAttribute(47, "title", wire.Color);
                        builder.CloseElement();
                        builder.AddContent(48, wire.Color);
                    }
                    builder.CloseElement();
                    builder.OpenElement(49, "td");
                    builder.AddContent(50, WireFunction(wire.Function));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        };
    }

    /* One row of the identification facts: a heading and its value. */
    private static void FactRow(RenderTreeBuilder builder, int sequence, string heading, string? value)
    {
        // OpenRegion gives the inner sequence numbers their own scope, so FactRow's 0 to 4 never
        // collide with the caller's numbers, whatever sequence it is given.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "th");
        builder.AddContent(2, heading);
        builder.CloseElement();
        builder.OpenElement(3, "td");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Null until the row has been read successfully, which the view shows as "—".
    /// </summary>
    private string? ShownValue(ParameterLine line) => _shown.GetValueOrDefault(line.Row.Key);

    /*
     * A device picture or vendor logo, given the file name the IODD gave, as a data URI
     * for the page's image tags; null when there is none.
     */
    private string? ImageUri(string? name)
    {
        // No name means no image is looked up.
        if (string.IsNullOrEmpty(name))
            return null;
        var bytes = Iodd.Image(_portNumber, name);
        // The bytes are labelled image/png whatever the file holds; null from Iodd.Image leaves
        // the image out.
        return bytes is null ? null : "data:image/png;base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Third is full width on small screens, half on large and a third on extra-large ones; Full is
    /// always full width; Half and any other value are half width from large screens up.
    /// </summary>
    private static string WidthClass(PanelWidth width) => width switch
    {
        PanelWidth.Third => "col-12 col-lg-6 col-xxl-4",
        PanelWidth.Full => "col-12",
        _ => "col-12 col-lg-6"
    };

    /// <summary>
    /// The short badge text for each kind; Identification and any other value show as "identity".
    /// </summary>
    private static string KindLabel(DashboardItemKind kind) => kind switch
    {
        DashboardItemKind.Parameter => "parameter",
        DashboardItemKind.ProcessData => "PD",
        DashboardItemKind.Command => "command",
        _ => "identity"
    };

    /// <summary>
    /// Turns the two-letter colour codes into CSS colours for the swatch; any other code gets a
    /// transparent swatch.
    /// </summary>
    private static string WireColor(string code) => code switch
    {
        "BN" => "#8b5a2b",
        "WH" => "#ffffff",
        "BU" => "#1f5fbf",
        "BK" => "#111111",
        "GY" => "#8c8c8c",
        "PK" => "#e88fb4",
        "GN" => "#2e9d4a",
        "YE" => "#f2d22e",
        "RD" => "#d23b3b",
        "VT" => "#7b3fb5",
        "OG" => "#f08c1c",
        _ => "transparent"           // the IODD may say "NC" or leave the colour to the installation
    };

    /// <summary>
    /// Known function codes get a short explanation, a missing one shows "—", and an unknown one is
    /// shown as the IODD wrote it.
    /// </summary>
    private static string WireFunction(string? function) => function switch
    {
        "L+" => "L+ — supply",
        "L-" => "L− — ground",
        "C/Q" => "C/Q — IO-Link communication",
        "Other" => "other (device-specific)",
        "NC" => "not connected",
        null => "—",
        _ => function                // the vocabulary grows; show what the IODD said
    };
}
