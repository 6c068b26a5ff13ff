using System.Globalization;
using System.IO;
using System.Text;

namespace iqToolPro.Services;

/// <summary>Serialises recorded traces to a wide CSV the recorder can open.</summary>
/// <remarks>
/// <para>One column per signal, one row per sample instant. Cells carry plain numbers as shown — units ride along
/// in the header.</para>
/// <para>Time leads, and leads twice: the first column is the start of the recording plus the elapsed
/// time, left empty when no start is known; the second is the elapsed time since sampling started, in
/// milliseconds. A signal without a sample at an instant leaves its cell empty.</para>
/// </remarks>
public static class SignalCsv
{
    private const string NumberFormat = "G15";   // round-trips any double

    /// <summary>One signal's column: what it is and the samples recorded for it.</summary>
    public sealed record Column(SignalDescriptor Signal, IReadOnlyList<SignalSample> Samples);

    /// <summary>The CSV text, header and all; <paramref name="startedAt"/> anchors the Time axis, null omits it.</summary>
    public static string Build(IReadOnlyList<Column> columns, DateTimeOffset? startedAt)
    {
        var csv = new StringBuilder();
        csv.Append("Time,Elapsed since sampling start [ms]");
        foreach (var column in columns) csv.Append(',').Append(Quote(Heading(column.Signal)));
        csv.Append("\r\n");

        // Samples are keyed by their elapsed time, so rows line up only where signals share an
        // instant; the sampler stamps one elapsed value per cycle, so a cycle's signals land on
        // one row.
        var byColumn = columns.Select(column => column.Samples
            .GroupBy(sample => sample.Elapsed)                 // two samples at the same instant: the last one wins
            .ToDictionary(group => group.Key, group => group.Last())).ToList();
        // The union of every column's instants, ascending; a row exists wherever at least one
        // signal has a sample, and no columns give a header-only file.
        foreach (var when in byColumn.SelectMany(byTime => byTime.Keys).Distinct().Order())
        {
            // With no start known the Time cell stays empty but its comma still follows, so the
            // columns keep their places.
            if (startedAt is { } anchor)
                csv.Append((anchor + when).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
            // Up to three decimals with trailing zeros dropped, for example 1250.5 ms prints as
            // "1250.5" and 1000 ms as "1000".
            csv.Append(',').Append(when.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture));
            foreach (var byTime in byColumn)
            {
                csv.Append(',');
                // A missing sample appends nothing after the comma, leaving the cell empty.
                if (byTime.TryGetValue(when, out var sample)) csv.Append(Quote(Cell(sample)));
            }
            csv.Append("\r\n");
        }
        return csv.ToString();
    }

    /// <summary>The bytes to hand a browser: the text behind a byte-order mark, so Excel reads it as UTF-8.</summary>
    public static byte[] Encode(string csv)
    {
        // The UTF-8 preamble is the three-byte byte-order mark; the body bytes follow it
        // unchanged.
        var preamble = Encoding.UTF8.GetPreamble();
        var body = Encoding.UTF8.GetBytes(csv);
        var bytes = new byte[preamble.Length + body.Length];
        preamble.CopyTo(bytes, 0);
        body.CopyTo(bytes, preamble.Length);
        return bytes;
    }

    /// <summary>A filesystem-safe name: product, port, device, start of the recording.</summary>
    public static string FileName(byte port, string device, DateTimeOffset when)
    {
        var raw = $"iqToolPro-visualization-port{port}-{device}-{when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}";
        var invalid = Path.GetInvalidFileNameChars();
        // Whitespace is replaced too, so a device name with spaces still yields one unbroken file
        // name.
        return new string(raw.Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '-' : c).ToArray()) + ".csv";
    }

    private static string Heading(SignalDescriptor signal) =>
        string.IsNullOrEmpty(signal.Unit) ? signal.DisplayName : $"{signal.DisplayName} [{signal.Unit}]";

    private static string Cell(SignalSample sample) =>
        sample.Value is { } number ? number.ToString(NumberFormat, CultureInfo.InvariantCulture) : sample.Text;

    /// <summary>
    /// Quoting only when a comma, quote or line break is present; inner quotes double, so a"b
    /// becomes "a""b".
    /// </summary>
    private static string Quote(string field) =>
        field.AsSpan().IndexOfAny(",\"\r\n") >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
}
