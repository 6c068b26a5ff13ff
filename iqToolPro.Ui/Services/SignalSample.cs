namespace iqToolPro.Services;

/// <summary>
/// One signal, one instant: the value as a number if it has one, and always its printable form.
/// </summary>
public readonly record struct SignalSample(TimeSpan Elapsed, double? Value, string Text);
