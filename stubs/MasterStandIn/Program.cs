// Stand-in for the IO-Link master hardware (not the product's code): a console program that
// speaks the master's wire protocols on stdin/stdout, so that socat can put it behind a
// pseudo-terminal which the app opens as a serial port. Logs go to stderr.
//
//   socat pty,link=/tmp/iqmaster,raw,echo=0 \
//     EXEC:"dotnet stubs/MasterStandIn/bin/Debug/net10.0/MasterStandIn.dll --protocol g06 --key HEX"
using System.Collections.Concurrent;
using System.Globalization;
using galnoria.com.iqCommLib.iqLink_G06;

namespace MasterStandIn;

static class Program
{
    private const string Usage = "usage: MasterStandIn --protocol g06|legacy [--key HEX (32 bytes, g06)] "
        + "[--iodd PATH] [--ports N (g06: 4, legacy: 1)] [--period SECONDS] [--startup-ms MS] [--break range|restore]";

    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
        var protocol = options.GetValueOrDefault("--protocol");
        var key = options.TryGetValue("--key", out var hex) ? Convert.FromHexString(hex) : null;
        if (args.Length % 2 != 0 || protocol is not ("g06" or "legacy") || (protocol == "g06" && key?.Length != 32))
        {
            Log(Usage);
            return 2;
        }

        var device = new Device(
            options.GetValueOrDefault("--iodd") ?? Path.Combine(AppContext.BaseDirectory, "Fictronic-FXDS300-20250115-IODD1.1.xml"),
            TimeSpan.FromSeconds(double.Parse(options.GetValueOrDefault("--period") ?? "30", CultureInfo.InvariantCulture)))
            { AcceptsAnyValue = options.GetValueOrDefault("--break") == "range" };
        var master = new Master(device, int.Parse(options.GetValueOrDefault("--ports") ?? (protocol == "g06" ? "4" : "1")),
            TimeSpan.FromMilliseconds(int.Parse(options.GetValueOrDefault("--startup-ms") ?? "1000")))
            { BacksUpUnderRestore = options.GetValueOrDefault("--break") == "restore" };
        var stream = new ByteStream(Console.OpenStandardInput(), Console.OpenStandardOutput());
        Log($"master stand-in ready: {protocol}, {master.PortCount} ports, '{device.Name}' on port 1");
        try
        {
            if (protocol == "g06")
                new G06Protocol(master, new MessageEncryption(key!), stream).Run();
            else
                new LegacyProtocol(master, stream).Run();
        }
        catch (EndOfStreamException)
        {
            Log("the serial line closed");
        }
        return 0;
    }

    public static void Log(string text) => Console.Error.WriteLine(text);
}

/// <summary>The serial line: stdin, read by a thread so that reads can time out, and stdout.</summary>
sealed class ByteStream
{
    private const int FrameTimeoutMs = 1000, QuietMs = 100;
    private readonly BlockingCollection<byte> _input = [];
    private readonly Stream _output;

    public ByteStream(Stream input, Stream output)
    {
        _output = output;
        new Thread(() =>
        {
            var buffer = new byte[4096];
            int count;
            while ((count = input.Read(buffer)) > 0)
            {
                for (var i = 0; i < count; i++) _input.Add(buffer[i]);
            }
            _input.CompleteAdding();
        }) { IsBackground = true }.Start();
    }

    /// <summary>Waits as long as it takes for a frame to begin, then reads the rest of its first <paramref name="count"/> bytes.</summary>
    public byte[] ReadFrameStart(int count) => [Take(Timeout.Infinite), .. ReadExact(count - 1)];

    /// <summary>Reads bytes of a frame already begun; a pause of a second drops the frame.</summary>
    public byte[] ReadExact(int count)
    {
        var data = new byte[count];
        for (var i = 0; i < count; i++) data[i] = Take(FrameTimeoutMs);
        return data;
    }

    /// <summary>Discards input until the line has been quiet for a moment, so that the next frame starts clean.</summary>
    public void Drain()
    {
        while (_input.TryTake(out _, QuietMs)) { }
    }

    public void Write(byte[] data)
    {
        _output.Write(data);
        _output.Flush();
    }

    private byte Take(int timeoutMs)
    {
        if (_input.TryTake(out var value, timeoutMs)) return value;
        if (_input.IsCompleted) throw new EndOfStreamException();
        throw new TimeoutException("the frame stopped before its end");
    }
}
