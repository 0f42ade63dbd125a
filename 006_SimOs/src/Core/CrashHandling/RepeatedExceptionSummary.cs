namespace SimOs.Core.CrashHandling;

/// <summary>
/// How many repeats of one exception signature went unreported since the last summary.
/// </summary>
public sealed record RepeatedExceptionSummary(string Signature, int Suppressed);
