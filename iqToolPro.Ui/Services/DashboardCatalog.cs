/*
 * Builds, once per loaded IODD, a flat list of dashboard entries plus three lookup tables:
 * parameters by key, buttons by variable and value, and process data by subindex. Build adds the
 * identification item first, then each role menu walked as a tree, the process data inputs, the
 * System Command values and last every variable. Each Add method ignores a key it already holds,
 * so the first place an item appears fixes its group. Resolve maps a saved item back onto these
 * tables, and Sample uses it to decide which items are editable.
 */
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>Every parameter and button worth showing, found once when the IODD is loaded.</summary>
public sealed class DashboardCatalog
{
    /// <summary>
    /// Resolve looks rows up by the text "VariableId:Subindex", so a row is found again only when
    /// its Key has that form.
    /// </summary>
    private readonly Dictionary<string, ParameterRow> _parameters = new();
    /// <summary>
    /// Keeps the label and started message with each button so Resolve can rebuild a CommandLine
    /// from a saved item.
    /// </summary>
    private readonly Dictionary<(string VariableId, string ButtonValue), (MenuButton Button, string Label, string? StartedMessage)> _buttons = new();
    private readonly Dictionary<byte, string> _processData = new();
    private readonly List<DashboardCatalogEntry> _entries = new();

    /// <summary>The name of the identification item.</summary>
    public const string IdentificationName = "Device identification";

    /// <summary>
    /// Id of the variable at the System Command index, or null when the device has none; Resolve
    /// uses it to explain a saved parameter that points at it.
    /// </summary>
    private string? _systemCommandId;

    /// <summary>The index of the System Command.</summary>
    public const ushort SystemCommandIndex = 2;
    public IReadOnlyList<DashboardCatalogEntry> Entries => _entries;

    /// <summary>Gathers the identification item, the role menus, the process data, the system commands and every other variable.</summary>
    public static DashboardCatalog Build(ResolvedDevice device)
    {
        var catalog = new DashboardCatalog { _systemCommandId = device.Variable(SystemCommandIndex)?.Id };
        // Added before anything else, so the identification item is always the first entry.
        catalog._entries.Add(new DashboardCatalogEntry("Identification", IdentificationName, "logo, pictures, names, IDs, connection", DashboardItemKind.Identification, null, 0, null));

        // Specialist, Maintenance, Observer in that order, with absent sets dropped; a parameter
        // shown in several role menus keeps the group of the first role that lists it.
        foreach (var ui in new[] { device.UserInterface.Specialist, device.UserInterface.Maintenance, device.UserInterface.Observer }.OfType<RoleMenuSet>())
        {
            // The section name becomes the group prefix, and Sample selects its panels by these
            // same names.
            foreach (var (section, menuId) in new (string Name, string? Id)[]
            {
                ("Identification", ui.IdentificationMenuId), ("Parameter", ui.ParameterMenuId),
                ("Observation", ui.ObservationMenuId), ("Diagnosis", ui.DiagnosisMenuId),
            })
                if (menuId is not null)
                    catalog.AddMenu(device, section, IoddMenuBuilder.BuildTree(device, device.Menu(menuId)));
        }

        // Only the input side is listed: a record type gives one entry per item at that item's
        // subindex, anything else one entry at subindex 0.
        foreach (var pd in device.ProcessData)
            if (pd.In is { } @in)
            {
                if (@in.Datatype is IoddRecordType record)
                    foreach (var item in record.Items)
                        catalog.AddProcessData(item.Subindex, device.Text(item.Name) ?? $"Subindex {item.Subindex}");
                else
                    catalog.AddProcessData(0, device.Text(@in.Name) ?? "Process data");
            }

        // Each value of the System Command becomes a button of its own.
        if (device.Variable(SystemCommandIndex) is { } sc && sc.Datatype is IoddSimpleDatatype { SingleValues: { Count: > 0 } } values)
            foreach (var value in values.SingleValues!)
                catalog.AddButton("System commands", new MenuButton(sc.Id, value.Value), device.Text(value.Name) ?? value.Value, null);

        // Variables no menu offers still get a place, ordered by index.
        foreach (var variable in device.VariablesById.Values.OrderBy(v => v.Index))
            if (variable.Datatype is not IoddProcessDataUnionType)
                foreach (var line in IoddMenuBuilder.Rows(device, variable))
                    catalog.AddParameter("Other variables", line);

        return catalog;
    }


    /// <summary>A starting panel layout for a device type: its identity, then its identification, parameter and observation entries.</summary>
    public DashboardLayout Sample(ResolvedDevice device)
    {
        // The Identity panel always comes first; the other panels are appended only if they end up
        // with items.
        var layout = new DashboardLayout
        {
            VendorId = device.Identity.VendorId,
            DeviceId = device.Identity.DeviceId,
            DeviceName = device.DisplayName,
            Panels =
            {
                new DashboardPanel
                {
                    Title = "Identity",
                    Width = PanelWidth.Half,
                    Items = { new DashboardItem { Kind = DashboardItemKind.Identification, Name = IdentificationName } },
                },
            },
        };
        foreach (var (title, section, width) in new[]
        {
            ("Identification", "Identification", PanelWidth.Half),
            ("Parameters", "Parameter", PanelWidth.Full),
            ("Observation", "Observation", PanelWidth.Full),
        })
        {
            // An entry belongs to a section when its group is the section itself or starts with
            // "section › ", so "Parameter › Limits" counts for "Parameter". Only parameter entries
            // are taken, so buttons and process data never appear in a sample.
            var items = _entries
                .Where(e => e.Kind == DashboardItemKind.Parameter && (e.Group == section || e.Group.StartsWith(section + " › ", StringComparison.Ordinal)))
                .Select(e => e.NewItem())
                .ToList();
            // Editable is true only when the item resolves to a ParameterLine whose NotEditable is
            // null; a missing parameter stays read-only.
            foreach (var item in items)
                item.Editable = Resolve(item) is ParameterLine line && line.NotEditable is null;
            if (items.Count > 0)
                layout.Panels.Add(new DashboardPanel { Title = title, Width = width, Items = items });
        }
        return layout;
    }

    /// <summary>
    /// The tree arrives flattened with a Depth on each entry; groups holds the submenu names on the
    /// path to the current entry.
    /// </summary>
    private void AddMenu(ResolvedDevice device, string section, IReadOnlyList<MenuEntry> tree)
    {
        var groups = new List<string>();
        foreach (var entry in tree)
        {
            // Trims the path back to the entry's depth before its group is worked out. Example:
            // submenu A at depth 0 pushes A, a parameter at depth 1 gets "Parameter › A", and a
            // following depth-0 entry cuts the path to empty and gets "Parameter".
            if (groups.Count > entry.Depth)
                groups.RemoveRange(entry.Depth, groups.Count - entry.Depth);
            var group = groups.Count == 0 ? section : section + " › " + string.Join(" › ", groups);
            switch (entry)
            {
                // A submenu adds no entry of its own; it only lengthens the path for the deeper
                // entries after it.
                case SubmenuEntry sub:
                    groups.Add(sub.Name);
                    break;
                case ParameterEntry p:
                    AddParameter(group, p.Row);
                    break;
                case ButtonEntry b:
                    AddButton(group, b.Button, ButtonLabel(device, b), b.StartedMessage);
                    break;
            }
        }
    }

    /// <summary>A button a menu named by its value alone takes the text of that value instead, where the device gives one.</summary>
    private static string ButtonLabel(ResolvedDevice device, ButtonEntry entry)
    {
        // A label that differs from the raw value is kept as it is.
        if (entry.Label != entry.Button.ButtonValue)
            return entry.Label;
        // Otherwise the text of the single value equal to the button value is used if it is
        // non-empty; failing that, the raw value stays the label.
        if (device.Variable(entry.Button.VariableId)?.Datatype is IoddSimpleDatatype { SingleValues.Count: > 0 } values
            && values.SingleValues!.FirstOrDefault(value => value.Value == entry.Button.ButtonValue) is { } value
            && device.Text(value.Name) is { Length: > 0 } name)
            return name;
        return entry.Label;
    }

    private void AddParameter(string group, ParameterRow row)
    {
        // The System Command executes rather than stores; its values are offered as buttons instead.
        if (row.Index == SystemCommandIndex)
            return;
        var key = row.Key;
        // The first row for a key wins; the same parameter met later in another menu or under
        // "Other variables" is skipped.
        if (!_parameters.TryAdd(key, row))
            return;
        // Detail reads like "index 64.0 · rw".
        _entries.Add(new DashboardCatalogEntry(group, row.Name, $"index {row.Index}.{row.Subindex} · {Access(row.Access)}", DashboardItemKind.Parameter, row.VariableId, row.Subindex));
    }

    private void AddButton(string group, MenuButton button, string label, string? startedMessage)
    {
        // The first label and message for a variable and value win.
        if (!_buttons.TryAdd((button.VariableId, button.ButtonValue), (button, label, startedMessage)))
            return;
        // Commands are stored with subindex 0 and carry their value so Resolve can find the button
        // again.
        _entries.Add(new DashboardCatalogEntry(group, label, $"writes {button.ButtonValue} to {button.VariableId}", DashboardItemKind.Command, button.VariableId, 0, button.ButtonValue));
    }

    private void AddProcessData(byte subindex, string name)
    {
        // The first name for a subindex wins.
        if (!_processData.TryAdd(subindex, name))
            return;
        _entries.Add(new DashboardCatalogEntry("Process data", name, $"PD In subindex {subindex}", DashboardItemKind.ProcessData, null, subindex));
    }

    /// <summary>What a saved item refers to in the device in hand, and a note about it when it does not.</summary>
    public DashboardLine Resolve(DashboardItem item) => item.Kind switch
    {
        DashboardItemKind.Identification => new IdentificationLine(item, Name(item, IdentificationName)),
        DashboardItemKind.Parameter when item.VariableId is not null
            && _parameters.TryGetValue($"{item.VariableId}:{item.Subindex}", out var row) => new ParameterLine(item, Name(item, row.Name), row),
        DashboardItemKind.Parameter when item.VariableId is not null && _systemCommandId == item.VariableId =>
            new MissingLine(item, Name(item, null), "the System Command executes rather than stores — remove this and add its commands instead"),
        DashboardItemKind.Parameter =>
            new MissingLine(item, Name(item, null), $"not in this IODD — {item.Name ?? "parameter"} ({item.VariableId}:{item.Subindex})"),
        DashboardItemKind.ProcessData when _processData.TryGetValue(item.Subindex, out var pd) => new ProcessDataLine(item, Name(item, pd), item.Subindex),
        DashboardItemKind.ProcessData => new MissingLine(item, Name(item, null), $"not in this IODD — process data subindex {item.Subindex}"),
        DashboardItemKind.Command when item.VariableId is not null && item.ButtonValue is not null
            && _buttons.TryGetValue((item.VariableId, item.ButtonValue), out var button) => new CommandLine(item, Name(item, button.Label), button.Button, button.StartedMessage),
        DashboardItemKind.Command => new MissingLine(item, Name(item, null), $"not in this IODD — command {item.ButtonValue} on {item.VariableId}"),
        _ => new MissingLine(item, Name(item, null), $"unknown item kind {item.Kind}"),
    };

    // The item's own label first, then the IODD's name, then the name saved with the item.
    private static string Name(DashboardItem item, string? fromIodd) => item.Label is { Length: > 0 } label ? label : fromIodd ?? item.Name ?? "(unnamed)";

    /// <summary>
    /// Anything other than read-only or write-only is shown as "rw".
    /// </summary>
    private static string Access(AccessRights rights) => rights switch
    {
        AccessRights.ReadOnly => "ro",
        AccessRights.WriteOnly => "wo",
        _ => "rw",
    };
}
