using SimOs.Models.Exceptions;

namespace SimOs.Core.CrashHandling;

/// <summary>
/// Decides whether an exception that reached the dispatcher leaves the app able to go on.
/// </summary>
public static class CrashSeverityClassifier
{
    /// <summary>
    /// Only <see cref="NonFatalUiException"/> is non-fatal; everything else is fatal.
    /// </summary>
    public static CrashSeverity Classify(Exception exception) =>
        exception is NonFatalUiException ? CrashSeverity.NonFatal : CrashSeverity.Fatal;
}
