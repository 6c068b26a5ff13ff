using iqToolPro.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Net;

namespace iqToolPro.Components.Charts;

/// <summary>
/// One signal's history as an inline SVG line chart: a plot area, axes,
/// gridlines, and value/time labels, with the series handed in by its owner
/// rather than fetched.
/// </summary>
public partial class TimeSeriesChart : ComponentBase
{
    private const int Width = 1200;
    private const int FullHeight = 400;
    private const int Left = 56;
    private const int Top = 8;
    private const int TimeDivisions = 6;
    private const int MaxPoints = 600;

    private enum ChartHeight
    {
        Compact,
        Third,
        Half,
        Full,
    }

    private ChartHeight _height = ChartHeight.Full;

    [Parameter, EditorRequired] public required SignalDescriptor Descriptor { get; set; }
    [Parameter, EditorRequired] public required SignalSample[] Samples { get; set; }
    [Parameter, EditorRequired] public required TimeSpan Window { get; set; }

    /// <summary>
    /// Unique per chart, so two signals with the same name from different IODDs
    /// still get distinct checkbox <c>id</c>s.
    /// </summary>
    [Parameter, EditorRequired] public required string InstanceId { get; set; }

    /// <summary>
    /// Shown above the plot — the card stays visible rather than silently
    /// showing stale data.
    /// </summary>
    [Parameter] public string? Error { get; set; }

    /// <summary>
    /// Invoked by this chart's own remove button (the <c>×</c>) — the page owns
    /// removal so it stays the single source of truth for which charts exist.
    /// </summary>
    [Parameter] public EventCallback OnRemove { get; set; }

    private bool AutoFit { get; set; }

    /// <summary>The definitive reading — rendered prominently, not in the plot area.</summary>
    private SignalSample? Latest => Samples.Length == 0 ? null : Samples[^1];

    /// <summary>Axis range and polyline, recomputed by <see cref="Rebuild"/>.</summary>
    private double Low { get; set; }
    private double High { get; set; }
    private string? Points { get; set; }

    protected override void OnParametersSet() => Rebuild();

    private void ToggleAutoFit(ChangeEventArgs e)
    {
        AutoFit = e.Value is true;
        Rebuild();
    }

    private void OnHeightChanged(ChangeEventArgs e)
    {
        if (!Enum.TryParse(e.Value?.ToString(), out ChartHeight height)) return;
        _height = height;
        Rebuild();
    }

    private static string HeightLabel(ChartHeight height) => height switch
    {
        ChartHeight.Compact => "Compact 25%",
        ChartHeight.Third => "Reduced 33%",
        ChartHeight.Half => "Half 50%",
        _ => "Full 100%",
    };

    private void Rebuild()
    {
        (Low, High) = Range();
        Points = BuildPoints();
    }

    /// <summary>
    /// The axis range — the IODD's own min/max while not auto-fitting (so the
    /// chart's scale lines up with what the device is rated for), the observed
    /// range otherwise. When either end is unknown, the observed range fills it
    /// in, and with no readings at all it falls back to 0…1. A flat series is
    /// padded so the Y scale never collapses to nothing.
    /// </summary>
    private (double Low, double High) Range()
    {
        var low = AutoFit ? null : Descriptor.Min;
        var high = AutoFit ? null : Descriptor.Max;

        if (low is null || high is null)
        {
            foreach (var sample in Samples)
            {
                // Samples without a value are gaps and never widen the range.
                if (sample.Value is not { } v) continue;
                low = low is null ? v : Math.Min(low.Value, v);
                high = high is null ? v : Math.Max(high.Value, v);
            }
        }

        var lo = low ?? 0d;
        var hi = high ?? 1d;
        // A flat series would make range zero and divide by zero in BuildPoints. Example: every
        // reading 20 gives pad max(1, 0.5) = 1, so the axis runs 19 to 21; every reading 0 gives
        // 0.5 to either side.
        if (hi - lo < 1e-9)
        {
            var pad = Math.Max(Math.Abs(hi) * 0.05, 0.5);
            lo -= pad;
            hi += pad;
        }
        return (lo, hi);
    }

    /// <summary>
    /// The plot area's height within the SVG's viewBox, leaving room for the
    /// time labels below it. Not a constant: the chart can be shown at a reduced height.
    /// </summary>
    private int PlotHeight => Height - Top - 24;

    private int Height
    {
        get
        {
            return _height switch
            {
                ChartHeight.Compact => 100,
                ChartHeight.Third => 133,
                ChartHeight.Half => 200,
                _ => FullHeight,
            };
        }
    }

    private int Divisions
    {
        get
        {
            var height = Height;
            // Fewer gridlines at small heights keep the value labels from overlapping: Full gets
            // 4, Half 3, Compact and Third 2.
            if (height >= 300) return 4;
            if (height >= 180) return 3;
            return 2;
        }
    }

    private static int PlotWidth => Width - Left - 12;

    /// <summary>
    /// The polyline's vertices, decimated to about <see cref="MaxPoints"/> —
    /// far more samples than the plot's pixel width can show would only bloat the SVG.
    /// </summary>
    private string? BuildPoints()
    {
        // X positions are measured back from the newest sample, not from the wall clock.
        if (Samples.Length == 0 || Latest is not { } now) return null;

        // A zero or negative window would divide by zero or flip the time axis, so it falls back
        // to one second.
        var windowSeconds = Window.TotalSeconds <= 0 ? 1 : Window.TotalSeconds;
        var range = High - Low;
        // Integer division keeps the step at 1 up to 1199 samples, so the count can reach roughly
        // twice MaxPoints before decimation starts; 1800 samples give step 3 and 600 vertices.
        var step = Math.Max(1, Samples.Length / MaxPoints);
        var points = new List<string>(Math.Min(Samples.Length, MaxPoints) + 1);

        for (var i = 0; i < Samples.Length; i += step)
        {
            if (Samples[i].Value is not { } v) continue;
            var secondsAgo = (now.Elapsed - Samples[i].Elapsed).TotalSeconds;
            // Older than the visible window — clipped rather than drawn off-plot,
            // which would paint over the axis labels at either end.
            if (secondsAgo > windowSeconds) continue;

            // Example: with a 60 s window and PlotWidth 1132, a sample 15 s old lands at 56 + 1132
            // × 0.75 = 905.
            var x = Left + PlotWidth * (1 - secondsAgo / windowSeconds);
            var y = Top + PlotHeight * (1 - (v - Low) / range);
            // Values outside a fixed IODD range are pinned to the plot edge rather than drawn over
            // the labels.
            points.Add($"{F(x)},{F(Math.Clamp(y, Top, Top + PlotHeight))}");
        }

        // A single vertex cannot form a line, so the "Waiting for data…" text is shown instead.
        return points.Count < 2 ? null : string.Join(" ", points);
    }

    /// <summary>
    /// A text element positioned in viewBox user units, emitted as a
    /// <see cref="MarkupString"/> with its body HTML-encoded.
    /// </summary>
    private static MarkupString SvgText(double x, double y, string anchor, string body, string fill = "#6c757d", int size = 11) =>
        new($"<text x=\"{F(x)}\" y=\"{F(y)}\" text-anchor=\"{anchor}\" font-size=\"{size}\" fill=\"{fill}\">{WebUtility.HtmlEncode(body)}</text>");

    /// <summary>Invariant culture — decimal separators are inside SVG attribute values.</summary>
    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A value-axis label — precise enough to tell two readings apart, without
    /// the unreadable runs of decimals <see cref="F"/> would otherwise produce.
    /// </summary>
    private string Axis(double value)
    {
        var span = High - Low;
        // Example: a range of 0.2 to 0.7 needs three decimals to tell gridlines apart; a range of
        // 0 to 50000 needs none.
        if (span < 1) return value.ToString("0.###", CultureInfo.InvariantCulture);
        if (span < 100) return value.ToString("0.##", CultureInfo.InvariantCulture);
        if (span < 10000) return value.ToString("0.#", CultureInfo.InvariantCulture);
        return value.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>A time-ago label in the coarsest unit that fits, rather than always-seconds.</summary>
    private static string Seconds(double seconds)
    {
        if (seconds >= 3600) return $"{seconds / 3600:0.#}h";
        if (seconds >= 60) return $"{seconds / 60:0.#}m";
        if (seconds >= 1) return $"{seconds:0.#}s";
        // Sub-second values appear only when the whole window is short, e.g. a 3 s window gives a
        // 500 ms label.
        return $"{seconds * 1000:0}ms";
    }
}
