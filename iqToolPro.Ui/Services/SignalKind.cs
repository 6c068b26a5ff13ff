/*
 * Tells a process data input signal apart from a parameter.
 */
namespace iqToolPro.Services;

public enum SignalKind { ProcessDataIn, Parameter }
