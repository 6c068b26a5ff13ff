/*
 * Blazor page that reads an IO-Link port's Data Storage content from the master or loads it from a
 * .bin file, parses it with DsDataObject.Parse, and shows the header and the list of objects.
 * After each read or load it also reads the device's own values for the addresses the device
 * lists, and marks every row with how the stored data matches them. The same raw bytes can be
 * saved to a file through JS interop or written back to the master. A separate button sends the
 * ParamDownloadStore system command to the device. The handlers share the page fields: each one
 * clears its own result fields, sets _busy and _operation, renders, awaits the SMI call, then
 * renders again so the spinners and alerts follow the work.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace iqToolPro.Components.Pages
{
    /// <summary>
    /// The page's markup is built by hand in BuildRenderTree, so every element and attribute below
    /// is emitted in the order it appears in the page.
    /// </summary>
    [Route("/data-storage")]
    public class DataStorage : ComponentBase
    {
        /// <summary>
        /// Writes the exceptions that the handlers catch, so they are kept beyond the alert text.
        /// </summary>
        [Inject] private AppLogService Log { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        /// <summary>
        /// Supplies the connection state, the legacy flag, the master's port count and the Smi
        /// client that every read, write and compare goes through.
        /// </summary>
        [Inject] private IMasterConnection Connection { get; set; } = default!;

        // ---- Fields and properties ---------------------------------------------------------------------------------

        // ParamDownloadStore is written to the SystemCommand index (0x0002), subindex 0.
        private const ushort SystemCommandIndex = 2;

        /// <summary>
        /// Port the user picked; each handler reads it again when its call starts, so changing it
        /// between clicks targets a different port.
        /// </summary>
        private byte _portNumber = 1;

        /// <summary>
        /// While true, every button and the file input render disabled, which keeps a second SMI
        /// call from starting during an awaited one.
        /// </summary>
        private bool _busy = false;
        /// <summary>
        /// Picks which of the three buttons shows the spinner; it is reset together with _busy in
        /// each finally block.
        /// </summary>
        private Op _operation = Op.None;
        private string? _readError = null;
        private string? _uploadError = null;
        private bool _uploadOk = false;
        /// <summary>
        /// Parsed view of _rawBytes. Both are assigned in the try blocks with _rawBytes first, so
        /// if parsing throws, the raw bytes stay set and the Save and Upload buttons still appear,
        /// while the tables do not.
        /// </summary>
        private DsDataObject? _ds = null;
        private byte[]? _rawBytes = null;
        /// <summary>
        /// Only picks the badge next to the summary line; a null value renders the same badge as
        /// Master.
        /// </summary>
        private DataSource? _source = null;
        // The entries against the device's current values; null while not compared.
        private IReadOnlyList<DataStorageLine>? _lines = null;

        // Section 11.2.9 ParamDownloadStore: tells the addressed Device to write its currently-held
        // parameter set to its nonvolatile storage via SystemCommand = 0x05.
        private bool _storeOk = false;
        /// <summary>
        /// Port captured when the command was sent, so the success alert names the port it went to
        /// even after the input changes.
        /// </summary>
        private byte _storedPort = 0;
        private string? _storeError = null;
        private const byte ParamDownloadStore = 0x05;

        /// <summary>
        /// Upper limit for the port input; it falls back to 1 when the master identification has
        /// not been read.
        /// </summary>
        private int MaxPorts => Connection.MasterIdent?.MaxNumberOfPorts ?? 1;

        // ---- Rendering ---------------------------------------------------------------------------------

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers passed to the builder are fixed per source position so the
            // renderer can diff renders. Inside loops the same numbers repeat for each row, and
            // MatchCell uses its own range from 210.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "iqToolPro — Data Storage")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            builder.AddMarkupContent(4, "<div class=\"page-header\"><h1>Data Storage <small class=\"text-muted fs-5\">§11.2.8–9 / Annex G</small></h1></div>");

            // Nothing below the title renders unless the master is connected, so no handler can be
            // clicked on a closed connection.
            if (Connection.State != ConnectionState.Connected)
            {
                builder.AddMarkupContent(5, "<div class=\"alert alert-warning\">Not connected. Go to <a href=\"/\">Connections</a> to connect to an IO-Link master.</div>");
                return;
            }
            // Legacy clients get only a notice, because the page depends on the DSToParServ and
            // ParServToDS services.
            if (Connection.IsLegacy)
            {
                builder.AddMarkupContent(6, "<div class=\"alert alert-warning\">Not available on legacy client — DSToParServ / ParServToDS have no legacy equivalent.</div>");
                return;
            }

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "mb-3 d-flex align-items-center gap-2 flex-wrap");
            builder.AddMarkupContent(9, "<label class=\"form-label mb-0 me-1\">Port number</label>\n    ");

            // Numeric port input; min and max are hints for the browser, and the value written
            // back comes from the binder below.
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "type", "number");
            builder.AddAttribute(12, "class", "form-control");
            builder.AddAttribute(13, "style", "width:80px");
            builder.AddAttribute(14, "min", "1");
            builder.AddAttribute(15, "max", MaxPorts);
            builder.AddAttribute(16, "disabled", _busy);
            builder.AddAttribute(17, "value", BindConverter.FormatValue(_portNumber, CultureInfo.InvariantCulture));
            // CreateBinder parses the changed text with the invariant culture into a byte and
            // stores it in _portNumber. SetUpdatesAttributeName then tells the renderer that this
            // handler owns the value attribute.
            builder.AddAttribute<ChangeEventArgs>(18, "onchange",
                EventCallback.Factory.CreateBinder<byte>(this, value => _portNumber = value, _portNumber, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n\n    ");

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadFromMasterAsync));
            builder.AddAttribute(23, "disabled", _busy);
            // The spinner appears only on the button whose operation is running, even though all
            // buttons are disabled while _busy is set.
            if (_busy && _operation == Op.Reading)
            {
                builder.AddMarkupContent(24, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\"></span>");
            }
            builder.AddMarkupContent(25, "        Read from master\n    ");
            builder.CloseElement();

            // Save and Upload need bytes to act on, so they exist only after a read or load has
            // produced _rawBytes.
            if (_rawBytes is not null)
            {
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "class", "btn btn-outline-primary btn-sm");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveToFileAsync));
                builder.AddAttribute(29, "disabled", _busy);
                builder.AddMarkupContent(30, "\n            Save to file\n        ");
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n        ");

                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "class", "btn btn-warning btn-sm");
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadToMasterAsync));
                builder.AddAttribute(35, "disabled", _busy);
                if (_busy && _operation == Op.Uploading)
                {
                    builder.AddMarkupContent(36, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\"></span>");
                }
                builder.AddMarkupContent(37, "            Upload to master\n        ");
                builder.CloseElement();
            }

            // The label wraps a hidden InputFile, so a click on the styled label opens the
            // browser's file picker for .bin files.
            builder.OpenElement(38, "label");
            builder.AddAttribute(39, "class", "btn btn-outline-secondary btn-sm mb-0");
            builder.AddAttribute(40, "style", "cursor:pointer");
            builder.AddMarkupContent(41, "\n        Load from file\n        ");
            builder.OpenComponent<InputFile>(42);
            builder.AddComponentParameter(43, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadFromFileAsync));
            builder.AddComponentParameter(44, "accept", ".bin");
            builder.AddComponentParameter(45, "style", "display:none");
            builder.AddComponentParameter(46, "disabled", _busy);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n\n    ");

            // Shown whenever connected, independent of any loaded data, because the command goes
            // straight to the device on the chosen port.
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "class", "btn btn-outline-warning btn-sm");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendParamDownloadStoreAsync));
            builder.AddAttribute(51, "disabled", _busy);
            builder.AddAttribute(52, "title", "Send SystemCommand ParamDownloadStore (0x05) to the device on this port");
            if (_busy && _operation == Op.Storing)
            {
                builder.AddMarkupContent(53, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\"></span>");
            }
            builder.AddMarkupContent(54, "        ParamDownloadStore\n    ");
            builder.CloseElement();
            builder.CloseElement();

            // Result alerts. Each handler clears only its own fields, so alerts from different
            // operations can be visible at the same time.
            if (_storeOk)
            {
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "alert alert-success");
                builder.AddMarkupContent(57, "\n        ParamDownloadStore (0x05) sent to the device on port ");
                builder.AddContent(58, _storedPort);
                builder.AddContent(59, ". Press ");
                builder.AddMarkupContent(60, "<em>Read from master</em> to see what\n        the master holds now.\n    ");
                builder.CloseElement();
            }
            if (_storeError is not null)
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "alert alert-danger");
                builder.AddContent(63, _storeError);
                builder.CloseElement();
            }
            if (_readError is not null)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "alert alert-danger");
                builder.AddContent(66, _readError);
                builder.CloseElement();
            }
            if (_uploadOk)
            {
                builder.AddMarkupContent(67, "<div class=\"alert alert-success\">Data storage uploaded successfully.</div>");
            }
            if (_uploadError is not null)
            {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "alert alert-danger");
                builder.AddContent(70, _uploadError);
                builder.CloseElement();
            }

            // _rawBytes is not null here, because _ds is only ever assigned right after _rawBytes
            // in both the read and the load path.
            if (_ds is not null)
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "mb-3 text-muted small");
                builder.AddContent(73, _ds.Entries.Length);
                builder.AddMarkupContent(74, " object(s) · ");
                builder.AddContent(75, _rawBytes!.Length);
                builder.AddMarkupContent(76, " bytes total\n");
                if (_source == DataSource.File)
                {
                    builder.AddMarkupContent(77, "<span class=\"badge text-bg-info ms-2\">from file</span>");
                }
                else
                {
                    builder.AddMarkupContent(78, "<span class=\"badge text-bg-secondary ms-2\">from master</span>");
                }
                builder.CloseElement();

                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "d-flex flex-wrap gap-3 align-items-start");

                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "card mb-3");
                builder.AddAttribute(83, "style", "min-width:320px; max-width:420px");
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "card-body");
                builder.AddMarkupContent(86, "<h5 class=\"card-title\">Header <small class=\"text-muted fw-normal fs-6\">Table G.2</small></h5>\n            ");
                builder.OpenElement(87, "table");
                builder.AddAttribute(88, "class", "table table-sm mb-0");
                builder.OpenElement(89, "tbody");

                // Header fields are rendered as the parser exposes them, with no formatting
                // applied here.
                builder.OpenElement(90, "tr");
                builder.AddMarkupContent(91, "<th scope=\"row\" style=\"width:55%\">Parameter Checksum</th>\n                        ");
                builder.OpenElement(92, "td");
                builder.OpenElement(93, "code");
                builder.AddContent(94, _ds.Header.ParameterChecksum);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                    ");

                builder.OpenElement(96, "tr");
                builder.AddMarkupContent(97, "<th scope=\"row\">Vendor ID</th>\n                        ");
                builder.OpenElement(98, "td");
                builder.OpenElement(99, "code");
                builder.AddContent(100, _ds.Header.VendorId);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(101, "\n                    ");

                builder.OpenElement(102, "tr");
                builder.AddMarkupContent(103, "<th scope=\"row\">Device ID</th>\n                        ");
                builder.OpenElement(104, "td");
                builder.OpenElement(105, "code");
                builder.AddContent(106, _ds.Header.DeviceId);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(107, "\n                    ");

                builder.OpenElement(108, "tr");
                builder.AddMarkupContent(109, "<th scope=\"row\">Function ID</th>\n                        ");
                builder.OpenElement(110, "td");
                builder.OpenElement(111, "code");
                builder.AddContent(112, _ds.Header.FunctionId);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement(); // tbody
                builder.CloseElement(); // table
                builder.CloseElement(); // card-body
                builder.CloseElement(); // card
                builder.AddMarkupContent(113, "\n\n    ");

                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "card mb-3 flex-grow-1");
                builder.AddAttribute(116, "style", "min-width:480px");
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "card-body p-0");
                builder.AddMarkupContent(119, "<div class=\"px-3 pt-3 pb-2\"><h5 class=\"mb-0\">DS Objects <small class=\"text-muted fw-normal fs-6\">Table G.1</small></h5></div>\n            ");
                builder.OpenElement(120, "table");
                builder.AddAttribute(121, "class", "table table-sm table-hover mb-0");
                builder.AddMarkupContent(122, "<thead class=\"table-light\"><tr><th style=\"width:50px\">#</th>\n                        <th style=\"width:100px\">Index</th>\n                        <th style=\"width:90px\">Subindex</th>\n                        <th style=\"width:75px\">Length</th>\n                        <th>Data (hex)</th>\n                        <th style=\"width:90px\">Device</th></tr></thead>\n                ");
                builder.OpenElement(123, "tbody");
                // The placeholder row spans all six columns; the loops below then add nothing
                // unless the comparison found Missing lines.
                if (_ds.Entries.Length == 0)
                {
                    builder.AddMarkupContent(124, "<tr><td colspan=\"6\" class=\"text-muted text-center py-3\">No entries</td></tr>");
                }
                // One-based row number, shown only for objects present in the stored data.
                int i = 0;
                foreach (var e in _ds.Entries)
                {
                    i++;
                    builder.OpenElement(125, "tr");
                    builder.OpenElement(126, "td");
                    builder.AddAttribute(127, "class", "text-muted");
                    builder.AddContent(128, i);
                    builder.CloseElement();
                    builder.AddMarkupContent(129, "\n                            ");
                    builder.OpenElement(130, "td");
                    builder.OpenElement(131, "code");
                    builder.AddContent(132, e.Index);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(133, "\n                            ");
                    builder.OpenElement(134, "td");
                    builder.OpenElement(135, "code");
                    builder.AddContent(136, e.Subindex);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(137, "\n                            ");
                    builder.OpenElement(138, "td");
                    builder.AddContent(139, e.Data.Length);
                    builder.CloseElement();
                    builder.AddMarkupContent(140, "\n                            ");
                    builder.OpenElement(141, "td");
                    builder.AddAttribute(142, "class", "font-monospace small");
                    builder.AddContent(143, HexDump(e.Data));
                    builder.CloseElement();
                    // Looks up the comparison line whose address equals this entry's Index and
                    // Subindex. When _lines is null, because the comparison failed or was skipped,
                    // null is passed and the Device cell stays empty. The lookup is a linear scan
                    // for each row.
                    MatchCell(builder, _lines?.FirstOrDefault(l => l.Address == new DataStorageAddress(e.Index, e.Subindex))?.Match);
                    builder.CloseElement();
                }
                // What the device lists and this object lacks, with the device's value.
                foreach (var line in _lines?.Where(l => l.Match == DataStorageMatch.Missing) ?? [])
                {
                    // Extra rows get their own sequence numbers from 200 and leave the number and
                    // length cells blank. Expected is dereferenced with ! on the assumption that
                    // Missing lines carry the device's value.
                    builder.OpenElement(200, "tr");
                    builder.AddMarkupContent(201, "<td></td>");
                    builder.OpenElement(202, "td");
                    builder.AddContent(203, line.Address.Index);
                    builder.CloseElement();
                    builder.OpenElement(204, "td");
                    builder.AddContent(205, line.Address.Subindex);
                    builder.CloseElement();
                    builder.AddMarkupContent(206, "<td></td>");
                    builder.OpenElement(207, "td");
                    builder.AddAttribute(208, "class", "font-monospace small text-muted");
                    builder.AddContent(209, "device: " + HexDump(line.Expected!));
                    builder.CloseElement();
                    MatchCell(builder, line.Match);
                    builder.CloseElement();
                }
                builder.CloseElement(); // tbody
                builder.CloseElement(); // table
                builder.CloseElement(); // card-body
                builder.CloseElement(); // card
                builder.CloseElement(); // flex container
            }
        }

        // Section 11.2.8 DSToParServ.
        private async Task ReadFromMasterAsync()
        {
            // Without an SMI client the click does nothing and earlier results stay on screen.
            if (Connection.Smi is null) return;
            // Earlier data and results are cleared before the read, so a failed read never leaves
            // the previous port's table shown under the new error.
            _readError = null;
            _uploadError = null;
            _uploadOk = false;
            _ds = null;
            _rawBytes = null;
            _busy = true;
            _operation = Op.Reading;
            // This first render shows the disabled buttons and the spinner before the await
            // yields.
            StateHasChanged();

            try
            {
                // The master returns the port's Data Storage content as raw bytes, which are kept
                // unchanged for saving and uploading.
                _rawBytes = await Connection.Smi.DSToParServAsync(_portNumber);
                _ds = DsDataObject.Parse(_rawBytes);
                _source = DataSource.Master;
                // Comparison failures are caught and logged inside CompareWithDeviceAsync, so they
                // never set _readError; the table then simply lacks match badges.
                await CompareWithDeviceAsync();
            }
            catch (Exception ex)
            {
                // Any failure, from the SMI call or from parsing, becomes a single alert text.
                _readError = $"Read failed: {ex.Message}";
                Log.LogException($"Port {_portNumber} DSToParServ failed", ex);
            }
            finally { _busy = false; _operation = Op.None; }
            StateHasChanged();
        }

        /// <summary>
        /// Hands the raw bytes to the page's downloadFile JavaScript function with a name built
        /// from the port, so port 2 gives ds_port2.bin.
        /// </summary>
        private async Task SaveToFileAsync()
        {
            if (_rawBytes is null) return;
            await JS.InvokeVoidAsync("downloadFile",
                $"ds_port{_portNumber}.bin",
                "application/octet-stream",
                _rawBytes);
        }

        /// <summary>
        /// Unlike the other handlers, loading does not set _busy, so the buttons stay enabled while
        /// the file is read.
        /// </summary>
        private async Task LoadFromFileAsync(InputFileChangeEventArgs e)
        {
            _readError = null;
            _uploadError = null;
            _uploadOk = false;
            _ds = null;
            _rawBytes = null;
            StateHasChanged();

            try
            {
                // Reading is capped at 1024 * 1024 = 1,048,576 bytes. A larger file makes the
                // stream throw, which ends in the catch as a load failure.
                using var stream = e.File.OpenReadStream(1024 * 1024);
                using var ms = new MemoryStream();
                // The whole file is buffered in memory so that Parse gets one contiguous byte
                // array.
                await stream.CopyToAsync(ms);
                _rawBytes = ms.ToArray();
                _ds = DsDataObject.Parse(_rawBytes);
                _source = DataSource.File;
                // The comparison reads the device on the currently selected port, which may differ
                // from the port the file was saved from.
                await CompareWithDeviceAsync();
            }
            catch (Exception ex)
            {
                _readError = $"Load failed: {ex.Message}";
                Log.LogException("Load data storage from file failed", ex);
            }
            StateHasChanged();
        }

        // Section 11.2.8 ParServToDS.
        private async Task UploadToMasterAsync()
        {
            // The stored raw bytes are sent as they are, not rebuilt from _ds, so a file loaded
            // from disk reaches the master byte for byte.
            if (Connection.Smi is null || _rawBytes is null) return;
            _uploadError = null;
            _uploadOk = false;
            _busy = true;
            _operation = Op.Uploading;
            StateHasChanged();

            try
            {
                // ParServToDS writes the bytes to the master's Data Storage for the port; success
                // sets only _uploadOk and leaves the shown table unchanged.
                await Connection.Smi.ParServToDSAsync(_portNumber, _rawBytes);
                _uploadOk = true;
            }
            catch (Exception ex)
            {
                _uploadError = $"Upload failed: {ex.Message}";
                Log.LogException($"Port {_portNumber} ParServToDS failed", ex);
            }
            finally { _busy = false; _operation = Op.None; }
            StateHasChanged();
        }

        private async Task SendParamDownloadStoreAsync()
        {
            // Only the store results are cleared here, so the read and upload alerts stay visible
            // during the command.
            if (Connection.Smi is null) return;
            _storeOk = false;
            _storeError = null;
            _busy = true;
            _operation = Op.Storing;
            StateHasChanged();

            try
            {
                // The port is copied once, so the write and the success message use the same
                // value.
                byte port = _portNumber;

                // Section 11.2.9 ParamDownloadStore: the Master instructs the addressed Device to store its
                // currently held parameter set in its nonvolatile memory. WriteData is always one octet;
                // Index is the SystemCommandIndex register (0x0002).
                await Connection.Smi.DeviceWriteAsync(port, SystemCommandIndex, 0, new[] { ParamDownloadStore });

                // These are set only after the write returned without throwing.
                _storedPort = port;
                _storeOk = true;
            }
            catch (Exception ex)
            {
                // An SmiException is shown with its error code name and, through the ushort cast
                // and X4 format, four uppercase hex digits, so a code of 26 shows as 0x001A. Any
                // other exception shows only its message.
                _storeError = ex is SmiException smi
                    ? $"ParamDownloadStore refused: {smi.ErrorCode} (0x{(ushort)smi.ErrorCode:X4})."
                    : $"ParamDownloadStore failed: {ex.Message}";
                Log.LogException($"Port {_portNumber} ParamDownloadStore failed", ex);
            }
            finally
            {
                _busy = false;
                _operation = Op.None;
            }
            StateHasChanged();
        }

        // ---- Helpers ---------------------------------------------------------------------------------

        private static void MatchCell(RenderTreeBuilder builder, DataStorageMatch? match)
        {
            // The cell is always emitted, even for a null match, so every row keeps six columns.
            builder.OpenElement(210, "td");
            if (match is { } m)
            {
                builder.OpenElement(211, "span");
                // Each known match value gets its own badge color, and any other value falls back
                // to grey.
                builder.AddAttribute(212, "class", "badge " + m switch
                {
                    DataStorageMatch.Same => "text-bg-success",
                    DataStorageMatch.Different => "text-bg-danger",
                    DataStorageMatch.Missing => "text-bg-warning",
                    _ => "text-bg-secondary",
                });
                // The label is the lowercased enum name, so Same shows as "same", except NotRead,
                // which gets a spaced form.
                builder.AddContent(213, m switch
                {
                    DataStorageMatch.NotRead => "not read",
                    _ => m.ToString().ToLowerInvariant(),
                });
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The device's Index_List (index 3, subindex 5) and each address it lists, read now and
        // compared with the entries as the Data Storage validation compares them: a refused read
        // is "not read", an entry the device does not list is "unlisted".
        private async Task CompareWithDeviceAsync()
        {
            // The old comparison is dropped first, so a skipped or failed comparison renders no
            // stale badges.
            _lines = null;
            if (Connection.Smi is null || _ds is null) return;
            try
            {
                // ParseIndexList turns the data read from index 3, subindex 5 into the list of
                // addresses the device reports.
                var listed = DataStorageComparison.ParseIndexList((await Connection.Smi.DeviceReadAsync(_portNumber, 3, 5)).Data);
                var device = new Dictionary<DataStorageAddress, byte[]>();
                // Distinct reads each address once even if the list names it more than once, and
                // the indexer assignment keeps the dictionary free of duplicate-key errors.
                foreach (var address in listed.Distinct())
                {
                    // An SmiException on one address is swallowed, so that address is absent from
                    // the dictionary. Any other exception leaves the loop and ends the whole
                    // comparison in the outer catch.
                    try { device[address] = (await Connection.Smi.DeviceReadAsync(_portNumber, address.Index, address.Subindex)).Data; }
                    catch (SmiException) { }
                }
                // Compare takes the listed addresses, the values that could be read and the octets
                // taken from the parsed Data Storage, and returns one line per address.
                _lines = DataStorageComparison.Compare(listed, device, DataStorageComparison.Octets(_ds));
            }
            catch (Exception ex)
            {
                // The failure is only logged, leaving _lines null, so the table renders without
                // the Device column's badges.
                Log.LogException($"Port {_portNumber} Data Storage comparison with the device failed", ex);
            }
        }

        /// <summary>
        /// Formats each byte as two uppercase hex digits separated by spaces, so { 0x0A, 0xFF }
        /// gives "0A FF"; an empty array gives "(empty)".
        /// </summary>
        private static string HexDump(byte[] data) =>
            data.Length == 0 ? "(empty)" : string.Join(" ", data.Select(b => b.ToString("X2")));

        /// <summary>
        /// Where the shown bytes came from, used only to pick the badge.
        /// </summary>
        private enum DataSource
        {
            Master,
            File
        }

        /// <summary>
        /// The operation that is running, used only to place the spinner; None is set again in
        /// every finally block.
        /// </summary>
        private enum Op
        {
            None,
            Reading,
            Uploading,
            Storing
        }
    }
}
