namespace iqToolPro.Services;

/// <summary>
/// One row of the check table: either a read, a write and an out-of-range case, or a single case.
/// </summary>
public sealed record CheckRow(string Key, string Title, string Detail, string? ParentKey, CheckSection Section)
{
    public ValidationCase? Read { get; init; }
    public ValidationCase? Write { get; init; }
    public ValidationCase? OutOfRange { get; init; }
    public ValidationCase? Single { get; init; }

    /// <summary>
    /// Unset cases are skipped, so a row built with only Single yields one case and a read/write
    /// row up to three.
    /// </summary>
    public IEnumerable<ValidationCase> Cases =>
        new[] { Single, Read, Write, OutOfRange }.OfType<ValidationCase>();

    /// <summary>
    /// Any column other than the three named ones maps to Single.
    /// </summary>
    public ValidationCase? In(CheckColumn column) => column switch
    {
        CheckColumn.Read => Read,
        CheckColumn.Write => Write,
        CheckColumn.OutOfRange => OutOfRange,
        _ => Single,
    };
}
