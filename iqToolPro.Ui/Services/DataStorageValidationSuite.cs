using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// The Data Storage engine as a suite. It does not need the port operating, and
/// its cases are not independent of each other.
/// </summary>
public sealed class DataStorageValidationSuite : IValidationSuite
{
    public string Title => "Data Storage";
    /// <summary>
    /// Unlike parameter checks, this suite can run while the port is not operating.
    /// </summary>
    public bool RequiresOperate => false;

    /// <summary>Data Storage checks need an IODD.</summary>
    public bool RequiresIodd => true;
    /// <summary>
    /// The cases depend on each other, so one case's outcome can affect the ones after it.
    /// </summary>
    public bool IndependentCases => false;

    /// <summary>
    /// No device gives an empty case list, in the same way as the parameter suite.
    /// </summary>
    public IReadOnlyList<ValidationCase> BuildCases(ResolvedDevice? device)
        => device is not null ? DataStorageValidator.BuildCases(device) : Array.Empty<ValidationCase>();

    public IValidationRunner CreateRunner(
        IAsyncSmiClient smi, ResolvedDevice? device, byte port, AppLogService log)
        => new DataStorageValidator(smi, device ?? throw new ArgumentNullException(nameof(device), "Data storage validation needs an IODD."), port, log);
}
