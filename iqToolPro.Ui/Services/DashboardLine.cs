using galnoria.com.braroLia.Model;

namespace iqToolPro.Services;

/// <summary>
/// One evaluated dashboard item.
///
/// The kinds are records, so what each one carries is decided by the
/// compiler rather than by a default that is silently null: a parameter
/// line has a row and nothing else, a process-data line has a
/// subindex and no row, a command has the button and the
/// message it started with.
/// </summary>
public abstract record DashboardLine(DashboardItem Item, string Label);

/// <summary>
/// A parameter. The editor is shown only when the operator asked for it
/// and the write is allowed.
/// </summary>
public sealed record ParameterLine(
	DashboardItem Item,
	string Label,
	ParameterRow Row) : DashboardLine(Item, Label)
{
	/// <summary>Why the editor is closed, or null when it may be open.</summary>
	public string? NotEditable =>
		Row.IsWritable ? DeviceValidator.Blocked(Row.Index) : "read-only";

	/// <summary>True when the editor may be drawn: the operator asked for it and the write is allowed.</summary>
	public bool ShowsEditor => Item.Editable && NotEditable is null;
}

/// <summary>One subindex of Process_Data_Input/Output, in the device's own terms. Not a parameter; read live.</summary>
public sealed record ProcessDataLine(DashboardItem Item, string Label, byte Subindex)
	: DashboardLine(Item, Label);

/// <summary>
/// A method button, with the message the command started with.
/// </summary>
public sealed record CommandLine(
	DashboardItem Item,
	string Label,
	MenuButton Button,
	string StartedMessage) : DashboardLine(Item, Label);

/// <summary>Manufacturer name, product name and product id. Read live.</summary>
public sealed record IdentificationLine(DashboardItem Item, string Label)
	: DashboardLine(Item, Label);
