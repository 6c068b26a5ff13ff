using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using iqToolPro.Services;
using System.Diagnostics;
using System.Text;
using Route = Microsoft.AspNetCore.Components.RouteAttribute;

namespace iqToolPro.Components.Pages
{
    /// <summary>
    /// Device description for a port: the IODD bound to it, its menus per role,
    /// and its variables read and written through the master.
    ///
    /// <para>One document per port: the page shows the description bound to the
    /// port currently chosen.</para>
    /// </summary>
    [@Route("/iodd")]
    public partial class IoddBrowser : IDisposable
    {
        [Inject] private IMasterConnection  Connection { get; set; } = null!;
        [Inject] private IoddService        Iodd { get; set; } = null!;
        [Inject] private AppLogService      Log { get; set; } = null!;

        private byte                _portNumber = 1;
        private UserRole            _role       = UserRole.Specialist;
        private bool                _busy;
        private Op                  _operation;
        private string?             _error;

        private IReadOnlyList<MenuEntry> _entries = Array.Empty<MenuEntry>();
        private string?             _section;

        private readonly Dictionary<string, string> _displayed = new();
        private readonly Dictionary<string, string> _edits     = new();
        private readonly Dictionary<string, string> _errors    = new();
        private readonly Dictionary<string, string> _messages  = new();
        private readonly Dictionary<string, string> _invalid   = new();
        private readonly Dictionary<string, int>    _changes   = new();
        private readonly HashSet<string>            _touched   = new();

        /// <summary>The IODD bound to the chosen port, if any.</summary>
        private LoadedIodd? Loaded => Iodd.For(_portNumber);

        /// <summary>
        /// Falls back to 1 port until the master's identity is known.
        /// </summary>
        private int MaxPorts => Connection.MasterIdent?.MaxNumberOfPorts ?? 1;

        /// <summary>
        /// Depth is how far below a submenu the row sits, so the tree shows as one.
        /// </summary>
        private static string Indent(int depth) => depth == 0 ? "" : $"padding-left:{0.75 + depth * 1.5:0.##}rem";

        private string SourceLabel => Loaded?.Source switch
        {
            IoddSource.Library => "from library",
            IoddSource.File    => "from file",
            IoddSource.Portal  => "from IODDfinder",
            IoddSource.Cache   => "from cache",
            _                  => "",
        };

        private string SourceBadgeClass => Loaded?.Source switch
        {
            IoddSource.File   => "text-bg-info",
            IoddSource.Portal => "text-bg-success",
            IoddSource.Cache  => "text-bg-warning",
            _                 => "text-bg-secondary",
        };

        private string? LogoDataUri
        {
            get
            {
                var logo = Loaded?.Device.Identity.VendorLogo;
                if (logo == null) return null;
                var bytes = Iodd.Image(_portNumber, logo);
                // The image bytes are always labelled as PNG in the data URI.
                return bytes == null ? null : "data:image/png;base64," + Convert.ToBase64String(bytes);
            }
        }

        // ------------------------------------------------------------------
        //  Lifecycle
        // ------------------------------------------------------------------

        protected override async Task OnInitializedAsync()
        {
            // Subscribing before the first rebuild means a load that finishes meanwhile still
            // triggers a redraw. Dispose unsubscribes.
            Iodd.Changed += OnIoddChanged;
            await RebuildIfLoadedAsync();
        }

        private bool _disposed;

        public void Dispose()
        {
            _disposed = true;
            Iodd.Changed -= OnIoddChanged;
            CancelSweep();
        }

        /// <summary>
        /// The event may be raised off the renderer's context. InvokeAsync brings the rebuild and
        /// redraw back onto it.
        /// </summary>
        private void OnIoddChanged() => InvokeAsync(async () =>
        {
            await RebuildIfLoadedAsync();
            StateHasChanged();
        });

        /// <summary>
        /// The sections this role has a menu for — a section whose menu the role
        /// does not declare is left out.
        /// </summary>
        private List<(string Label, string MenuId)> Sections(RoleMenuSet? set)
        {
            var list = new List<(string Label, string MenuId)>();
            if (set == null) return list;

            void Add(string label, string? menuId) { if (menuId != null) list.Add((label, menuId)); }
            Add("Identification", set.IdentificationMenuId);
            Add("Parameter",      set.ParameterMenuId);
            Add("Observation",    set.ObservationMenuId);
            Add("Diagnosis",      set.DiagnosisMenuId);
            return list;
        }

        /// <summary>
        /// Forgets every value shown, keeps the section if the role still has it
        /// (else takes the first one), and rebuilds its rows.
        /// </summary>
        private async Task RebuildIfLoadedAsync()
        {
            // Values are keyed per row and belong to one port's document. They are cleared before
            // anything else, so nothing shown carries over to another port or document.
            _displayed.Clear();
            _edits.Clear();
            _errors.Clear();
            _invalid.Clear();
            _changes.Clear();
            _messages.Clear();
            _touched.Clear();

            if (Loaded == null)
            {
                _section = null;
                _entries = Array.Empty<MenuEntry>();
                return;
            }

            var sections = Sections(Loaded.Device.UserInterface.For(_role));
            // The open section survives a rebuild only if the role still declares it. Otherwise
            // the first declared section is used, or none when the role declares none.
            if (_section == null || sections.All(s => s.MenuId != _section))
                _section = sections.Count > 0 ? sections[0].MenuId : null;

            await RebuildEntriesAsync();
        }

        /// <summary>
        /// Builds the visible rows, then decides which of them show at all.
        /// </summary>
        private async Task RebuildEntriesAsync()
        {
            if (Loaded == null || _section == null)
            {
                _entries = Array.Empty<MenuEntry>();
                return;
            }
            var all = IoddMenuBuilder.BuildTree(Loaded.Device, Loaded.Device.Menu(_section));

            // Conditional entries are evaluated on entering the menu; the sweep
            // below then reads what it shows.
            _entries = await ApplyConditionsAsync(all);
            if (_disposed) return;

            StartSweep();
        }

        // ------------------------------------------------------------------
        //  Continuous reads
        //
        // Once a menu is built, its readable rows are read once, then its
        // dynamic rows are read round and round for as long as the menu stays
        // open and the page is up.
        // ------------------------------------------------------------------

        private CancellationTokenSource? _sweep;
        private int   _sweepRemaining;
        private int   _liveRows;
        private TimeSpan? _cycle;

        private void StartSweep()
        {
            // Only one sweep may run. The previous one is cancelled before a new token replaces
            // it.
            CancelSweep();

            // Pre-rendering has no operator to read the values and nothing to
            // cancel it with when the page goes away at once.
            if (!RendererInfo.IsInteractive) return;
            // Without a link to the master or a loaded document there is nothing to read.
            if (Access == null)               return;

            var rows = _entries.OfType<ParameterEntry>()
                               .Select(e => e.Row)
                               .Where(r => r.IsReadable)
                               .ToList();
            // When the menu has no readable rows, no token is created and no counters are set.
            if (rows.Count == 0) return;

            _sweep          = new CancellationTokenSource();
            _sweepRemaining = rows.Count;
            // The sweep runs without being awaited, so opening a menu returns at once. It is
            // stopped only through the token that CancelSweep cancels.
            _ = SweepAsync(rows, _sweep.Token);
        }

        private async Task SweepAsync(IReadOnlyList<ParameterRow> rows, CancellationToken ct)
        {
            foreach (var row in rows)
            {
                // The token is checked before and after every read. A sweep cancelled during its
                // read then never touches the counters, which CancelSweep has already reset to
                // zero for the next sweep.
                if (ct.IsCancellationRequested) return;
                await ReadRowAsync(row, preserveEdits: true, ct);
                if (ct.IsCancellationRequested) return;
                // This counts down the first pass for the header's "Reading n parameter(s)" text.
                // It reaches 0 as the live loop begins.
                _sweepRemaining--;
                await InvokeAsync(StateHasChanged);
            }

            // Dynamic values change on their own, so they go on being read once
            // the first pass is done.
            await LiveLoopAsync(rows.Where(r => r.Dynamic).DistinctBy(r => r.Key).ToList(), ct);
        }

        /// <summary>
        /// Reads the dynamic rows round and round until cancelled, timing each cycle.
        /// </summary>
        private async Task LiveLoopAsync(IReadOnlyList<ParameterRow> dynamicRows, CancellationToken ct)
        {
            // When there are no dynamic rows, the live badge stays off and the sweep ends after
            // its first pass.
            if (dynamicRows.Count == 0)
                return;

            _liveRows = dynamicRows.Count;
            await InvokeAsync(StateHasChanged);

            while (!ct.IsCancellationRequested)
            {
                var started = Stopwatch.GetTimestamp();

                foreach (var row in dynamicRows)
                {
                    if (ct.IsCancellationRequested)
                        return;
                    await ReadRowAsync(row, preserveEdits: true, ct);
                    if (ct.IsCancellationRequested)
                        return;
                    await InvokeAsync(StateHasChanged);
                }

                // The time for one full pass over the dynamic rows, shown as "cycle n.n s". It
                // stays null until the first pass completes.
                _cycle = Stopwatch.GetElapsedTime(started);
                await Task.Yield();
            }
        }

        private void CancelSweep()
        {
            // Cancel comes before Dispose so the running loop sees the request. The field is
            // cleared so a second call does nothing.
            _sweep?.Cancel();
            _sweep?.Dispose();
            _sweep          = null;
            _sweepRemaining = 0;
            _liveRows       = 0;
            _cycle          = null;
        }

        /// <summary>
        /// Hides what the device says does not apply right now.
        ///
        /// Each distinct condition is evaluated once, through
        /// <see cref="IoddParameterAccess.EvaluateAllAsync"/>.
        ///
        /// A condition that cannot be evaluated leaves its entry visible. Only
        /// a false can hide anything; an operator can always press Read.
        /// </summary>
        private async Task<IReadOnlyList<MenuEntry>> ApplyConditionsAsync(IReadOnlyList<MenuEntry> entries)
        {
            var conditions = entries.Select(e => e.Condition)
                                    .OfType<IoddCondition>()
                                    .Distinct()
                                    .ToList();
            // With no conditions there is nothing to ask the device, and the list is returned
            // unchanged.
            if (conditions.Count == 0) return entries;

            // Prerendering has no device to ask.
            if (!RendererInfo.IsInteractive) return entries;

            var access = Access;
            if (access == null) return entries;
            // Every distinct condition goes to the device in one call.
            var results = await access.EvaluateAllAsync(conditions, CancellationToken.None);

            // A hidden submenu takes its whole subtree with it, not just its own
            // row — and depth is what ends a subtree.
            var visible = new List<MenuEntry>(entries.Count);
            int? hideAbove = null;
            foreach (var entry in entries)
            {
                // An entry deeper than the last hidden submenu belongs to that submenu's subtree
                // and is skipped. The first entry at the same depth or shallower ends the subtree.
                // For example, if a submenu at depth 1 is hidden, its rows at depth 2 and 3 are
                // skipped, and the next row at depth 1 is judged on its own condition.
                if (hideAbove is int limit && entry.Depth > limit) continue;
                // Reached only by an entry outside any hidden subtree, so the next entry is judged
                // afresh unless this one is a hidden submenu.
                hideAbove = null;

                if (entry.Condition is IoddCondition condition &&
                    results.GetValueOrDefault(condition) == false)
                {
                    // Only a submenu starts a hidden subtree. A hidden parameter or button removes
                    // just its own row.
                    if (entry is SubmenuEntry) hideAbove = entry.Depth;
                    continue;
                }
                visible.Add(entry);
            }
            return visible;
        }

        // ------------------------------------------------------------------
        //  Navigation
        // ------------------------------------------------------------------

        /// <summary>
        /// Opens one of the role's sections and rebuilds its rows.
        /// </summary>
        private async Task OpenSection(string menuId)
        {
            _section = menuId;
            await RunAsync(Op.Evaluating, RebuildEntriesAsync);
        }
        private async Task OnRoleChanged(ChangeEventArgs e)
        {
            if (Enum.TryParse<UserRole>(e.Value?.ToString(), out var role))
            {
                _role     = role;
                // Clearing the section makes the new role open on its first section.
                _section  = null;
                await RunAsync(Op.Evaluating, RebuildIfLoadedAsync);
            }
        }

        /// <summary>
        /// An empty choice means the IODD's primary language; the rows are
        /// rebuilt in the language chosen.
        /// </summary>
        private async Task OnLanguageChanged(ChangeEventArgs e)
        {
            var value = e.Value?.ToString();
            // An empty choice stores null, which stands for the primary language.
            Iodd.Language = string.IsNullOrEmpty(value) ? null : value;
            await RunAsync(Op.Evaluating, RebuildEntriesAsync);
        }

        private async Task OnPortChanged() => await RunAsync(Op.Evaluating, RebuildIfLoadedAsync);

        // ------------------------------------------------------------------
        //  Loading
        // ------------------------------------------------------------------

        /// <summary>
        /// Looks up an IODD for the device on the chosen port.
        /// </summary>
        private async Task MatchAsync()
        {
            await RunAsync(Op.Matching, async () =>
            {
                // The automatic pass holds off the port while the user loads its IODD.
                using var pause = Iodd.PauseAutoBind(_portNumber);
                var found = await Iodd.MatchFromPortAsync(_portNumber);
                // A lookup that finds nothing sets the error but leaves the port as it was.
                if (found == null)
                    _error = $"No IODD in the library matches the device on port {_portNumber}. " +
                             $"Load a file, or check the library folder.";
            });
        }

        private async Task LoadFileAsync(InputFileChangeEventArgs e)
        {
            await RunAsync(Op.Loading, async () =>
            {
                using var pause = Iodd.PauseAutoBind(_portNumber);
                // Files over 32 MiB make the stream throw. RunAsync turns that into the page
                // error.
                await using var stream = e.File.OpenReadStream(32 * 1024 * 1024);
                await Iodd.LoadFromStreamAsync(_portNumber, stream, e.File.Name, IoddSource.File);
            });
        }

        // ------------------------------------------------------------------
        //  Variable access
        // ------------------------------------------------------------------

        private IoddParameterAccess? Access
        {
            get
            {
                var smi    = Connection.Smi;
                var loaded = Loaded;
                // A new access object is built on each use for the current port and document. It
                // is null when either is missing.
                return smi == null || loaded == null ? null : new IoddParameterAccess(smi, loaded.Device, _portNumber);
            }
        }

        private async Task ReadAsync(ParameterRow row) => await RunAsync(Op.Reading, async () =>
        {
            await ReadRowAsync(row);
        });

        private async Task ReadAllAsync()
        {
            // Stopping the sweep keeps its reads from interleaving with these. The sweep starts
            // again only when the menu's rows are next rebuilt.
            CancelSweep();
            await RunAsync(Op.ReadingAll, async () =>
            {
                foreach (var entry in _entries.OfType<ParameterEntry>())
                {
                    if (!entry.Row.IsReadable) continue;
                    await ReadRowAsync(entry.Row);
                    // Without this the table would redraw only once the whole loop ends.
                    StateHasChanged();   // visible as it arrives, not after the last row
                }
            });
        }

        private async Task ReadRowAsync(ParameterRow row, bool preserveEdits = false, CancellationToken ct = default)
        {
            var access = Access;
            if (access == null) return;
            _errors.Remove(row.Key);
            try
            {
                var value   = await access.ReadAsync(row, ct);
                var display = IoddValueFormatter.Format(value, row.Datatype, row.Display, Loaded!.Device);

                // A change is counted only when an earlier value exists and differs. The first
                // read of a row never marks it as changed.
                if (_displayed.TryGetValue(row.Key, out var previous) && previous != display)
                    _changes[row.Key] = _changes.GetValueOrDefault(row.Key) + 1;
                _displayed[row.Key] = display;

                // The sweep runs while the operator may be typing, and a value they
                // are midway through must survive a re-read it did not ask for.
                if (!preserveEdits || !_touched.Contains(row.Key))
                {
                    _edits[row.Key] = EditText(value, row);
                    _invalid.Remove(row.Key);   // what is in the box is back from the device
                }
            }
            catch (OperationCanceledException) { }   // the sweep was given up on — not an error
            catch (Exception ex)
            {
                _errors[row.Key] = ex.Message;
                Log.LogException($"Port {_portNumber} read {row.VariableId}.{row.Subindex} failed", ex);
            }
        }

        private async Task WriteAsync(ParameterRow row)
        {
            var access = Access;
            if (access == null) return;
            await RunAsync(Op.Writing, async () =>
            {
                _errors.Remove(row.Key);
                try
                {
                    var value = IoddValueParser.Parse(Edited(row) ?? "", row.Datatype, row.Display);
                    await access.WriteAsync(row, value);
                    // Clearing the touched mark first lets later sweep reads refresh the box
                    // again.
                    _touched.Remove(row.Key);    // what was typed is now on the device
                    await ReadRowAsync(row);   // the device, not the text box, is the truth
                    // Rebuilding also re-evaluates conditions and restarts the sweep for the new
                    // rows.
                    await RebuildEntriesAsync();    // a gated parameter may have just opened up
                }
                catch (Exception ex)
                {
                    _errors[row.Key] = ex.Message;
                    Log.LogException($"Port {_portNumber} write {row.VariableId}.{row.Subindex} failed", ex);
                }
            });
        }

        private async Task PressAsync(ButtonEntry entry)
        {
            var access = Access;
            if (access == null) return;
            await RunAsync(Op.Writing, async () =>
            {
                try
                {
                    await access.PressAsync(entry.Button);
                    if (entry.StartedMessage is { } message)
                        _messages[entry.Button.ButtonValue] = message;
                    // A command can change which entries apply, so the menu's conditions are
                    // evaluated again.
                    await RebuildEntriesAsync();
                }
                catch (Exception ex)
                {
                    _error = "Command failed: " + ex.Message;
                    Log.LogException($"Port {_portNumber} button {entry.Button.ButtonValue} failed", ex);
                }
            });
        }

        /// <summary>
        /// Runs one page operation with the page's busy, error and redraw
        /// discipline — every handler here differed only in its body.
        /// </summary>
        private async Task RunAsync(Op operation, Func<Task> action)
        {
            _error   = null;
            _busy    = true;
            _operation = operation;
            // This redraw shows the spinner and disabled buttons before the first await. The one
            // at the end clears them once _busy is reset.
            StateHasChanged();
            try   { await action(); }
            catch (Exception ex) { _error = ex.Message; Log.LogException($"IODD page operation {operation} failed", ex); }
            finally { _busy = false; _operation = Op.None; }
            StateHasChanged();
        }

        /// <summary>What the page is busy with — for its spinners and the log.</summary>
        private enum Op { None, Matching, Loading, ReadingAll, Reading, Writing, Evaluating }

        /// <summary>What came back last time, formatted the way it is displayed.</summary>
        private string? Displayed(ParameterRow row) => _displayed.GetValueOrDefault(row.Key);

        /// <summary>
        /// The box's own contents — what was typed or last read.
        ///
        /// Selects need a value Blazor will hold as selected: without one, the
        /// first choice is used, so an untouched select writes what it shows.
        /// </summary>
        private string? Edited(ParameterRow row) => _edits.TryGetValue(row.Key, out var text) ? text : DefaultEdit(row);

        /// <summary>
        /// What the box holds now.
        ///
        /// Validated as it is typed: an impossible value is flagged at the field,
        /// before the master is ever asked, and before Write is worth pressing.
        /// A value that is still being typed — "-", "0x" — is not an error yet.
        /// </summary>
        private void SetEdit(ParameterRow row, string? value)
        {
            // A null value from the event is stored as empty text, which validation rejects.
            var text = value ?? "";
            _edits[row.Key] = text;
            _touched.Add(row.Key);

            var error = ValidationError(row, text);
            if (error == null) _invalid.Remove(row.Key);
            else               _invalid[row.Key] = error;
        }

        /// <summary>
        /// Matches "true" in any letter case. Every other text, including none, leaves the box
        /// unchecked.
        /// </summary>
        private bool IsChecked(ParameterRow row) => string.Equals(Edited(row), "true", StringComparison.OrdinalIgnoreCase);
        private void SetChecked(ParameterRow row, ChangeEventArgs e) => SetEdit(row, e.Value is true ? "true" : "false");

        /// <summary>
        /// An enumeration's first choice, as the value it would send. Empty when
        /// there are no choices at all, and for every other type.
        /// </summary>
        private string DefaultEdit(ParameterRow row) =>
            row.IsEnumeration ? row.Choices.FirstOrDefault()?.Value ?? "" : "";

        /// <summary>
        /// The value in the units this page displays it in, raw otherwise —
        /// so what the device returns is what is offered back for writing.
        /// </summary>
        private string EditText(IoddValue value, ParameterRow row) =>
            row.Display.IsEmpty || row.IsEnumeration
                ? value.ToText()
                : IoddValueFormatter.FormatCore(value, row.Datatype, row.Display);

        private static string AccessLabel(AccessRights rights) => rights switch
        {
            AccessRights.ReadOnly   => "ro",
            AccessRights.WriteOnly  => "wo",
            _                       => "rw",
        };

        /// <summary>
        /// The datatype rendered the way the IODD declares it, in the units it
        /// declares — what the box expects.
        /// </summary>
        private string Hint(ParameterRow row)
        {
            // Selects and checkboxes constrain the value themselves, so they get no hint.
            if (row.IsEnumeration || row.Datatype is IoddBooleanType) return "";

            // "range 0 … 65535 m", not a bare width: an operator reading 0…65535 on
            // a distance parameter should not have to go and find the unit code.
            if (row.Datatype is IoddSimpleDatatype simple && simple.ValueRanges is { Count: > 0 })
            {
                // Declared value ranges take precedence over the datatype's full width.
                var text = string.Join(", ", simple.ValueRanges.Select(range =>
                    IoddValueParser.Describe(range, row.Datatype, row.Display)));
                return WithUnit($"range {text}", row);
            }

            var hint = row.Datatype switch
            {
                IoddStringType { Encoding: StringEncoding.Utf8 } t => $"up to {t.FixedLength} characters",
                IoddStringType t                                   => $"up to {t.FixedLength} bytes",
                IoddOctetStringType t                              => $"{t.FixedLength} hex octets",
                IoddUIntegerType t                                 => WithUnit($"range {Bound(0, row)} … {Bound((ulong)((t.Bits >= 64) ? -1L : (1L << t.Bits) - 1), row)}", row),
                IoddIntegerType t                                  => WithUnit($"range {Bound(-(1L << (t.Bits - 1)), row)} … {Bound((1L << (t.Bits - 1)) - 1, row)}", row),
                IoddFloat32Type                                    => WithUnit("decimal", row),
                _                                                 => "",
            };
            return hint;
        }

        /// <summary>
        /// A stored bound, in the unit the operator types it in — the same
        /// conversion the field it sits under uses.
        /// </summary>
        private static string Bound(ulong stored, ParameterRow row) =>
            IoddValueParser.InDisplayUnits(stored.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Datatype, row.Display);
        private static string Bound(long stored, ParameterRow row) =>
            IoddValueParser.InDisplayUnits(stored.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Datatype, row.Display);

        /// <summary>
        /// The unit's symbol from the <c>UnitCollection</c> — "10 … 30" with no unit
        /// is a bare number whose unit the menu said nothing about.
        /// </summary>
        private string WithUnit(string text, ParameterRow row)
        {
            // The unit is appended only when the document gives a symbol for the code.
            var unit = Loaded?.Device.UnitSymbol(row.Display.UnitCode);
            return string.IsNullOrEmpty(unit) ? text : text + " " + unit;
        }

        /// <summary>
        /// Why this text could not be written — range, length or shape — or
        /// <see langword="null"/> if it could.
        ///
        /// Written with what <see cref="IoddValueParser"/> answers rather than a
        /// hand-copied notion of the limits, so the box refuses what the parser would.
        /// </summary>
        private string? ValidationError(ParameterRow row, string text)
        {
            // Empty or whitespace text is never valid, so Write stays disabled for it.
            if (string.IsNullOrWhiteSpace(text))
                return "A value is required.";

            // "-" is not a number yet, but it is what the operator is typing on the
            // way to one — flagging the keystrokes would teach them not to trust it.
            if (IsPartialNumber(row.Datatype, text))
                return null;

            try
            {
                // Parser failures come back as the parser's own message. A parse that succeeds
                // still goes through Validate for range and length.
                return IoddValueParser.Validate(IoddValueParser.Parse(text, row.Datatype, row.Display), row.Datatype, row.Display);
            }
            catch (IoddCodecException ex)
            {
                return ex.Message;
            }
        }

        private static bool IsPartialNumber(IoddDatatype type, string text) =>
            (type is IoddIntegerType or IoddUIntegerType or IoddFloat32Type)
            && text.Trim() is "+" or "-" or "." or "+." or "-." or "0x" or "0X" or "0b" or "0B";

        /// <summary>Why the string in the box could not be written, if it could not.</summary>
        private string? InvalidReason(ParameterRow row) => _invalid.GetValueOrDefault(row.Key);

        /// <summary>
        /// A different key per change, so Blazor replaces the element instead of
        /// patching it.
        /// </summary>
        private string ChangeKey(ParameterRow row) => $"{row.Key}:{_changes.GetValueOrDefault(row.Key)}";

        /// <summary>
        /// Marks a value that has changed on the device since the menu was built,
        /// so an operator can see a screen is live without watching every row.
        /// </summary>
        private string ChangeClass(ParameterRow row) => _changes.ContainsKey(row.Key) ? "value-changed" : "";
    }
}
