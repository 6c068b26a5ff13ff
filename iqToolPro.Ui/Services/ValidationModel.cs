using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Services;

/// <summary>
/// One case in the visual inspection plan — a single ISDU read or write.
/// </summary>
public sealed record ValidationCase
{
    /// <summary>Stable id — always set explicitly; the stage that built the case owns the id scheme.</summary>
    public required string Id { get; init; }

    public required ValidationGroup Group { get; init; }

    public required string Title { get; init; }

    /// <summary>Behavior being checked, shown under the title as help text.</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Parameter case only: its row in the parameter-access page. Null for the other groups.
    /// </summary>
    public ParameterRow? Row { get; init; }

    /// <summary>
    /// The reason a skipped case was registered as one rather than left out. Null for a case
    /// that was actually offered.
    /// </summary>
    public string? SkipReason { get; init; }

    /// <summary>
    /// Parameter case only: the <see cref="Id"/> of the heading case this one belongs under.
    /// Null for a top-level case.
    /// </summary>
    public string? ParentId { get; init; }

    /// <summary>
    /// Parameter case only: whether the tree offers a disclosure for this heading.
    /// </summary>
    public bool Expandable { get; init; }

    /// <summary>
    /// Parameter case only: whether this case is a heading.
    /// </summary>
    public bool Heading { get; init; }
}

/// <summary>
/// One ISDU sent during a case, with its outcome.
/// </summary>
public sealed record ValidationStep(string Label, string Value);

/// <summary>
/// The outcome of one case.
/// </summary>
/// <remarks>
/// <para><see cref="Steps"/> is every ISDU the case sent.</para>
/// <para><see cref="Parts"/> is only for container cases: each leaf read within the
/// container, and however that leaf fared.</para>
/// </remarks>
public sealed record ValidationResult
{
    /// <summary>
    /// Matched against a case's Id to tie this result to that case.
    /// </summary>
    public required string CaseId { get; init; }

    public required ValidationOutcome Outcome { get; init; }

    /// <summary>
    /// One line saying why the case ended as it did.
    /// </summary>
    public required string Message { get; init; }

    public string? Expected { get; init; }

    public string? Actual { get; init; }

    /// <summary>
    /// The numeric SMI error code, when the error maps to one; null otherwise.
    /// </summary>
    public SmiErrorCode? ErrorCode { get; init; }

    /// <summary>
    /// Zero by default, so a result built without timing reads as taking no time.
    /// </summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a case that sent no ISDU can be looped over without a
    /// check. An initializer can still set null.
    /// </summary>
    public IReadOnlyList<ValidationStep> Steps { get; init; } = [];

    /// <summary>
    /// Empty for a case that is not a container. Like Steps, it defaults to empty rather than null.
    /// </summary>
    public IReadOnlyList<ValidationStep> Parts { get; init; } = [];

    /// <summary>
    /// True when restoring a changed value failed, so the device may still hold the test value.
    /// </summary>
    public bool RestoreFailed { get; init; }
}
