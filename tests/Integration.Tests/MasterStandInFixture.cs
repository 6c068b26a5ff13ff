using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Integration.Tests;

/// <summary>
/// Starts the master stand-in (stubs/MasterStandIn) behind a pseudo-terminal that socat makes, the
/// way the README starts it, and stops both when disposed. The clients open <see cref="LinkPath"/>
/// as their serial port.
/// </summary>
public class MasterStandInFixture : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private readonly Process _socat;
    private readonly StringBuilder _log = new();

    /// <param name="protocol">g06 or legacy.</param>
    /// <param name="key">The G06 key; a random one when null.</param>
    /// <param name="linkPath">Where the pseudo-terminal appears; a new temporary path when null.</param>
    /// <param name="options">Further options of the stand-in, such as "--startup-ms 200".</param>
    public MasterStandInFixture(string protocol, byte[]? key = null, string? linkPath = null, string options = "")
    {
        Protocol = protocol;
        Key = key ?? RandomNumberGenerator.GetBytes(32);
        LinkPath = linkPath ?? Path.Combine(Path.GetTempPath(), $"iqmaster-{Guid.NewGuid():N}");
        var standIn = Path.Combine(AppContext.BaseDirectory, "MasterStandIn.dll");
        var ready = new TaskCompletionSource();
        _socat = new Process
        {
            StartInfo = new ProcessStartInfo("socat",
                [$"pty,link={LinkPath},raw,echo=0", $"EXEC:dotnet {standIn} --protocol {protocol} --key {KeyHex} {options}".TrimEnd()])
            {
                RedirectStandardError = true,
            },
        };
        // The stand-in logs to stderr, which socat passes on; its first line says it is ready.
        _socat.ErrorDataReceived += (_, line) =>
        {
            lock (_log) _log.AppendLine(line.Data);
            if (line.Data?.Contains("ready") == true) ready.TrySetResult();
        };
        _socat.Start();
        _socat.BeginErrorReadLine();
        if (!ready.Task.Wait(StartTimeout) || !File.Exists(LinkPath))
        {
            Dispose();
            throw new InvalidOperationException($"The master stand-in did not start: {Log}");
        }
    }

    public string Protocol { get; }
    public byte[] Key { get; }
    public string KeyHex => Convert.ToHexString(Key);
    public string LinkPath { get; }

    /// <summary>What the stand-in and socat wrote to stderr so far.</summary>
    public string Log
    {
        get
        {
            lock (_log) return _log.ToString();
        }
    }

    public void Dispose()
    {
        if (!_socat.HasExited) _socat.Kill(entireProcessTree: true);
        _socat.WaitForExit();
        _socat.Dispose();
        // A killed socat leaves its link behind.
        File.Delete(LinkPath);
        GC.SuppressFinalize(this);
    }
}

public sealed class G06StandIn() : MasterStandInFixture("g06");

public sealed class LegacyStandIn() : MasterStandInFixture("legacy");
