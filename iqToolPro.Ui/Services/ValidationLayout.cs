
namespace iqToolPro.Services;

/// <summary>
/// How the validation checks are shown: which row each check goes in, and which section each row is shown under.
/// </summary>
public static class ValidationLayout
{
    /// <summary>
    /// The rows of checks, in the order the checks come in.
    /// </summary>
    /// <remarks>
    /// A parameter's checks share one row, with one cell each for read, out-of-range and write. Any other check is a row of its own. A row's parent is the row
    /// of the case named by <see cref="ValidationCase.ParentId"/>.
    /// </remarks>
    public static IReadOnlyList<CheckRow> BuildRows(IReadOnlyList<ValidationCase> cases)
    {
        // ToDictionary throws when two cases share an ID, so every case ID must be unique.
        var itemOf = cases.ToDictionary(item => item.Id);
        var rows = new List<CheckRow>();
        var rowOf = new Dictionary<string, int>();
        foreach (var item in cases)
        {
            var key = RowKey(item);
            // Only the first case with a given key creates its row, so that case alone sets the
            // row's name, detail, parent and section.
            if (!rowOf.TryGetValue(key, out var at))
            {
                // A parent ID that names no case leaves the row without a parent instead of
                // failing.
                var parentKey = item.ParentId is not null && itemOf.TryGetValue(item.ParentId, out var parent)
                    ? RowKey(parent)
                    : null;
                at = rows.Count;
                rowOf[key] = at;
                rows.Add(new CheckRow(key,
                                      item.Row?.Name ?? item.Title,
                                      item.Detail,
                                      parentKey,
                                      SectionOf(item)));
            }

            // A later case with the same key and group overwrites the earlier one in that cell.
            // Every group other than Read and OutOfRange lands in the Write cell.
            rows[at] = item.Row is null
                ? rows[at] with { Single = item }
                : item.Group switch
                {
                    ValidationGroup.Read => rows[at] with { Read = item },
                    ValidationGroup.OutOfRange => rows[at] with { OutOfRange = item },
                    _ => rows[at] with { Write = item },
                };
        }

        return rows;
    }

    /// <summary>
    /// The prefixes keep a parameter key and a case ID with the same text from merging into one
    /// row.
    /// </summary>
    private static string RowKey(ValidationCase item) =>
        item.Row is { } row ? "parameter:" + row.Key : "case:" + item.Id;

    private static CheckSection SectionOf(ValidationCase item)
    {
        // Order matters here. A case with a parameter row always goes under Parameters, whatever
        // its group. The two snapshot IDs are matched exactly.
        return item switch
        {
            { Row: not null } => CheckSection.Parameters,
            { Group: ValidationGroup.Identity } => CheckSection.Identity,
            { Group: ValidationGroup.DataStorage } => CheckSection.DataStorage,
            { Group: ValidationGroup.BackupRestore } => CheckSection.BackupRestore,
            { Id: "snapshot:read" } => CheckSection.Before,
            { Id: "snapshot:restore" } => CheckSection.After,
            _ => CheckSection.Commands,
        };
    }

    /// <summary>
    /// What is shown in a cell: nothing when the row holds a single check, otherwise which of the parameter's checks the cell holds.
    /// </summary>
    public static string? CheckLabel(CheckRow row, ValidationCase check) =>
        row.Single is not null
            ? null
            : check.Group switch
            {
                ValidationGroup.Read => "Read",
                ValidationGroup.OutOfRange => "Out of range",
                _ => "Write",
            };

    /// <summary>
    /// The heading of a section.
    /// </summary>
    public static string SectionLabel(CheckSection section) => section switch
    {
        CheckSection.Identity => "Identity — VendorID, DeviceID and VendorName against the description",
        CheckSection.Parameters => "Parameters — read, write a permitted value and put it back, write what the description forbids",
        CheckSection.DataStorage => "Data storage — what the device reports about its data storage",
        CheckSection.BackupRestore => "Data storage test — seven steps; open a step to see its substeps",
        CheckSection.Before => "Before the test — every read-write parameter is read and remembered",
        CheckSection.After => "After the test — every parameter the test changed is written back",
        _ => "System commands — listed, never executed",
    };
}
