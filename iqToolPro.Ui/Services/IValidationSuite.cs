using galnoria.com.braroLia.Resolution;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Services;

/// <summary>
/// One set of checks, which builds its cases from a resolved device and supplies a runner for them.
/// </summary>
public interface IValidationSuite
{
    /// <summary>
    /// Heading the suite is shown under on the screen and in the report.
    /// </summary>
    string Title { get; }

    /// <summary>
    /// False for suites that only read, so connecting one of those over a device that is running writes
    /// nothing.
    /// </summary>
    bool RequiresOperate { get; }

    /// <summary>
    /// True once the suite cannot run off the bare BaseXml: it needs the IODD catalog for builder-only commands.
    ///
    /// Off for the Standard Commands suite, which is exactly the set the spec defines for every IO-Link port with no
    /// IODD at all, so a device on bare BaseXml still gets the full plan rather than a suite that bows out.
    /// </summary>
    bool RequiresIodd { get; }

    /// <summary>
    /// True when each case carries what it sends and what it expects, and stands on its own. False for sequences
    /// where one case Assumes the previous one somewhere on the way, so they go off list order one at a time.
    /// </summary>
    bool IndependentCases { get; }

    /// <summary>
    /// Whichever rows this suite puts on a port for a device: one row per Data Storage entry, one per SMI command, the
    /// four identification reads.
    /// </summary>
    IReadOnlyList<ValidationCase> BuildCases(ResolvedDevice device);

    /// <summary>
    /// Fresh runner per client, since each one carries its own device block and is single threaded. Ports and
    /// transport are the runner's business; the suite only decides what to send.
    /// </summary>
    IValidationRunner CreateRunner(IAsyncSmiClient smi, ResolvedDevice device, byte port, AppLogService log);
}
