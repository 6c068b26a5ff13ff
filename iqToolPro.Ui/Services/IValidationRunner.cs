using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// Runs checks one after the other down whichever SmiClientBase is passed in.
/// </summary>
public interface IValidationRunner
{
    /// <summary>
    /// Runs a single case and returns its result.
    /// </summary>
    Task<ValidationResult> RunAsync(ValidationCase item, CancellationToken ct = default);

    /// <summary>
    /// Results arrive through progress as each case finishes. When starting is given, it hears of
    /// each case before that case runs.
    /// </summary>
    Task RunAllAsync(IReadOnlyList<ValidationCase> cases,
        IProgress<ValidationResult> progress, CancellationToken ct = default,
        IProgress<ValidationCase>? starting = null);
}
