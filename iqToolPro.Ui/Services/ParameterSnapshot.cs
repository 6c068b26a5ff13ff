using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// Reads all of a device's parameters before a test, and writes those values back afterwards: a test may
/// change parameters it does not change back. Declared as a pair of validation cases around the tests.
/// </summary>
public static class ParameterSnapshot
{
    public const string ReadId = "snapshot:read";
    public const string RestoreId = "snapshot:restore";

    public static bool IsSnapshot(ValidationCase item) => item.Group == ValidationGroup.Snapshot;

    /// <summary>
    /// What a snapshot remembers: every parameter that can be read back and written, in index order.
    /// </summary>
    public static IReadOnlyList<ParameterRow> Rows(ResolvedDevice device)
        => Remembered(device.VariablesById.Values.OrderBy(variable => variable.Index).ThenBy(variable => variable.Id,
            StringComparer.Ordinal).SelectMany(variable => IoddMenuBuilder.Rows(device, variable)));

    /// <summary>
    /// The parameters a snapshot remembers from the rows a device offers: readable and writable — restoring
    /// a parameter the device cannot take would fail the snapshot for nothing — not dynamic, not blocked,
    /// unique by key, and in the device's own order.
    /// </summary>
    public static IReadOnlyList<ParameterRow> Remembered(IEnumerable<ParameterRow> rows)
        => rows.Where(row => row is { IsReadable: true, IsWritable: true, Dynamic: false }
                          && DeviceValidator.Blocked(row.Index) is null)
               .DistinctBy(row => row.Key)
               .ToList();

    /// <summary>
    /// The snapshot pair around a suite's tests: one case to read every parameter before them and one to
    /// write them all back after. When there is nothing to remember, the pair is still shown, skipped with
    /// the reason.
    /// </summary>
    public static IReadOnlyList<ValidationCase> Around(IReadOnlyList<ValidationCase> cases, ResolvedDevice? device)
        => Around(cases, device is null ? null : Rows(device).Count);

    /// <summary>
    /// The same, from the count alone — for the paths that hold the rows already, as the menu does, so the
    /// rows are filtered and gathered once.
    /// </summary>
    public static IReadOnlyList<ValidationCase> Around(IReadOnlyList<ValidationCase> cases, int? remembered)
    {
        // Without any test there is nothing to guard, so no snapshot pair is added.
        if (cases.Count == 0)
            return cases;

        // Null means no device; 0 means a device with nothing to keep. Either one skips both
        // cases; any positive count leaves them to run.
        var reason = remembered switch
        {
            null => "no IODD is bound, so there is no parameter list to remember",
            0 => "the IODD declares no read-write parameter to remember",
            _ => null,
        };
        var read = new ValidationCase
        {
            Id = ReadId,
            Group = ValidationGroup.Snapshot,
            Title = "Read all parameters",
            Detail = $"{remembered ?? 0} read-write parameter(s)",
            Expandable = true,
            SkipReason = reason,
        };
        var restore = new ValidationCase
        {
            Id = RestoreId,
            Group = ValidationGroup.Snapshot,
            Title = "Write all parameters back",
            Detail = "only those the test changed",
            Expandable = true,
            SkipReason = reason,
        };

        // The read comes first and the restore last, so that every test in the suite runs between
        // them.
        return [read, .. cases, restore];
    }
}
