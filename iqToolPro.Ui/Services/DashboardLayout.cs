namespace iqToolPro.Services;

/// <summary>The saved arrangement: which device it belongs to, and the panels in it.</summary>
public sealed class DashboardLayout
{
    /// <summary>
    /// Raise when the file format changes; Deserialize refuses files above this.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Set on write; a file read in keeps the version it was written with.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;

    /// <summary>The device type this layout is drawn for.</summary>
    public ushort VendorId { get; set; }
    /// <summary>
    /// Together with VendorId, the key a session holds layouts under.
    /// </summary>
    public uint DeviceId { get; set; }

    /// <summary>The device's display name when the layout was made.</summary>
    public string? DeviceName { get; set; }

    public List<DashboardPanel> Panels { get; set; } = new();
}

public sealed class DashboardPanel
{
    /// <summary>A short random identifier.</summary>
    public string Id { get; set; } = NewId();
    /// <summary>
    /// Empty rather than null, so serialization always writes a title.
    /// </summary>
    public string Title { get; set; } = "";
    public PanelWidth Width { get; set; } = PanelWidth.Half;
    public List<DashboardItem> Items { get; set; } = new();

    /// <summary>
    /// First 8 hex digits of a new GUID; short, so uniqueness is likely rather than certain.
    /// </summary>
    internal static string NewId() => Guid.NewGuid().ToString("N")[..8];
}

/// <summary>One line of a panel. The saved reference is a name and an address, never a stored reading.</summary>
public sealed class DashboardItem
{
    public DashboardItemKind Kind { get; set; }

    /// <summary>A name given to the item; when set, shown in place of the device's own name.</summary>
    public string? Label { get; set; }
    public string? VariableId { get; set; }
    public byte Subindex { get; set; }
    public string? ButtonValue { get; set; }
    /// <summary>
    /// Set when the item is created from the catalogue, and saved with it.
    /// </summary>
    public bool Editable { get; set; }

    /// <summary>The name the item had when it was added; used when the device no longer names it.</summary>
    public string? Name { get; set; }

    /// <summary>
    /// Assigned anew on construction; a loaded file overwrites it with the saved one.
    /// </summary>
    public string Id { get; set; } = DashboardPanel.NewId();
}
