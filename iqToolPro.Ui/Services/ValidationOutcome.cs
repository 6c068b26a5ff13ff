/*
 * The states a validation check can be in, from Pending to Skipped.
 */
namespace iqToolPro.Services;

public enum ValidationOutcome { Pending, Running, Pass, Warning, Fail, Skipped }
