using System;
using System.Collections.Generic;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Services;

/// <summary>One validation case for the device. <see cref="Group"/>
/// scopes the existing-parameter cases to a selected parameter;
/// one-off IO-Link functions use the functions group regardless of
/// selection.</summary>
public sealed record ValidationCase
{
    /// <summary>
    /// Referenced by ParentId on leaf cases and by CaseId on results, so it must be unique among
    /// the cases listed together.
    /// </summary>
    public required string Id { get; init; }
    public required ValidationGroup Group { get; init; }
    public required string Title { get; init; }
    public string? Detail { get; init; }

    /// <summary>Set for per-parameter cases; null for function cases.</summary>
    public ParameterRow? Row { get; init; }

    /// <summary>Non-null when the case is disabled; holds the reason
    /// shown to the user.</summary>
    public string? SkipReason { get; init; }

    /// <summary>Non-null when this case is a leaf under another case.</summary>
    public string? ParentId { get; init; }

    /// <summary>True for a suite entry point whose sub-checks are listed as
    /// flat leaves.</summary>
    public bool Expandable { get; init; }

    /// <summary>True for a section label that has no action of its own and
    /// whose sub-checks are listed directly below it.</summary>
    public bool Heading { get; init; }
}

/// <summary>One labelled message from the failing operation's own log,
/// shown in the case detail.</summary>
public sealed record ValidationStep(string Label, string Value);

/// <summary>Outcome of one validation case.</summary>
public sealed record ValidationResult
{
    public required string CaseId { get; init; }
    /// <summary>
    /// Pair with RestoreFailed: a case can report its own outcome while still leaving the device
    /// off its initial value.
    /// </summary>
    public required ValidationOutcome Outcome { get; init; }
    public required string Message { get; init; }

    /// <summary>The parameter's decoded initial value.</summary>
    public string? Expected { get; init; }

    /// <summary>The device's decoded value after the case's work.</summary>
    public string? Actual { get; init; }

    /// <summary>
    /// Null when the case produced no device error code; a result can fail on its own checks
    /// without one.
    /// </summary>
    public SmiErrorCode? ErrorCode { get; init; }
    /// <summary>
    /// Covers only this case's work.
    /// </summary>
    public TimeSpan Elapsed { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so the detail view can enumerate it without a
    /// check.
    /// </summary>
    public IReadOnlyList<ValidationStep> Steps { get; init; } = [];

    /// <summary>Sub-results shown under this case after it has run
    /// (empty for ordinary cases).</summary>
    public IReadOnlyList<ValidationStep> Parts { get; init; } = [];

    /// <summary>True when the restore to the initial value did not come back
    /// verified; the original is <see cref="Expected"/>.</summary>
    public bool RestoreFailed { get; init; }
}
