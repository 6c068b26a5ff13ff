using System.Diagnostics;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>One watched signal's history; hold it in a live component and it repaints as it grows.</summary>
public sealed class SignalTrace
{
    private readonly List<SignalSample> _samples = new();
    private readonly Lock _gate = new();

    internal SignalTrace(SignalDescriptor descriptor)
    {
        Descriptor = descriptor;
    }

    /// <summary>How many subscribers the trace has, counted by the sampler.</summary>
    internal int References { get; set; }

    public SignalDescriptor Descriptor { get; }

    /// <summary>The samples of the watched window, oldest first.</summary>
    public SignalSample[] Snapshot()
    {
        lock (_gate) return _samples.ToArray();
    }

    /// <summary>The newest sample, if one has been taken.</summary>
    public SignalSample? Latest { get; private set; }

    /// <summary>Why reading stopped, while it has; null once it reads again.</summary>
    public string? LastError { get; internal set; }

    internal void Append(SignalSample sample, TimeSpan window)
    {
        lock (_gate)
        {
            _samples.Add(sample);
            Latest = sample;
            // With a 30 s window and a sample at 45 s, anything before 15 s is dropped.
            var covered = sample.Elapsed - window;
            // Samples arrive in elapsed order, so everything older than the cut sits at the front
            // and one scan from the start finds it.
            var first = 0;     // window shrinking can strand everything before the cut; time only moves forward, so one pass keeps it linear
            while (first < _samples.Count && _samples[first].Elapsed < covered) first++;
            if (first > 0) _samples.RemoveRange(0, first);
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _samples.Clear();
            Latest = null;
            LastError = null;
        }
    }
}

/// <summary>
/// Watches signals on one port: one loop serves every subscribed trace.
/// </summary>
/// <remarks>
/// Each cycle it makes one process-data round trip and one acyclic read per parameter subscribed,
/// sequentially, never in parallel.
/// </remarks>
public sealed class SignalSampler(IAsyncSmiClient smi, ResolvedDevice device, byte port, AppLogService log) : IDisposable
{
    /// <summary>
    /// How strongly the measured cycle time is smoothed: each new cycle moves the average by this
    /// fraction of its difference, so one stalled cycle does not dominate the figure.
    /// </summary>
    private const int CycleAverageDepth = 16;

    private CancellationTokenSource? _cancellation;
    private Task? _loop;
    private double _cycleMillis;
    private readonly Dictionary<string, SignalTrace> _traces = new();
    private readonly Lock _gate = new();
    private readonly Stopwatch _clock = new();
    private readonly IoddParameterAccess _access = new(smi, device, port);

    /// <summary>How much history to keep. Older samples fall away.</summary>
    public TimeSpan Window { get; set; } = TimeSpan.FromSeconds(30);

    public bool IsRunning => _loop is { IsCompleted: false };

    /// <summary>The wall time of one sampling cycle, so the user sees what the bus is allowing.</summary>
    public TimeSpan CycleTime => TimeSpan.FromMilliseconds(_cycleMillis);

    public long Cycles { get; private set; }

    /// <summary>When the current run started; the anchor of every trace's time axis.</summary>
    public DateTimeOffset? StartedAt { get; private set; }

    /// <summary>Watches <paramref name="descriptor"/>; a signal already watched shares its trace.</summary>
    public SignalTrace Subscribe(SignalDescriptor descriptor)
    {
        lock (_gate)
        {
            // Traces are keyed by the descriptor's key; a second subscription reuses the first
            // descriptor and only bumps the count.
            if (!_traces.TryGetValue(descriptor.Key, out var trace)) _traces[descriptor.Key] = trace = new SignalTrace(descriptor);
            trace.References++;
            return trace;
        }
    }

    /// <summary>Releases one subscription; the trace goes when the last one does.</summary>
    public void Unsubscribe(string key)
    {
        lock (_gate)
        {
            if (!_traces.TryGetValue(key, out var trace)) return;
            if (--trace.References <= 0) _traces.Remove(key);         // history goes with the subscription — a measurement, not a log
        }
    }

    /// <summary>The trace for <paramref name="key"/>, while anything watches it.</summary>
    public SignalTrace? Trace(string key)
    {
        lock (_gate) return _traces.GetValueOrDefault(key);
    }

    public void Start()
    {
        // A loop still running and not stopped keeps its clock and counters; calling Start again changes nothing.
        if (IsRunning && _cancellation is { IsCancellationRequested: false }) return;
        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();
        // Counters and the clock reset together so elapsed times and the cycle average describe
        // only this run.
        Cycles = 0;
        _cycleMillis = 0;
        StartedAt = DateTimeOffset.Now;
        _clock.Restart();
        var token = _cancellation.Token;
        // The token goes to Task.Run as well, so a cancel before the loop begins never starts it.
        _loop = Task.Run(() => RunAsync(token), token);
    }

    /// <summary>Stops sampling; the history it built stays, so the traces still show last second's numbers.</summary>
    public void Stop()
    {
        _cancellation?.Cancel();
        _clock.Stop();
    }

    /// <summary>Forgets every trace's history.</summary>
    public void ClearHistory()
    {
        lock (_gate) foreach (var trace in _traces.Values) trace.Clear();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var cycle = new Stopwatch();
        while (!ct.IsCancellationRequested)
        {
            cycle.Restart();
            SignalTrace[] traces;
            // A copy taken under the lock lets subscriptions change while the slow bus reads run
            // outside it.
            lock (_gate) traces = _traces.Values.ToArray();
            // With nothing watched the loop idles every 100 ms instead of spinning.
            if (traces.Length == 0) { await Task.Delay(100, ct).ConfigureAwait(false); continue; }

            // One elapsed value stamps every sample of the cycle, so process data and parameters
            // read in the same cycle share a timestamp.
            var elapsed = _clock.Elapsed;
            var window = Window;
            await SampleProcessDataAsync(traces, elapsed, window, ct).ConfigureAwait(false);
            await SampleParametersAsync(traces, elapsed, window, ct).ConfigureAwait(false);

            cycle.Stop();
            // The first cycle seeds the average; after that each cycle moves it a sixteenth of the
            // gap, so an average of 20 ms and a 36 ms cycle give 21 ms.
            _cycleMillis = _cycleMillis == 0
                ? cycle.Elapsed.TotalMilliseconds
                : _cycleMillis + (cycle.Elapsed.TotalMilliseconds - _cycleMillis) / CycleAverageDepth;
            Cycles++;
            await Task.Yield();                  // the user's turn between cycles, even when the bus answers instantly
        }
    }

    /// <summary>One PD round trip feeds every process-data signal watched.</summary>
    private async Task SampleProcessDataAsync(SignalTrace[] traces, TimeSpan elapsed, TimeSpan window, CancellationToken ct)
    {
        var wanted = traces.Where(t => t.Descriptor.Kind == SignalKind.ProcessDataIn).ToArray();
        if (wanted.Length == 0) return;
        try
        {
            var input = await smi.GetPDInAsync(port, ct).ConfigureAwait(false);
            var decoded = IoddProcessDataDecoder.DecodeInValues(device, input.InputData);
            foreach (var trace in wanted)
            {
                var signal = trace.Descriptor;
                // A subindex the decoder did not return yields null, recorded as a sample with no
                // number and a dash as text.
                var value = decoded.GetValueOrDefault(signal.Subindex);
                // A successful read clears the error, so the next failure is logged again.
                trace.LastError = null;
                trace.Append(new SignalSample(elapsed, Number(value, signal.Display),
                    value is null ? "—" : IoddValueFormatter.Format(value, signal.Datatype, signal.Display, device)), window);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Fail(wanted, exception, "process data"); }
    }

    /// <summary>One acyclic read per watched parameter.</summary>
    private async Task SampleParametersAsync(SignalTrace[] traces, TimeSpan elapsed, TimeSpan window, CancellationToken ct)
    {
        foreach (var trace in traces)
        {
            if (ct.IsCancellationRequested) return;
            var signal = trace.Descriptor;
            // Process-data traces and parameters without a row are skipped here.
            if (signal.Kind != SignalKind.Parameter || signal.Row is not { } row) continue;
            try
            {
                var value = await _access.ReadAsync(row, ct).ConfigureAwait(false);
                trace.LastError = null;
                trace.Append(new SignalSample(elapsed, Number(value, row.Display),
                    IoddValueFormatter.Format(value, row.Datatype, row.Display, device)), window);
            }
            catch (OperationCanceledException) { break; }   // cancelled mid-read; whatever was read still paints
            catch (Exception exception) { Fail(new[] { trace }, exception, row.Name); }
        }
    }

    /// <summary>The number as shown, scaled like the signal's bounds; null when the value is no number.</summary>
    private static double? Number(IoddValue? value, DisplayInfo display) =>
        value is not null && SignalCatalog.Numeric(value) is { } raw ? IoddValueFormatter.Scale(raw, display) ?? raw : null;

    private void Fail(SignalTrace[] traces, Exception exception, string what)
    {
        foreach (var trace in traces)
        {
            // Logging happens only on the change from healthy to failing; later failures just
            // refresh the message.
            var first = trace.LastError is null;               // say it once, not once a cycle
            trace.LastError = exception.Message;
            if (first) log.LogException($"Port {port} sampling {what} failed", exception);
        }
    }

    public void Dispose()
    {
        Stop();
        // Stop only cancels; disposal then releases the token source, and a later Start creates a
        // new one.
        _cancellation?.Dispose();
        _cancellation = null;
    }
}
