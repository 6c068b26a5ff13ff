using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// IODD parameter validation as a suite — the runner is
/// <see cref="DeviceValidator"/>.
/// </summary>
public sealed class ParameterValidationSuite : IValidationSuite
{
    public string Title => "Parameters";
    /// <summary>
    /// The port has to be operating before this suite can run.
    /// </summary>
    public bool RequiresOperate => true;

    /// <summary>Parameter checks need an IODD — no IODD, no checks.</summary>
    public bool RequiresIodd => true;
    /// <summary>
    /// Each check stands on its own, so the outcome of one does not depend on the others.
    /// </summary>
    public bool IndependentCases => true;

    /// <summary>
    /// No device gives an empty list rather than an error, so the tab shows no checks.
    /// </summary>
    public IReadOnlyList<ValidationCase> BuildCases(ResolvedDevice? device)
        => device is not null ? DeviceValidator.BuildCases(device) : Array.Empty<ValidationCase>();

    public IValidationRunner CreateRunner(
        IAsyncSmiClient smi, ResolvedDevice? device, byte port, AppLogService log)
        => new DeviceValidator(smi, device ?? throw new ArgumentNullException(nameof(device), "Parameter validation needs an IODD."), port, log);
}
