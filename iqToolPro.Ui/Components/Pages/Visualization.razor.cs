using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Resolution;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace iqToolPro.Components.Pages;

// Route, attributes and title live in Visualization.razor.
public partial class Visualization : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppLogService Log { get; set; } = default!;
    [Inject] private IoddService Iodd { get; set; } = default!;
    [Inject] private IMasterConnection Connection { get; set; } = default!;

    private byte _portNumber = 1;

    // Everything this port can show or act on. Rebuilt when the bound IODD
    // changes (the names only exist once an IODD is loaded).
    private IReadOnlyList<SignalDescriptor> _catalog = Array.Empty<SignalDescriptor>();

    // Added parameters; each one is polled on every cycle.
    private readonly List<Tile> _tiles = new();

    // Per-tile text typed into the write controls.
    private readonly Dictionary<string, string> _edits = new();

    private TileMode _mode = TileMode.Graphic;
    private string _selected = "";   // selected parameter display name (input's view)
    private double _duration = 30;
    private DurationUnit _unit = DurationUnit.Seconds;

    private static readonly TimeSpan RenderInterval = TimeSpan.FromMilliseconds(100);

    private SignalSampler? _sampler;
    private System.Threading.Timer? _renderTimer;
    private ElementReference _parameterInput;
    private ResolvedDevice? _boundDevice;
    private byte _boundPort;
    private IAsyncSmiClient? _boundSmi;
    private int _tileCounter;
    private bool _listOpen;
    private string? _addError;
    private bool _exporting;
    private string? _exportError;

    private LoadedIodd? Loaded => Iodd.For(_portNumber);

    private int MaxPorts => Connection.MasterIdent?.MaxNumberOfPorts ?? 1;

    private bool Running => _sampler?.IsRunning == true;

    /// <summary>
    /// Floors keep the window positive when the duration box is empty, zero or negative: at least 1
    /// ms for milliseconds, 0.001 of the unit otherwise (0.001 h is 3.6 s).
    /// </summary>
    private TimeSpan WindowSpan => _unit switch
    {
        DurationUnit.Hours => TimeSpan.FromHours(Math.Max(_duration, 0.001)),
        DurationUnit.Minutes => TimeSpan.FromMinutes(Math.Max(_duration, 0.001)),
        DurationUnit.Milliseconds => TimeSpan.FromMilliseconds(Math.Max(_duration, 1)),
        _ => TimeSpan.FromSeconds(Math.Max(_duration, 0.001)),
    };

    private string CycleLabel =>
        _sampler is { Cycles: > 0 } sampler
            ? $"{sampler.CycleTime.TotalMilliseconds:0.#} ms"
            : "—";

    protected override void OnInitialized()
    {
        Connection.StateChanged += OnExternalChange;
        Iodd.Changed += OnExternalChange;
        Rebuild();
        // Repaints every 100 ms from a thread-pool timer; InvokeAsync marshals StateHasChanged
        // onto the renderer's context, which calling it directly from the timer thread would not
        // do.
        _renderTimer = new System.Threading.Timer(_ => InvokeAsync(StateHasChanged), null, RenderInterval, RenderInterval);
    }

    public void Dispose()
    {
        Connection.StateChanged -= OnExternalChange;
        Iodd.Changed -= OnExternalChange;
        // The timer is disposed before the sampler so no further render tick is queued against a
        // sampler being torn down.
        _renderTimer?.Dispose();
        _sampler?.Dispose();
    }

    /// <summary>
    /// Connection and IODD events may arrive off the render thread, so both rebuild and repaint run
    /// through InvokeAsync.
    /// </summary>
    private void OnExternalChange() => InvokeAsync(() => { Rebuild(); StateHasChanged(); });

    private void OnPortChanged() => Rebuild();

    // (Re)builds the catalogue and a fresh sampler — the IODD for a port is often
    // loaded after this page has already rendered
    private void Rebuild()
    {
        var device = Loaded?.Device;
        // Same device object on the same port and link means nothing to rebuild, so external events
        // that leave the bound IODD unchanged keep the tiles, edits and running sampler.
        if (device == _boundDevice && _portNumber == _boundPort && Connection.Smi == _boundSmi)
        {
            return;
        }

        // A new device invalidates every tile: their descriptors belong to the old catalogue, so
        // tiles and pending edits go with the old sampler.
        _sampler?.Dispose();
        _sampler = null;
        _boundDevice = device;
        _boundPort = _portNumber;
        _boundSmi = Connection.Smi;
        _tiles.Clear();
        _edits.Clear();
        _addError = null;

        // Without a master link there is nothing to poll, so the catalogue stays empty even when
        // an IODD is bound; a later reconnect retries because the link is new.
        if (device is null || Connection.Smi is not { } smi)
        {
            _catalog = Array.Empty<SignalDescriptor>();
            return;
        }

        _catalog = SignalCatalog.Build(device);
        // The sampler starts with the current window so it matches what the Operation time card
        // shows.
        _sampler = new SignalSampler(smi, device, _portNumber, Log) { Window = WindowSpan };
    }

    private void OnModeChanged(ChangeEventArgs e)
    {
        if (Enum.TryParse<TileMode>(e.Value?.ToString(), out var mode))
        {
            _mode = mode;
        }
    }

    // All signals whose name contains what has been typed (the whole
    // catalogue when nothing has been). Combobox-style.
    private IReadOnlyList<SignalDescriptor> Filtered =>
        string.IsNullOrWhiteSpace(_selected)
            ? _catalog
            : _catalog.Where(s => s.DisplayName.Contains(_selected.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    private void OnFilterInput(ChangeEventArgs e)
    {
        _selected = e.Value?.ToString() ?? "";
        _listOpen = true;
    }

    // ▾ toggles the list; opening it shows everything, not the current filter.
    // (The button's mousedown is prevented in the markup, so ▾ does not steal focus from the text box.)
    private async Task ToggleListAsync()
    {
        _listOpen = !_listOpen;
        // Closing only flips the flag; opening clears the filter so the whole catalogue is listed.
        if (!_listOpen) return;
        _selected = "";
        _addError = null;
        await _parameterInput.FocusAsync();
    }

    private void Select(SignalDescriptor signal)
    {
        _selected = signal.DisplayName;
        _listOpen = false;
        _addError = null;
    }

    private void CloseList() => _listOpen = false;

    private void OnFilterKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            _listOpen = false;
        }
    }

    private void SetEdit(Tile tile, ChangeEventArgs e) => _edits[tile.Id] = e.Value?.ToString() ?? "";

    private void OnUnitChanged(ChangeEventArgs e)
    {
        if (Enum.TryParse<DurationUnit>(e.Value?.ToString(), out var unit))
        {
            _unit = unit;
            ApplyWindow();
        }
    }

    private void ApplyWindow()
    {
        if (_sampler is not null)
        {
            _sampler.Window = WindowSpan;
        }
    }

    private void ToggleRun()
    {
        if (_sampler is null) return;
        if (Running)
        {
            _sampler.Stop();
            return;
        }

        // A new run starts with an empty history
        _sampler.ClearHistory();
        _sampler.Start();
    }

    private void AddTile()
    {
        _addError = null;
        // Matching is case-insensitive and trims the typed text, the same comparison the filter
        // uses, so any entry picked from the list is found here.
        var descriptor = _catalog.FirstOrDefault(s => string.Equals(s.DisplayName, _selected.Trim(), StringComparison.OrdinalIgnoreCase));
        if (descriptor is null)
        {
            _addError = "No signal named '" + _selected + "'. Pick one from the list.";
            return;
        }

        // Only numeric signals can be charted; the check runs before subscribing so a rejected
        // pick leaves the sampler untouched.
        if (_mode == TileMode.Graphic && !descriptor.IsNumeric)
        {
            _addError = "'" + descriptor.Label + "' is not a number, so it can only be shown as text.";
            return;
        }

        if (_sampler is null) return;
        _sampler.Subscribe(descriptor);
        // Ids come from a counter that is never reset, so an id is not reused even after tiles are
        // removed or cleared, keeping @key and the _edits entries distinct.
        _tiles.Add(new Tile($"t{++_tileCounter}", descriptor, _mode));
        // Adding the first tile starts polling; a stopped run is restarted here without clearing
        // its history, unlike ToggleRun.
        if (!Running)
        {
            _sampler.Start();
        }
    }

    private void RemoveTile(Tile tile)
    {
        _tiles.Remove(tile);
        _edits.Remove(tile.Id);
        // Unsubscribes by key although other tiles may show the same signal.
        _sampler?.Unsubscribe(tile.Descriptor.Key);
    }

    private async Task WriteAsync(Tile tile)
    {
        // Writes need a live link, a bound IODD and a descriptor row; without any of these the
        // button does nothing.
        if (Connection.Smi is not { } smi || Loaded is not { } loaded || tile.Descriptor.Row is not { } row)
        {
            return;
        }

        tile.Error = null;
        try
        {
            // Parse failures and device write errors both land in the catch and are shown on the
            // tile rather than thrown.
            IoddValue value = IoddValueParser.Parse(_edits.GetValueOrDefault(tile.Id, ""), row.Datatype, row.Display);
            var access = new IoddParameterAccess(smi, loaded.Device, _portNumber);
            await access.WriteAsync(row, value);
        }
        catch (Exception ex)
        {
            tile.Error = ex.Message;
            Log.LogException($"Port {_portNumber} visualization write {row.VariableId}.{row.Subindex} failed", ex);
        }

        // The method may finish after an await, so the tile error is repainted explicitly.
        StateHasChanged();
    }

    private bool CanExport => _sampler is not null && _tiles.Any(tile => _sampler.Trace(tile.Descriptor.Key) is not null);

    // One trace, however many tiles show it: two text tiles on the same value
    // must not produce two identical columns.
    private IReadOnlyList<SignalCsv.Column> ExportColumns =>
        _sampler is not null
            ? _tiles.Select(tile => tile.Descriptor.Key).Distinct()
                .Select(key => _sampler.Trace(key))
                .OfType<SignalTrace>()
                .Select(trace => new SignalCsv.Column(trace.Descriptor, trace.Snapshot()))
                .Where(column => column.Samples.Count > 0)
                .ToList()
            : new List<SignalCsv.Column>();

    // Writes the sampler's own history (not a re-read of the device) to a CSV
    // file and hands it to the browser.
    private async Task ExportCsvAsync()
    {
        // _exporting blocks a second click while the first export is still awaiting the browser.
        if (_exporting || _sampler is not { } sampler || Loaded is not { } loaded)
        {
            return;
        }

        _exporting = true;
        _exportError = null;
        try
        {
            string csv = SignalCsv.Build(ExportColumns, sampler.StartedAt);
            string fileName = SignalCsv.FileName(_portNumber, loaded.Device.DisplayName, DateTimeOffset.Now);
            byte[] bytes = SignalCsv.Encode(csv);

            // A DotNetStreamReference, not a byte[]: Blazor's default 32 KB
            // message limit would reject anything bigger than a tiny export.
            using var stream = new MemoryStream(bytes, false);
            using var data = new DotNetStreamReference(stream);
            await JS.InvokeVoidAsync("downloadFileFromStream", fileName, "text/csv", data);
        }
        catch (Exception ex)
        {
            _exportError = "The CSV could not be exported: " + ex.Message;
            Log.LogException($"Port {_portNumber} visualization CSV export failed", ex);
        }
        finally
        {
            // Reset in finally so a failed export does not leave the button disabled.
            _exporting = false;
        }
    }

    private static string UnitLabel(DurationUnit unit) => unit switch
    {
        DurationUnit.Hours => "Hour",
        DurationUnit.Minutes => "minutes",
        DurationUnit.Seconds => "seconds",
        _ => "milliseconds",
    };

    /// <summary>
    /// Picks the largest unit the span reaches, e.g. 90 s shows as "1.5 min" and 0.5 s as "500 ms".
    /// </summary>
    private static string Seconds(TimeSpan span) =>
        span.TotalSeconds >= 3600 ? $"{span.TotalHours:0.##} h" :
        span.TotalSeconds >= 60 ? $"{span.TotalMinutes:0.##} min" :
        span.TotalSeconds >= 1 ? $"{span.TotalSeconds:0.##} s" : $"{span.TotalMilliseconds:0} ms";

    private enum TileMode { Text, Graphic }

    private enum DurationUnit { Hours, Minutes, Seconds, Milliseconds }

    // Text mode also covers what has no chart: signals that are not numbers.
    private sealed record Tile(string Id, SignalDescriptor Descriptor, TileMode Mode)
    {
        public string? Error { get; set; }
    }
}
