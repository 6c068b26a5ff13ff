namespace iqToolPro.Services;

/// <summary>
/// One line in the assignment browser. Stays an entry until the
/// operator clicks it, and is copied into the dashboard with
/// <see cref="NewItem"/>.
/// </summary>
public sealed record DashboardCatalogEntry(
	string Group,
	string Name,
	string Detail,
	DashboardItemKind Kind,
	string? VariableId = null,
	byte Subindex = 0,
	string? ButtonValue = null)
{
	/// <summary>A fresh dashboard item, with its own identity.</summary>
	public DashboardItem NewItem() => new()
	{
		Kind = Kind,
		VariableId = VariableId,
		Subindex = Subindex,
		ButtonValue = ButtonValue,
		Name = Name
	};
}
